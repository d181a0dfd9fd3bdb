<%@ WebService Language="C#" CodeBehind="src/TRN.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.TRN" %>
