<%@ WebService Language="C#" CodeBehind="src/MPP.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.MPP" %>
