<%@ WebService Language="C#" CodeBehind="src/EmployeeReview.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.EmployeeReview" %>
