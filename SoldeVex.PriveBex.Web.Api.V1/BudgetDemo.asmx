<%@ WebService Language="C#" CodeBehind="src/BudgetDemo.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.BudgetDemo" %>
