<%@ WebService Language="C#" CodeBehind="src/Finace.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Finance" %>
