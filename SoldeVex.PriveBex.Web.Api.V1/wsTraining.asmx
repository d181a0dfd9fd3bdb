<%@ WebService Language="C#" CodeBehind="src/wsTraining.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Training" %>
