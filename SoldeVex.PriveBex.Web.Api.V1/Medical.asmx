<%@ WebService Language="C#" CodeBehind="src/Medical.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Medical" %>
