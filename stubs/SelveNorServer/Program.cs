// Stand-in for the SelveNor server, which can't be had here: a small HttpListener program that
// serves the requests the SelveNor library makes (see README), with the accounts of users.xml.
// Uploads are written to disk; messages, links, file requests and partial uploads live while it
// runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SelveNorServer
{
    internal class User
    {
        public string Email, Password, ApiKey, FileDrop, FileDropKey;
        public bool Admin;
        public XElement Account;
    }

    internal class Attachment
    {
        public string Id, Owner, FileName, Path;
        public long Size;
        public string Sha1;
    }

    internal class Message
    {
        public int Id;
        public string Sender, Subject, Body;
        public string[] Recipients;
        public DateTime Created, ExpiresAt;
        public int Authorization;
        public List<string> Attachments = new List<string>();
    }

    internal class HttpError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public HttpError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    internal class Server
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$");
        private readonly List<User> users;
        private readonly string store;
        private readonly object sync = new object();
        private readonly Dictionary<string, Attachment> attachments = new Dictionary<string, Attachment>();
        // Chunks of uploads in progress, by owner and file name, then by chunk id.
        private readonly Dictionary<string, SortedDictionary<int, byte[]>> partial = new Dictionary<string, SortedDictionary<int, byte[]>>();
        private readonly List<Message> messages = new List<Message>();
        private readonly List<XElement> links = new List<XElement>();
        private readonly List<XElement> requests = new List<XElement>();
        private string baseUrl;

        public Server(string dataFile, string store)
        {
            this.store = store;
            Directory.CreateDirectory(store);
            users = XDocument.Load(dataFile).Root.Elements("user").Select(u => new User
            {
                Email = (string)u.Attribute("email"),
                Password = (string)u.Attribute("password"),
                ApiKey = (string)u.Attribute("api_key"),
                Admin = (bool?)u.Attribute("admin") ?? false,
                FileDrop = (string)u.Attribute("filedrop"),
                FileDropKey = (string)u.Attribute("filedrop_key"),
                Account = u.Element("account") ?? new XElement("account"),
            }).ToList();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SelveNorServer.exe PORT [USERS_XML] [STORE_FOLDER]");
                Environment.Exit(2);
            }
            var here = Path.GetDirectoryName(typeof(Server).Assembly.Location);
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(here, "users.xml");
            var storeFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "selvenor-store-" + args[0]);
            new Server(dataFile, storeFolder).Run(int.Parse(args[0], CultureInfo.InvariantCulture));
        }

        public void Run(int port)
        {
            baseUrl = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("SelveNor server stand-in listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                byte[] body;
                using (var copy = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(copy);
                    body = copy.ToArray();
                }
                string contentType;
                byte[] reply;
                lock (sync)
                {
                    reply = Route(context.Request, body, out contentType);
                }
                response.StatusCode = 200;
                Send(response, reply, contentType);
            }
            catch (HttpError e)
            {
                response.StatusCode = e.Status;
                Send(response, Xml(new XElement("error", new XElement("code", e.Code ?? ""), new XElement("message", e.Message))), "application/xml");
            }
            catch (Exception e)
            {
                // A client that aborts its request (a canceled upload) ends up here.
                Console.Error.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + ": " + e.Message);
                try
                {
                    response.StatusCode = 500;
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Send(HttpListenerResponse response, byte[] reply, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = reply.Length;
            response.OutputStream.Write(reply, 0, reply.Length);
            response.Close();
        }

        private static byte[] Xml(XElement element)
        {
            return Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));
        }

        private byte[] Route(HttpListenerRequest request, byte[] body, out string contentType)
        {
            contentType = "application/xml";
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var method = request.HttpMethod;
            var query = request.QueryString;
            Match m;

            if (method == "POST" && path == "/login")
            {
                return Xml(Login(XElement.Parse(Text(body))));
            }
            if (method == "GET" && (m = Regex.Match(path, "^/download/(\\w+)$")).Success)
            {
                contentType = "application/octet-stream";
                return File.ReadAllBytes(FindAttachment(m.Groups[1].Value, null).Path);
            }
            if ((m = Regex.Match(path, "^/filedrop/(\\w+)$")).Success)
            {
                var owner = users.FirstOrDefault(u => u.FileDrop == m.Groups[1].Value);
                if (owner == null)
                {
                    throw new HttpError(404, null, "No such file drop");
                }
                return Xml(method == "GET" ? FileDropInfo(owner) : FileDropPost(owner, XElement.Parse(Text(body))));
            }

            var user = Authenticate(request);
            if (method == "GET" && path == "/account")
            {
                return Xml(new XElement("user", new XElement("email", user.Email), user.Account.Elements()));
            }
            if (method == "GET" && path == "/account/api_key")
            {
                if (!user.Admin)
                {
                    throw new HttpError(403, null, "Administrator permissions are required");
                }
                var found = users.FirstOrDefault(u => string.Equals(u.Email, query["email"], StringComparison.OrdinalIgnoreCase));
                // An unknown user is an answer, not a failed request.
                return Xml(found == null
                    ? new XElement("error", new XElement("message", "No user with email " + query["email"]))
                    : new XElement("user", new XElement("api_key", found.ApiKey)));
            }
            if (method == "POST" && path == "/attachments")
            {
                contentType = "text/plain";
                return Encoding.UTF8.GetBytes(Upload(user, request.ContentType, body));
            }
            if (method == "GET" && path == "/attachments/available_chunks")
            {
                SortedDictionary<int, byte[]> chunks;
                if (!partial.TryGetValue(user.Email + "/" + Path.GetFileName(query["name"] ?? ""), out chunks))
                {
                    throw new HttpError(404, null, "No upload in progress");
                }
                return Xml(new XElement("chunks", chunks.Select(c => new XElement("chunk", new XElement("id", c.Key), new XElement("size", c.Value.Length)))));
            }
            if (method == "GET" && path == "/attachments.xml")
            {
                return Xml(new XElement("attachments", attachments.Values.Where(a => a.Owner == user.Email).Select(a => new XElement("attachment",
                    new XElement("id", a.Id), new XElement("filename", a.FileName), new XElement("size", a.Size), new XElement("checksum", a.Sha1)))));
            }
            if (method == "DELETE" && (m = Regex.Match(path, "^/attachments/(\\w+)$")).Success)
            {
                DeleteAttachment(FindAttachment(m.Groups[1].Value, user));
                return new byte[0];
            }
            if (method == "POST" && path == "/link")
            {
                return Xml(CreateLink(user, XElement.Parse(Text(body))));
            }
            if (method == "POST" && path == "/requests")
            {
                return Xml(CreateRequest(user, XElement.Parse(Text(body))));
            }
            if (method == "POST" && path == "/message")
            {
                return Xml(SendMessage(user, XElement.Parse(Text(body))));
            }
            if (method == "POST" && path == "/message/valid_recipients")
            {
                var errors = XElement.Parse(Text(body)).Elements("recipient").Select(r => r.Value)
                    .Where(r => !EmailPattern.IsMatch(r)).Select(r => new XElement("error", r + " is not a valid email address")).ToList();
                return errors.Count == 0 ? new byte[0] : Xml(new XElement("errors", errors));
            }
            if (method == "GET" && path == "/message")
            {
                return Xml(new XElement("messages", FilterMessages(user, query).Select(x => MessageInfo(x))));
            }
            if (method == "GET" && (m = Regex.Match(path, "^/message/(\\d+)$")).Success)
            {
                var message = FindMessage(m.Groups[1].Value, user);
                var element = MessageInfo(message);
                element.Add(new XElement("message", message.Body), new XElement("attachments", message.Attachments
                    .Where(attachments.ContainsKey).Select(id => attachments[id]).Select(a => new XElement("attachment",
                        new XElement("filename", a.FileName), new XElement("size", a.Size), new XElement("content_type", "application/octet-stream"),
                        new XElement("checksum", a.Sha1), new XElement("url", baseUrl + "/download/" + a.Id)))));
                return Xml(element);
            }
            if (method == "DELETE" && (m = Regex.Match(path, "^/message/(\\d+)/delete_attachments$")).Success)
            {
                var message = FindMessage(m.Groups[1].Value, user);
                foreach (var id in message.Attachments.Where(attachments.ContainsKey).ToList())
                {
                    DeleteAttachment(attachments[id]);
                }
                message.Attachments.Clear();
                return new byte[0];
            }
            throw new HttpError(404, null, "Not found: " + method + " " + path);
        }

        /// <summary>
        /// The library's request bodies are UTF-8 with a byte order mark.
        /// </summary>
        private static string Text(byte[] body)
        {
            using (var reader = new StreamReader(new MemoryStream(body), Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        private XElement Login(XElement login)
        {
            var email = (string)login.Element("email");
            var user = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != (string)login.Element("password"))
            {
                throw new HttpError(401, "InvalidPassword", "Incorrect email or password");
            }
            return new XElement("user", new XElement("email", user.Email), new XElement("api_key", user.ApiKey));
        }

        /// <summary>
        /// Basic authorization with the API key as user name. A file drop's key acts for the
        /// drop's owner.
        /// </summary>
        private User Authenticate(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Basic ", StringComparison.Ordinal))
            {
                throw new HttpError(401, "NoApiKey", "An API key is required");
            }
            string key;
            try
            {
                key = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0];
            }
            catch (FormatException)
            {
                key = null;
            }
            var user = users.FirstOrDefault(u => key != null && (u.ApiKey == key || u.FileDropKey == key));
            if (user == null)
            {
                throw new HttpError(401, "InvalidApiKey", "Invalid API key");
            }
            return user;
        }

        private Attachment FindAttachment(string id, User owner)
        {
            Attachment attachment;
            if (!attachments.TryGetValue(id, out attachment) || (owner != null && attachment.Owner != owner.Email))
            {
                throw new HttpError(404, null, "No attachment " + id);
            }
            return attachment;
        }

        private void DeleteAttachment(Attachment attachment)
        {
            File.Delete(attachment.Path);
            attachments.Remove(attachment.Id);
        }

        private Message FindMessage(string id, User user)
        {
            var message = messages.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (message == null || !Concerns(message, user))
            {
                throw new HttpError(404, null, "No message " + id);
            }
            return message;
        }

        private static bool Concerns(Message message, User user)
        {
            return string.Equals(message.Sender, user.Email, StringComparison.OrdinalIgnoreCase)
                || message.Recipients.Any(r => string.Equals(r, user.Email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A whole file gives its new id; a chunk is kept until all of them are here, and the
        /// last one gives the id of the assembled file.
        /// </summary>
        private string Upload(User user, string contentType, byte[] body)
        {
            var parts = Multipart.Parse(contentType, body);
            Multipart.Part file;
            if (!parts.TryGetValue("Filedata", out file) || file.FileName == null)
            {
                throw new HttpError(422, null, "No file in the request");
            }
            Multipart.Part chunk, chunks, name;
            if (!parts.TryGetValue("chunk", out chunk) || !parts.TryGetValue("chunks", out chunks) || !parts.TryGetValue("name", out name))
            {
                return Store(user, file.FileName, file.Content);
            }

            var key = user.Email + "/" + Path.GetFileName(name.Text);
            SortedDictionary<int, byte[]> received;
            if (!partial.TryGetValue(key, out received))
            {
                partial[key] = received = new SortedDictionary<int, byte[]>();
            }
            received[int.Parse(chunk.Text, CultureInfo.InvariantCulture)] = file.Content;
            var count = int.Parse(chunks.Text, CultureInfo.InvariantCulture);
            if (Enumerable.Range(0, count).Any(i => !received.ContainsKey(i)))
            {
                return "";
            }
            partial.Remove(key);
            return Store(user, Path.GetFileName(name.Text), received.Values.SelectMany(c => c).ToArray());
        }

        private string Store(User user, string fileName, byte[] content)
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 16);
            var path = Path.Combine(store, id);
            File.WriteAllBytes(path, content);
            using (var sha1 = SHA1.Create())
            {
                attachments[id] = new Attachment
                {
                    Id = id, Owner = user.Email, FileName = fileName, Path = path, Size = content.Length,
                    Sha1 = Convert.ToBase64String(sha1.ComputeHash(content)),
                };
            }
            return id;
        }

        private XElement CreateLink(User user, XElement link)
        {
            var attachment = FindAttachment((string)link.Element("attachment") ?? "", user);
            var url = baseUrl + "/download/" + attachment.Id;
            links.Add(new XElement(link) { Name = "link" });
            return new XElement("link", new XElement("url", url));
        }

        private XElement CreateRequest(User user, XElement request)
        {
            var recipient = (string)request.Element("recipient") ?? "";
            if (!EmailPattern.IsMatch(recipient))
            {
                return new XElement("error", new XElement("message", "Recipient is not a valid email address"));
            }
            requests.Add(request);
            var url = baseUrl + "/filedrop/" + user.FileDrop + "?request=" + requests.Count.ToString(CultureInfo.InvariantCulture);
            return new XElement("request", new XElement("url", url));
        }

        private XElement SendMessage(User user, XElement post)
        {
            var recipients = new[] { "recipients", "cc", "bcc" }.SelectMany(n => post.Elements(n).Elements()).Select(e => e.Value).ToArray();
            if (recipients.Length == 0)
            {
                throw new HttpError(422, null, "At least one recipient is required");
            }
            var message = NewMessage(user, user.Email, recipients, post);
            var expires = (string)post.Element("expires_at");
            message.ExpiresAt = expires == null ? message.Created.Date.AddDays(14) : DateTime.ParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            message.Authorization = (int?)post.Element("authorization") ?? 0;

            var files = message.Attachments.Select(id => attachments[id]).ToList();
            var plain = string.Join("\n", files.Select(a => a.FileName + " (" + a.Size + " bytes): " + baseUrl + "/download/" + a.Id));
            var html = string.Join("<br/>", files.Select(a => "<a href=\"" + baseUrl + "/download/" + a.Id + "\">" + WebUtility.HtmlEncode(a.FileName) + "</a>"));
            return new XElement("message", new XElement("id", message.Id), new XElement("plain", plain), new XElement("html", html));
        }

        /// <summary>
        /// Adds a message with the subject, text and attachments of the post; an attachment the
        /// owner's account does not hold fails the request.
        /// </summary>
        private Message NewMessage(User owner, string sender, string[] recipients, XElement post)
        {
            var ids = post.Elements("attachments").Elements("attachment").Select(a => a.Value.Trim()).ToList();
            foreach (var id in ids)
            {
                FindAttachment(id, owner);
            }
            var message = new Message
            {
                Id = messages.Count + 1, Sender = sender, Recipients = recipients, Created = DateTime.Now,
                Subject = (string)post.Element("subject"), Body = (string)post.Element("message"),
            };
            message.Attachments.AddRange(ids);
            message.ExpiresAt = message.Created.Date.AddDays(14);
            messages.Add(message);
            return message;
        }

        private IEnumerable<Message> FilterMessages(User user, System.Collections.Specialized.NameValueCollection query)
        {
            var since = DateTime.MinValue;
            int hours;
            DateTime after;
            if (int.TryParse(query["sent_in_the_last"], NumberStyles.None, CultureInfo.InvariantCulture, out hours))
            {
                since = DateTime.Now.AddHours(-hours);
            }
            else if (DateTime.TryParseExact(query["sent_after"] ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out after))
            {
                since = after;
            }
            return messages.Where(x => Concerns(x, user) && x.Created >= since);
        }

        private static XElement MessageInfo(Message message)
        {
            return new XElement("message",
                new XElement("id", message.Id),
                new XElement("sender", message.Sender),
                new XElement("recipients", message.Recipients.Select(r => new XElement("recipient", r))),
                new XElement("created_at", message.Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement("expires_at", message.ExpiresAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XElement("authorization", message.Authorization),
                new XElement("subject", message.Subject),
                new XElement("size", message.Attachments.Count));
        }

        private XElement FileDropInfo(User owner)
        {
            var account = owner.Account;
            return new XElement("filedrop",
                new XElement("api_key", owner.FileDropKey),
                new XElement("max_upload_size", (string)account.Element("max_file_size") ?? ""),
                new XElement("version_numeric", (string)account.Element("version_numeric") ?? ""),
                new XElement("invalid_extensions", ((string)account.Element("blocked_extensions") ?? "").Replace(';', ',')),
                new XElement("accepted_filetypes", (string)account.Element("accepted_filetypes") ?? ""));
        }

        private XElement FileDropPost(User owner, XElement post)
        {
            if ((string)post.Element("api_key") != owner.FileDropKey)
            {
                throw new HttpError(401, "InvalidApiKey", "Invalid file drop key");
            }
            var from = (string)post.Element("from") ?? "";
            if (!EmailPattern.IsMatch(from))
            {
                throw new HttpError(422, null, "The sender is not a valid email address");
            }
            var message = NewMessage(owner, from, new[] { owner.Email }, post);
            return new XElement("message", new XElement("id", message.Id));
        }
    }

    /// <summary>
    /// Reads a multipart/form-data body; field names, values and file names arrive HTML-encoded.
    /// </summary>
    internal static class Multipart
    {
        internal class Part
        {
            public string FileName;
            public byte[] Content;

            public string Text
            {
                get { return WebUtility.HtmlDecode(Encoding.UTF8.GetString(Content)); }
            }
        }

        public static Dictionary<string, Part> Parse(string contentType, byte[] body)
        {
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary.Length == 0)
            {
                throw new HttpError(400, null, "Not a multipart request");
            }
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var parts = new Dictionary<string, Part>();
            var position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                var start = position + delimiter.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
                {
                    return parts;
                }
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var next = IndexOf(body, delimiter, start);
                if (headerEnd < 0 || next < 0)
                {
                    break;
                }
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var contentStart = headerEnd + 4;
                var contentEnd = next - 2;
                var content = new byte[Math.Max(0, contentEnd - contentStart)];
                Array.Copy(body, contentStart, content, 0, content.Length);
                var fieldName = Regex.Match(headers, "name=\"([^\"]*)\"");
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                parts[WebUtility.HtmlDecode(fieldName.Groups[1].Value)] = new Part
                {
                    FileName = fileName.Success ? WebUtility.HtmlDecode(fileName.Groups[1].Value) : null,
                    Content = content,
                };
                position = next;
            }
            throw new HttpError(400, null, "The multipart body is not complete");
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
