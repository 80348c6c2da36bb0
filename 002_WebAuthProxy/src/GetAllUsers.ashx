<%@ WebHandler Language="C#" CodeBehind="GetAllUsers.ashx.cs" Class="WebAuthProxy.GetAllUsers" %>
