<%@ WebService Language="C#" CodeBehind="src/Compensation.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Compensation" %>
