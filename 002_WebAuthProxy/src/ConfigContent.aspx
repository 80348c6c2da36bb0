<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ConfigContent.aspx.cs" Inherits="WebAuthProxy.ConfigContent" %>
<!DOCTYPE html>
<html>
<body>
    <p>SelveNor server URL: <%: Worker.SelveNorServerUrl %></p>
    <p>Stored SelveNor API key: <code id="inputSelveNorApiKey" runat="server"></code></p>
    <p id="ldapTestDisabled" runat="server">Directory lookups are disabled (LdapDisable).</p>
    <p id="ldapTestEnabled" runat="server">Directory lookups are enabled.</p>
    <p id="warningAdmin" runat="server" visible="false">You are not an administrator, so the stored key is not shown.</p>
    <p id="warningNeverAdmin" runat="server" visible="false">Nobody is an administrator here (OverrideDetectAdmin is neverAdmin).</p>
</body>
</html>
