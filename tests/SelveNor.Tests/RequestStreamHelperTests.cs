/*
 * Drives RequestStreamHelper in emulation mode, where the multipart form is recorded first and
 * only written out by Replay. The tests check the body bytes, the announced length and how a
 * cancel cuts the copy short.
 */
using System.IO;
using System.Text;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.Tests
{
    public class RequestStreamHelperTests
    {
        private static string WriteTempFile(byte[] content)
        {
            // A random file name keeps separate tests from sharing one file.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".txt");
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Records the form as the uploader does, then replays it; the length announced before
        /// the replay must be the length written.
        /// </summary>
        private static string Post(string path, ChunkInfoElement? chunk)
        {
            using (var helper = new RequestStreamHelper(new SharedSettings()))
            {
                long announced = 0;
                helper.EmulationMode = true;
                helper.WriteField("name", "a.txt");
                helper.WriteFile("Filedata", path, "a.txt", chunk);
                // The callback captures the length meant for the request header when the writer
                // closes, before the replay writes the bytes it must match.
                helper.CloseWriter(o => announced = helper.GetContentLength());

                var body = new MemoryStream();
                helper.Replay(body);
                Assert.Equal(announced, body.Length);
                return Encoding.UTF8.GetString(body.ToArray());
            }
        }

        [Fact]
        public void WholeFileAndChunks()
        {
            var path = WriteTempFile(Encoding.ASCII.GetBytes("0123456789"));

            var whole = Post(path, null);
            Assert.Contains("Content-Disposition: form-data; name=\"name\"\r\n\r\na.txt\r\n", whole);
            Assert.Contains("name=\"Filedata\"; filename=\"a.txt\"\r\nContent-Type: application/octet-stream\r\n\r\n0123456789\r\n--", whole);
            Assert.EndsWith("--", whole);

            // Chunk 1 of size 4 starts at offset 1 × 4 = 4, so the part holds bytes 4 to 7.
            Assert.Contains("\r\n\r\n4567\r\n--", Post(path, new ChunkInfoElement { Id = 1, Size = 4 }));
            // The last chunk is cut short by the end of the file.
            Assert.Contains("\r\n\r\n89\r\n--", Post(path, new ChunkInfoElement { Id = 2, Size = 4 }));
        }

        [Fact]
        public void CancelStopsTheCopy()
        {
            // 300 KB of zeros, so the copy is cut off well before the end.
            var path = WriteTempFile(new byte[300 * 1024]);
            using (var helper = new RequestStreamHelper(new SharedSettings()))
            {
                var cancel = false;
                var reports = 0;
                helper.CancelUpload = () => cancel;
                // Each progress report asks to cancel once at least 64 KB of the chunk have been
                // sent, and CancelUpload then reads that flag.
                helper.UploadFileInProgress += (s, e) => { reports++; cancel = e.FilePositionInfo.ChunkUploadedBytes >= 64 * 1024; };
                helper.EmulationMode = true;
                helper.WriteFile("Filedata", path, "a.bin", null);
                helper.CloseWriter();

                var body = new MemoryStream();
                helper.Replay(body);

                Assert.True(helper.Canceled);
                // A single report means progress is raised after the first 64 KB block and the
                // copy stops before a second one; the body's range leaves room for the form
                // headers around those bytes.
                Assert.Equal(1, reports);
                Assert.InRange(body.Length, 64 * 1024, 65 * 1024);
            }
        }
    }
}
