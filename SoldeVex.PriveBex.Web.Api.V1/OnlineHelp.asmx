<%@ WebService Language="C#" CodeBehind="src/OnlineHelp.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.OnlineHelp" %>
