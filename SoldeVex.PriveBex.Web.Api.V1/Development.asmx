<%@ WebService Language="C#" CodeBehind="src/Development.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Development" %>
