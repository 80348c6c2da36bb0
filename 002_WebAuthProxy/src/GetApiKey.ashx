<%@ WebHandler Language="C#" CodeBehind="GetApiKey.ashx.cs" Class="WebAuthProxy.GetApiKey" %>
