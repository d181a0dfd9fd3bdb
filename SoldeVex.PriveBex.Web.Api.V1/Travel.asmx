<%@ WebService Language="C#" CodeBehind="src/Travel.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Travel" %>
