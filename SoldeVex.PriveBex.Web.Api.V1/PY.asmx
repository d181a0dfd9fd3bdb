<%@ WebService Language="C#" CodeBehind="src/PY.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.PY" %>
