<%@ WebService Language="C#" CodeBehind="src/Cyrorio.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Cyrorio" %>
