<%@ WebService Language="C#" CodeBehind="src/wsTalent.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Talent" %>
