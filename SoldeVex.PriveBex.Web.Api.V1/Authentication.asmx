<%@ WebService Language="C#" CodeBehind="src/Authentication.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Authentication" %>
