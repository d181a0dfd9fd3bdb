<%@ WebService Language="C#" CodeBehind="src/Element.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.Element" %>
