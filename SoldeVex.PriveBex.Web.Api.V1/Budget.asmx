<%@ WebService Language="C#" CodeBehind="src/Budget.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Budget" %>
