<%@ WebService Language="C#" CodeBehind="src/UserControl.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.UserControl" %>
