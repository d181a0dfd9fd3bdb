<%@ WebService Language="C#" CodeBehind="src/Logistic.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Logistic" %>
