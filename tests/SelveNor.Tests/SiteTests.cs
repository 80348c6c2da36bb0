/*
 * Drives a running web site over plain HTTP and checks the markup and JSON it returns, with each
 * request made as a given user through Basic credentials. Send performs every request, as a GET or
 * as a form POST, and returns the body text. PressTest chains a GET of the home page and a
 * postback that reuses its cookies and the hidden form fields that Hidden scrapes. Emails pulls
 * the address list out of JSON replies. The tests pick a site copy by adding a port offset to the
 * SITE_PORT base, then assert on substrings or on whole replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SelveNor.Tests
{
    /// <summary>
    /// The site as scripts/start serves it (SITE_PORT): the main copy finds administrators in
    /// App_Data/Administrators.txt, the copy on SITE_PORT+2 runs alwaysAdmin with the mock
    /// configuration service, and the one on SITE_PORT+3 runs neverAdmin.
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// Read once, when the type is first initialised. A missing variable throws here, and a
        /// value that is not a number also fails here; either way the failure surfaces as a
        /// TypeInitializationException in whichever test first touches the class.
        /// </summary>
        private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SITE_PORT")
            ?? throw new InvalidOperationException("SITE_PORT is not set: run the tests with scripts/test"));

        private static string Url(int offset, string path)
        {
            return "http://127.0.0.1:" + (Port + offset) + "/" + path;
        }

        private static string Send(string url, string user, CookieContainer cookies = null, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Only the user name varies; the password part is always "x". A domain name such as
            // CORP\carol goes into the credential with its backslash as it is.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
            // Without a shared container each call gets a fresh one, so separate calls carry no
            // session cookies between them.
            request.CookieContainer = cookies ?? new CookieContainer();
            // With no form the request stays a GET.
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The form must already be URL-encoded, since it is sent as raw ASCII; PressTest
                // escapes every value it puts in.
                var body = Encoding.ASCII.GetBytes(form);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            // HttpWebRequest throws WebException on an error status, so any non-success reply
            // fails the test instead of returning a body.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Hidden(string page, string name)
        {
            // The attributes must appear as name, id and value, in that order. When nothing
            // matches, the group value is an empty string, so an empty field is posted. The value
            // is escaped because view state text can hold +, / and =.
            return Uri.EscapeDataString(Regex.Match(page, "name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
        }

        /// <summary>
        /// Opens the home page and presses Test, as a browser does.
        /// </summary>
        private static string PressTest(string user)
        {
            // The postback must share the GET's cookies so the server sees the same session.
            var cookies = new CookieContainer();
            var page = Send(Url(0, ""), user, cookies);
            // Posting the button's field name with the value Test is what makes the page run the
            // button's click handler. The $ signs in that name have to be escaped.
            return Send(Url(0, "_default.aspx"), user, cookies,
                "__VIEWSTATE=" + Hidden(page, "__VIEWSTATE") + "&__EVENTVALIDATION=" + Hidden(page, "__EVENTVALIDATION")
                + "&" + Uri.EscapeDataString("ctl00$ContentPlaceHolder1$btnTest") + "=Test");
        }

        private static List<string> Emails(string json)
        {
            // Addresses come back in the order they appear in the reply, which is what lets the
            // tests compare whole sequences.
            return Regex.Matches(json, "\"Email\":\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        [Fact]
        public void HomePageShowsTheUsersEmail()
        {
            Assert.Contains("<span id=\"currentEmail\">alice@example.com</span>", Send(Url(0, ""), @"CORP\alice"));
            // Not in the directory, only in App_Data/Emails.txt.
            Assert.Contains("<span id=\"currentEmail\">frank@example.com</span>", Send(Url(0, ""), "frank"));
            // Two carols in the directory, none named CORP\carol: the one whose distinguished name
            // App_Data/NetBiosDomainNamesInAD.txt gives for CORP, not the first.
            Assert.Contains("<span id=\"currentEmail\">carol@example.com</span>", Send(Url(0, ""), @"CORP\carol"));

            var unknown = Send(Url(0, ""), "nobody");
            Assert.Contains("<li>Email could not be resolved.</li>", unknown);
            // A user whose address cannot be resolved sees the Test button rendered as disabled.
            Assert.Matches("<input type=\"submit\" name=\"[^\"]*btnTest\" value=\"Test\" disabled=\"disabled\"", unknown);
        }

        [Fact]
        public void TestButtonShowsApiKeyOrServerError()
        {
            Assert.Contains("Your API key: <span id=\"currentApiKey\">ALICEKEY0001</span>", PressTest(@"CORP\alice"));

            // This user resolves to an address that the server does not know, so the page shows
            // the server's error in place of a key.
            var none = PressTest(@"CORP\dave");
            Assert.Contains("No user with email dave@example.com", none);
            Assert.DoesNotContain("currentApiKey", none);
        }

        [Fact]
        public void ConfigurationFollowsAdministratorOverride()
        {
            // Offset 2 is the always-administrator copy, so even an unlisted user sees the
            // configuration page and the user-list link.
            var always = Send(Url(2, "Configuration/"), "anyone");
            Assert.Contains("Every user is an administrator here", always);
            Assert.Contains("GetAllUsers.ashx", always);
            Assert.Contains("<code id=\"inputSelveNorApiKey\">ADMINKEY0001</code>", Send(Url(2, "ConfigContent.aspx"), "anyone"));

            // On the never-administrator copy the configuration menu entry is absent, and even the
            // listed administrator is refused the key.
            Assert.DoesNotContain("menu_configuration", Send(Url(3, ""), @"CORP\alice"));
            var never = Send(Url(3, "ConfigContent.aspx"), "sysadmin");
            Assert.Contains("Nobody is an administrator here", never);
            Assert.DoesNotContain("ADMINKEY0001", never);

            // useLookupFile: sysadmin is listed in Administrators.txt, alice is not.
            Assert.Contains("ADMINKEY0001", Send(Url(0, "ConfigContent.aspx"), "sysadmin"));
            // Offset 0 decides from the lookup file, so an unlisted user is told they are not an
            // administrator.
            var notAdmin = Send(Url(0, "ConfigContent.aspx"), @"CORP\alice");
            Assert.Contains("You are not an administrator", notAdmin);
            Assert.DoesNotContain("ADMINKEY0001", notAdmin);
        }

        [Fact]
        public void GetAllUsersListsDirectoryForAdministrators()
        {
            // svc-backup and guest@partner.example are excluded, then the list is cut to four.
            var users = Send(Url(0, "GetAllUsers.ashx"), "sysadmin");
            // Assert.Equal compares the sequences, so both the filtering and the order of the four
            // addresses matter.
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "dave@example.com", "erin@example.com" }, Emails(users));
            // The JSON reply escapes the domain backslash as two characters, and the C# literal
            // doubles each of them again.
            Assert.Contains("\"UserName\":\"CORP\\\\alice\"", users);

            // A refused user gets the whole reply compared exactly, including the null user list.
            Assert.Equal("{\"Error\":\"You do not have Administrator permissions in Windows domain\",\"Success\":false,\"Users\":null}",
                Send(Url(0, "GetAllUsers.ashx"), @"CORP\alice"));

            var mock = Emails(Send(Url(2, "GetAllUsers.ashx"), @"CORP\alice"));
            // The always-administrator copy answers from the mock service, which returns 100
            // entries.
            Assert.Equal(100, mock.Count);
            Assert.Equal("alice_0@127.0.0.1:" + (Port + 1) + "\\/", mock[0]);
        }

        [Fact]
        public void GetUserApiKeyEchoesIdForAdministrators()
        {
            // The id from the query string comes back in the reply.
            Assert.Equal("{\"ApiKey\":\"BOBKEY000001\",\"Id\":7,\"Success\":true}",
                Send(Url(0, "GetUserApiKey.ashx?email=bob%40example.com&id=7"), "sysadmin"));

            var unknown = Send(Url(0, "GetUserApiKey.ashx?email=nobody%40example.com&id=8"), "sysadmin");
            Assert.StartsWith("{\"ApiKey\":\"No user with email nobody@example.com", unknown);
            // The server's reply in the message is HTML-encoded, as the page inserts it as markup.
            Assert.Contains("&lt;error&gt;", unknown);
            // The failure still echoes the requested id, 8.
            Assert.EndsWith("\"Id\":8,\"Success\":false}", unknown);

            // For a non-administrator the id is 0 rather than the requested 9, so the query is not
            // echoed.
            Assert.Equal("{\"ApiKey\":\"You do not have Administrator permissions in Windows domain\",\"Id\":0,\"Success\":false}",
                Send(Url(0, "GetUserApiKey.ashx?email=bob%40example.com&id=9"), @"CORP\alice"));
        }
    }
}
