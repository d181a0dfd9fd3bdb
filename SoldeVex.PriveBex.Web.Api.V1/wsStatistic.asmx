<%@ WebService Language="C#" CodeBehind="src/wsStatistic.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Statistic" %>
