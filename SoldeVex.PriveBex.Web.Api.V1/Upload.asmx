<%@ WebService Language="C#" CodeBehind="src/Upload.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Upload" %>
