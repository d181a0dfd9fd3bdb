<%@ WebService Language="C#" CodeBehind="src/PY2024.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.PY2024" %>
