/*
 * Serves as the xUnit collection fixture for tests that need a running server. It picks a free
 * loopback port and points the XDG config and data folders at a temporary home named after this
 * process. It then launches the server executable and blocks until the port accepts a connection.
 * Tests in the "server" collection share the one instance: SignIn logs on afresh, NewFile writes
 * repeatable test data, and Upload sends a file through the factory's session store. Parallel runs
 * are disabled for the whole assembly, so the process-wide environment variables and the
 * KeySession singleton are not used by two tests at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SelveNor.Fta;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelveNor.Tests
{
    /// <summary>
    /// Starts the SelveNor server stand-in on a free port for the tests of a collection, with
    /// settings and session files in a temporary home.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process process;

        public StubServer()
        {
            // Keyed by process id, so separate test processes get separate homes, while files
            // persist for the life of this one.
            var home = Path.Combine(Path.GetTempPath(), "selvenor-tests-" + Process.GetCurrentProcess().Id);
            // These variables are set before the server process starts, and a started process
            // inherits the current environment by default.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Home = home;

            // Binding to port 0 lets the operating system choose a free port. The listener is
            // stopped right away so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            var here = AppDomain.CurrentDomain.BaseDirectory;
            // The arguments are the server executable, the port, the users file shipped next to
            // the tests, and a store folder under the temporary home.
            var arguments = string.Join(" ", Path.Combine(here, "SelveNorServer.exe"), port, Path.Combine(here, "users.xml"), Path.Combine(home, "store"));
            process = Process.Start(new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
            });
            // Up to 100 attempts spaced 100 ms apart, about 10 seconds in all. The constructor
            // returns on the first connection that succeeds.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            // The message says whether the process exited, and with which code, or simply never
            // answered.
            throw new InvalidOperationException("The server stand-in did not start: " + (process.HasExited ? "exit code " + process.ExitCode : "no answer"));
        }

        public string BaseUrl { get; private set; }

        public string Home { get; private set; }

        /// <summary>
        /// Signs in as the program does, and gives the settings with the account's policy.
        /// </summary>
        public SharedSettings SignIn(string email, string password)
        {
            // The reset keeps a key from an earlier test's sign-in out of this one.
            KeySession.Instance.Reset();
            var settings = new SharedSettings { DefaultBaseUrl = BaseUrl, UserName = email };
            using (var uploader = new Uploader(new ClassFactory(settings)))
            {
                uploader.CheckLogOn(settings, password);
            }
            return settings;
        }

        public string NewFile(string name, int length)
        {
            // Each call gets its own GUID folder, so the same file name can be used twice without
            // a clash.
            var folder = Path.Combine(Home, "files", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            var content = new byte[length];
            // Seeding with the length makes the content repeatable: two files of the same length
            // hold the same bytes.
            new Random(length).NextBytes(content);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Uploads a whole file the way the uploader's callers do: through a session from the
        /// factory's session store.
        /// </summary>
        public static string Upload(Uploader uploader, ClassFactory factory, string path)
        {
            // This cast requires the factory's session store to be the XML store; any other store
            // throws InvalidCastException.
            var storage = (UploadSessionStorageXml)factory.UploadAttachmentStateFactory;
            var session = storage.PickOrCreateSession(path, Path.GetFileName(path), false);
            // Passing no progress callback and no cancel check runs the upload to the end.
            return uploader.UploadAttachment(session, null, null);
        }

        public void Dispose()
        {
            // Kill is only called on a process that is still running, and the handle is disposed
            // either way.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("server")] receive this one shared StubServer through their
    /// constructors.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StubServer>
    {
    }
}
