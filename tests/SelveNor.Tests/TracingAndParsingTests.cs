/*
 * Uses the shared server fixture for two tests. The first signs in and injects custom settings
 * that send logs and raw HTTP traffic into the temporary home. It then makes one listing call with
 * tracing on and checks the files written, then checks that a request tracer's writer copies what
 * it is given. The second feeds EmailParser typed text, then a file path with and without
 * AllowFiles, and finally a download link to that same file after uploading it.
 */
using System;
using System.IO;
using System.Net;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.Tests
{
    [Collection("server")]
    public class TracingAndParsingTests
    {
        private readonly StubServer server;

        public TracingAndParsingTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void TracingWritesLogAndRequestFiles()
        {
            var logs = Path.Combine(server.Home, "logs");
            var responses = Path.Combine(server.Home, "responses");
            // The folder settings are applied to SharedSettings.CurrentInstance after signing in.
            var settings = server.SignIn("alice@example.com", "alice-pass");
            // The folders come as custom settings lines of the server's account reply.
            SharedSettings.CurrentInstance.UpdateFromXmlResponse(
                "<user><custom_settings>WriteLogsFolder=" + logs + "\nWriteWebResponse=" + responses + "</custom_settings></user>",
                new Uri(server.BaseUrl));

            var factory = new ClassFactory(settings);
            // Tracing starts before the call it has to record. The assertion below expects the log
            // file to be named after the test assembly.
            factory.TracingModule.StartTracing(this);
            using (var uploader = new Uploader(factory))
            {
                uploader.GetAttachmentInfos();
            }

            Assert.Contains("Started, version", File.ReadAllText(Path.Combine(logs, "SelveNor.Tests.log")));
            // Only the first matching file is read, so the request file is expected to name the
            // listing URL.
            Assert.Contains(server.BaseUrl + "attachments.xml", File.ReadAllText(Directory.GetFiles(responses, "*_request.htm")[0]));
            Assert.Contains("<attachments>", File.ReadAllText(Directory.GetFiles(responses, "*_response.htm")[0]));

            // Lines and single characters written through a request tracer reach the copy.
            var copy = new StringWriter();
            // No request is sent here; the tracer only wraps a writer around the given
            // StringWriter.
            using (var tracer = factory.TracingModule.GetRequestTracer((HttpWebRequest)WebRequest.Create(server.BaseUrl + "message")))
            using (var writer = tracer.GetWriter(copy))
            {
                writer.WriteLine("<message>");
                writer.Write('x');
            }
            // WriteLine ends the line with Environment.NewLine, and the single character follows
            // it directly.
            Assert.Equal("<message>" + Environment.NewLine + "x", copy.ToString());
        }

        [Fact]
        public void ParsesTypedTextFilesAndLinks()
        {
            var parser = new EmailParser();
            // Both ; and , separate addresses, and the trailing comma adds no empty entry.
            Assert.Equal(new[] { "ann@example.com", "ben@example.org" }, parser.ParseEmails("ann@example.com; ben@example.org,"));

            var list = Path.Combine(server.Home, "recipients.txt");
            File.WriteAllText(list, "cat@example.com\nnot an address\r\ndan@example.com\n");
            // A file path gives null until AllowFiles is set. Once it is set, lines split on \n or
            // \r\n and the line that is not an address is dropped.
            Assert.Null(parser.ParseEmails(list));
            parser.AllowFiles = true;
            Assert.Equal(new[] { "cat@example.com", "dan@example.com" }, parser.ParseEmails(list));

            var settings = server.SignIn("alice@example.com", "alice-pass");
            var factory = new ClassFactory(settings);
            using (var uploader = new Uploader(factory))
            {
                // The list is uploaded and linked, and the parser is expected to read the same two
                // addresses through the link.
                var id = StubServer.Upload(uploader, factory, list);
                var link = uploader.CreateFileLink(id, null, default(FileLinkParameters));
                Assert.Equal(new[] { "cat@example.com", "dan@example.com" }, parser.ParseEmails(link));
            }
        }
    }
}
