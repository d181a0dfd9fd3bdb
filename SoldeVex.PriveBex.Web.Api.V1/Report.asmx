<%@ WebService Language="C#" CodeBehind="src/Report.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Report" %>
