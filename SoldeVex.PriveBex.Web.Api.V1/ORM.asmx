<%@ WebService Language="C#" CodeBehind="src/ORM.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.ORM" %>
