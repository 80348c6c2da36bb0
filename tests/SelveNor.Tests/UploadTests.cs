/*
 * Uploads a 200 KiB file in chunks, cancels after the second progress report, then resumes in a
 * fresh factory. The resumed run must pick up the same session from disk and finish the upload.
 * Afterwards the test checks the stored name, size and SHA-1, then deletes the attachment.
 * Progress totals are cumulative, stepping by 64 KiB.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.Tests
{
    [Collection("server")]
    public class UploadTests
    {
        private readonly StubServer server;

        public UploadTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void ChunkedUploadIsCanceledThenResumed()
        {
            var settings = server.SignIn("alice@example.com", "alice-pass");
            var path = server.NewFile("data.bin", 200 * 1024);
            var totals = new List<ulong>();
            // ChunkUploadedBytes is the running total, so the list records how far each report had
            // got.
            UploadAttachmentCallback progress = (position, statistics) => totals.Add(position.ChunkUploadedBytes);

            var factory = new ClassFactory(settings);
            var session = ((UploadSessionStorageXml)factory.UploadAttachmentStateFactory).PickOrCreateSession(path, "data.bin", false);
            using (var uploader = new Uploader(factory))
            {
                // The cancel check becomes true once two reports are in, and UploadAttachment
                // returns null when cancelled.
                Assert.Null(uploader.UploadAttachment(session, progress, () => totals.Count >= 2));
            }
            // At 64 KiB per chunk, 200 KiB makes three full chunks and one of 8 KiB, four in all.
            Assert.Equal(4, session.ChunkCount);

            // A new program run finds the session on disk and the first chunk on the server.
            totals.Clear();
            // A new factory stands for a new program run; the session is found again by file path.
            factory = new ClassFactory(settings);
            var resumed = ((UploadSessionStorageXml)factory.UploadAttachmentStateFactory).PickOrCreateSession(path, "data.bin", false);
            Assert.Equal(session.Id, resumed.Id);
            string id;
            using (var uploader = new Uploader(factory))
            {
                id = uploader.UploadAttachment(resumed, progress, () => false);
                Assert.NotNull(id);
                // The first report in the resumed run already counts the chunk from before plus
                // the second chunk, so it reads 128 KiB rather than 64 KiB.
                Assert.Equal(new ulong[] { 128 * 1024, 192 * 1024, 200 * 1024 }, totals);

                var info = uploader.GetAttachmentInfos().Single(a => a.AttachmentId == id);
                Assert.Equal("data.bin", info.Alias);
                Assert.Equal(200ul * 1024, info.FileSize);
                using (var sha1 = SHA1.Create())
                {
                    // The hash is compared as raw bytes against one computed from the file on
                    // disk.
                    Assert.Equal(sha1.ComputeHash(File.ReadAllBytes(path)), info.Sha1Hash);
                }

                uploader.DeleteAttachment(id);
                // After deletion the listing must no longer contain the id.
                Assert.DoesNotContain(uploader.GetAttachmentInfos(), a => a.AttachmentId == id);
            }
        }
    }
}
