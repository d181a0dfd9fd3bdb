<%@ WebService Language="C#" CodeBehind="src/Dashboard.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Dashboard" %>
