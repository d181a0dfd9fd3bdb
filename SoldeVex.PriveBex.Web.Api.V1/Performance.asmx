<%@ WebService Language="C#" CodeBehind="src/Performance.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Performance" %>
