<%@ Application Codebehind="src/Global.asax.cs" Inherits="SoldeVex.PriveBex.Web.Api.V._1.Global" Language="C#" %>
