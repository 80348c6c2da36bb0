<%@ WebHandler Language="C#" CodeBehind="GetUserApiKey.ashx.cs" Class="WebAuthProxy.GetUserApiKey" %>
