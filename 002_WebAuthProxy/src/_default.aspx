<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="_default.aspx.cs" Inherits="WebAuthProxy._default" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <div id="divAdminOverride" runat="server">You are an administrator: the Configuration page lists the directory's users and their keys.</div>
    <div id="DivNotOperational" runat="server">
        This service cannot give you a SelveNor API key:
        <ul id="reasonsNotOperational" runat="server"></ul>
    </div>
    <p>Your email address: <span id="currentEmail"><%: CurrentEmailAddress %></span></p>
    <div id="errorEmailAddress" runat="server" visible="false"></div>
    <asp:Button ID="btnTest" runat="server" Text="Test" OnClick="btnTest_Click" />
    <div id="divTestError" runat="server" visible="false"></div>
    <div id="divTestSuccess" runat="server" visible="false">Your API key: <span id="currentApiKey"><%: CurrentApiKey %></span></div>
</asp:Content>
