<%@ WebService Language="C#" CodeBehind="src/WorkFlow.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.WorkFlow" %>
