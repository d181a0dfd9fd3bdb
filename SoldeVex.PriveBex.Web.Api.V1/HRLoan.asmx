<%@ WebService Language="C#" CodeBehind="src/HRLoan.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.HRLoan" %>
