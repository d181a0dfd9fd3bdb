<%@ WebService Language="C#" CodeBehind="src/wsTM.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.TM" %>
