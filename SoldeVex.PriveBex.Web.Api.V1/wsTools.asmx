<%@ WebService Language="C#" CodeBehind="src/wsTools.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Tools" %>
