<%@ WebService Language="C#" CodeBehind="src/ERecruitmentAuthentication.asmx.cs" Class="SoldeVex.PriveBex.Web.Api.V._1.ERecruitmentAuthentication" %>
