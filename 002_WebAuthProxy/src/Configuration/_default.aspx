<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="_default.aspx.cs" Inherits="WebAuthProxy.Configuration._default" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>SelveNor server: <a href="<%: BaseUrl %>"><%: BaseUrl %></a>; signed in as <%: Worker.IdentityName %></p>
    <iframe src="../ConfigContent.aspx" width="100%" height="160"></iframe>
    <table id="users"><tr><th>User</th><th>Email</th><th>API key</th></tr></table>
    <p id="usersError"></p>
    <script>
        // Names, emails and errors arrive HTML-encoded; key replies carry back the id they were asked with.
        function getJson(url, done) {
            var request = new XMLHttpRequest();
            request.onload = function () { done(JSON.parse(request.responseText)); };
            request.open("GET", url);
            request.send();
        }
        getJson("../GetAllUsers.ashx", function (reply) {
            if (!reply.Success) { document.getElementById("usersError").innerHTML = reply.Error; return; }
            reply.Users.forEach(function (user, id) {
                var row = document.getElementById("users").insertRow(-1);
                row.insertCell(-1).innerHTML = user.UserName;
                row.insertCell(-1).innerHTML = user.Email;
                var button = document.createElement("button");
                button.type = "button";
                button.textContent = "Get key";
                button.onclick = function () {
                    var email = document.createElement("textarea");
                    email.innerHTML = user.Email;
                    getJson("../GetUserApiKey.ashx?email=" + encodeURIComponent(email.value) + "&id=" + id, function (key) {
                        document.getElementById("users").rows[key.Id + 1].cells[2].innerHTML = key.ApiKey;
                    });
                };
                row.insertCell(-1).appendChild(button);
            });
        });
    </script>
</asp:Content>
