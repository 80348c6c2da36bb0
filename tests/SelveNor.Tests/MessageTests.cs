/*
 * Runs Uploader's messaging calls against the shared StubServer, with each test signing in as
 * alice and checking what the server answers. Uploads go through StubServer.Upload with the same
 * factory the uploader was built from. The returned attachment id is then used in sends, links,
 * listings and deletes. The server keeps its state between tests, so these tests make their data
 * unique or pick one result from many instead of counting results.
 */
using System;
using System.IO;
using System.Linq;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "server" collection one at a time and hands the one StubServer
    /// to the constructor, so uploads and messages left by other tests stay visible.
    /// </summary>
    [Collection("server")]
    public class MessageTests
    {
        private readonly StubServer server;

        public MessageTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void ValidateRecipientsRejectsOneAddress()
        {
            var settings = server.SignIn("alice@example.com", "alice-pass");
            using (var uploader = new Uploader(new ClassFactory(settings)))
            {
                // Only the malformed address comes back, with its message text pinned exactly; the
                // valid address gives no entry.
                var errors = uploader.ValidateRecipients(new[] { "carol@example.com", "carol-at-example" });
                Assert.Equal(new[] { "carol-at-example is not a valid email address" }, errors);
            }
        }

        [Fact]
        public void SendsTrackedUploadsAndDeletesUnconfirmedOnes()
        {
            var settings = server.SignIn("alice@example.com", "alice-pass");
            var factory = new ClassFactory(settings);
            string sent, dropped;
            using (var uploader = new UploaderWithAutoTrackingAttachments(factory))
            {
                // The tracking uploader remembers this upload, so SendMessage attaches it even
                // though it is given null for attachment ids.
                sent = StubServer.Upload(uploader, factory, server.NewFile("report.pdf", 1000));
                var footnote = uploader.SendMessage(new[] { "carol@example.com" }, null, null, "Report", "See attached",
                    new SendMessageOptions { NotifyRecipients = NotifyRecipientMode.SendSecureMessage }, null);
                // The footnote lists each tracked file as name, size in bytes and download URL,
                // for example report.pdf (1000 bytes): BaseUrl + download/ + id.
                Assert.Contains("report.pdf (1000 bytes): " + server.BaseUrl + "download/" + sent, footnote.Value.Plaintext);
                Assert.Contains(">report.pdf</a>", footnote.Value.Html);
            }
            // This uploader is disposed without sending, so its upload stays unconfirmed.
            using (var uploader = new UploaderWithAutoTrackingAttachments(factory))
            {
                dropped = StubServer.Upload(uploader, factory, server.NewFile("draft.txt", 10));
            }
            using (var uploader = new Uploader(factory))
            {
                // A plain Uploader lists what the server still holds. The sent file is there, and
                // the draft is gone because it was deleted when its tracking uploader was
                // disposed.
                var ids = uploader.GetAttachmentInfos().Select(a => a.AttachmentId).ToList();
                Assert.Contains(sent, ids);
                Assert.DoesNotContain(dropped, ids);
            }
        }

        [Fact]
        public void CreatesFileLinkAndFileRequest()
        {
            var settings = server.SignIn("alice@example.com", "alice-pass");
            var factory = new ClassFactory(settings);
            using (var uploader = new Uploader(factory))
            {
                var id = StubServer.Upload(uploader, factory, server.NewFile("link.bin", 10));
                Assert.Equal(server.BaseUrl + "download/" + id,
                    uploader.CreateFileLink(id, DateTime.Today.AddDays(3), new FileLinkParameters { RequireAuthentication = false }));
                // A request to a valid email address returns a link under alice's file drop, but
                // the server refuses a bare name like dan.
                Assert.StartsWith(server.BaseUrl + "filedrop/alice?request=", uploader.CreateFileRequest("dan@example.com", "Papers", "Please send", true));
                Assert.Throws<ServerReportedException>(() => uploader.CreateFileRequest("dan", "Papers", "Please send", false));
            }
        }

        [Fact]
        public void ListsReadsDownloadsAndEmptiesMessages()
        {
            var settings = server.SignIn("alice@example.com", "alice-pass");
            var factory = new ClassFactory(settings);
            using (var uploader = new Uploader(factory))
            {
                var path = server.NewFile("photo.jpg", 5000);
                var id = StubServer.Upload(uploader, factory, path);
                // The Guid keeps the subject unique, because other tests send messages to the same
                // server.
                var subject = "Photo " + Guid.NewGuid();
                uploader.SendMessage(new[] { "erin@example.com" }, null, null, subject, "Here", default(SendMessageOptions), new[] { id });

                var listed = uploader.GetMessages(new MessageRequestFilter { LastHours = 1 }).Messages.Single(x => x.Subject == subject);
                Assert.Equal("alice@example.com", listed.Sender);
                Assert.Equal(new[] { "erin@example.com" }, listed.Recipients);
                // A start date of tomorrow matches nothing, and Messages may come back null when
                // empty, hence the fallback array.
                Assert.Empty(uploader.GetMessages(new MessageRequestFilter { SinceDate = DateTime.Today.AddDays(1) }).Messages ?? new XmlMessageInfo[0]);

                var message = uploader.GetMessage(listed.MessageId);
                Assert.Equal("Here", message.Message);
                var attachment = message.Attachments.Single();
                var copy = Path.Combine(server.Home, "photo-copy.jpg");
                uploader.DownloadFile(attachment.ResolveUri(), copy);
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(copy));
                Assert.Null(attachment.ValidateLocalFile(copy));

                uploader.DeleteAttachmentsInMessage(listed.MessageId);
                Assert.Empty(uploader.GetMessage(listed.MessageId).Attachments);
            }
        }

        [Fact]
        public void SendsToFileDrop()
        {
            // Clears any key a previous test stored, so the probe below works without signing in.
            KeySession.Instance.Reset();
            using (var probe = new Uploader(ClassFactory.Instance))
            {
                var drop = probe.GetFileDropInfo(new Uri(server.BaseUrl + "filedrop/alice"));
                Assert.Equal(100ul, drop.MaxMbSize);
                Assert.True(drop.BlockedByExtension("run.exe"));

                var factory = new ClassFactory(drop);
                using (var uploader = new Uploader(factory))
                {
                    var id = StubServer.Upload(uploader, factory, server.NewFile("scan.pdf", 300));
                    var reply = uploader.SendToFileDrop("visitor@example.net", "Scan", "For Alice", new[] { id }, null);
                    Assert.StartsWith("<message><id>", reply);
                }
            }

            var settings = server.SignIn("alice@example.com", "alice-pass");
            using (var uploader = new Uploader(new ClassFactory(settings)))
            {
                // Last picks one message when the shared server holds several from this sender.
                var received = uploader.GetMessages(default(MessageRequestFilter)).Messages.Last(x => x.Sender == "visitor@example.net");
                Assert.Equal("scan.pdf", uploader.GetMessage(received.MessageId).Attachments.Single().FileName);
            }
        }
    }
}
