<%@ WebHandler Language="C#" CodeBehind="SSOAgent.ashx.cs" Class="SSO.SSOAgent" %>
