/*
 * Signs in against the shared StubServer and checks what ends up in SharedSettings: the stored
 * key, the server policy, persistence to the settings file, and how bad passwords and keys are
 * reported. Several tests call KeySession.Instance.Reset first, so a key left by another test does
 * not decide the outcome.
 */
using System;
using System.IO;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.Tests
{
    [Collection("server")]
    public class SignInTests
    {
        private readonly StubServer server;

        public SignInTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SignInReadsPolicyAndSavesSettings()
        {
            KeySession.Instance.Reset();
            var settings = SharedSettings.CurrentInstance;
            settings.DefaultBaseUrl = server.BaseUrl;
            settings.UserName = "alice@example.com";

            using (var uploader = new Uploader(ClassFactory.Instance))
            {
                // CheckLogOn takes the password and Init follows. Afterwards the key and the
                // account's policy values are expected in these settings.
                uploader.CheckLogOn(settings, "alice-pass");
                uploader.Init();
            }

            Assert.Equal("ALICEKEY0001", settings.PersistedApiKey);
            Assert.Equal(20500, settings.ServerVersionSequenceNumber);
            Assert.Equal(64u * 1024, settings.ChunkLengthToUpload);

            // Values equal to their [DefaultValue] are left out of the file, and still come back.
            settings.OverrideAttachFileDialog = 2;
            settings.ShowButtonAttachFolder = true;
            settings.ConnectWindowsAgentTimeout = 10;
            settings.Save();

            // Another process writing the file makes CurrentInstance load it again.
            var file = Path.Combine(SharedSettings.DataFolder, "liquid.xml");
            // Moving the file's write time back by 5 s makes it differ from what CurrentInstance
            // last saw, as a write by another process would.
            File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(-5));
            var reloaded = SharedSettings.CurrentInstance;
            Assert.NotSame(settings, reloaded);
            Assert.Equal("ALICEKEY0001", reloaded.PersistedApiKey);
            Assert.Equal(server.BaseUrl, reloaded.DefaultBaseUrl);
            // The blocked list arrived during sign-in and survives the save and reload.
            Assert.Equal(new[] { "exe", "bat" }, reloaded.BlockedExtensionsArray);
            Assert.Equal(2u, reloaded.OverrideAttachFileDialog);
            Assert.True(reloaded.ShowButtonAttachFolder);
            Assert.Equal(10, reloaded.ConnectWindowsAgentTimeout);

            // A failed read of the server's settings is tried again with the same key.
            var offline = new SharedSettings { DefaultBaseUrl = "http://127.0.0.1:1/", PersistedApiKey = "ALICEKEY0001" };
            using (var uploader = new Uploader(new ClassFactory(offline)))
            {
                Assert.ThrowsAny<Exception>(() => uploader.Init());
                offline.DefaultBaseUrl = server.BaseUrl;
                uploader.Init();
            }
            Assert.Equal(20500, offline.ServerVersionSequenceNumber);
        }

        [Fact]
        public void WrongPasswordIsInvalidPassword()
        {
            var ex = Assert.Throws<UploadException>(() => server.SignIn("alice@example.com", "wrong"));
            Assert.Equal(UploadErrorCode.InvalidPassword, ex.ErrorCode);
        }

        [Fact]
        public void InvalidApiKeyIsForgotten()
        {
            KeySession.Instance.Reset();
            var settings = new SharedSettings { DefaultBaseUrl = server.BaseUrl, PersistedApiKey = "REVOKED" };
            using (var uploader = new Uploader(new ClassFactory(settings)))
            {
                // Execute wraps the call, and a rejected key surfaces as UploadException with
                // InvalidApiKey.
                var ex = Assert.Throws<UploadException>(() => uploader.Execute(() => uploader.GetAttachmentInfos()));
                Assert.Equal(UploadErrorCode.InvalidApiKey, ex.ErrorCode);
            }
            // The rejected key is cleared both from these settings and from the shared
            // KeySession.Instance.
            Assert.Equal("", settings.PersistedApiKey);
            Assert.Null(KeySession.Instance.CurrentKey);
        }

        [Fact]
        public void AdministratorGetsApiKeyForEmail()
        {
            KeySession.Instance.Reset();
            // OnetimeApiKey carries an administrator key that can fetch other users' keys. A
            // plus-address also resolves, and an unknown address is reported with that address in
            // the message.
            var settings = new SharedSettings { DefaultBaseUrl = server.BaseUrl, OnetimeApiKey = "ADMINKEY0001" };
            using (var uploader = new Uploader(new ClassFactory(settings)))
            {
                Assert.Equal("BOBKEY000001", uploader.GetApiKeyForEmail("bob@example.com"));
                Assert.Equal("YURIKEY00001", uploader.GetApiKeyForEmail("yuri+files@example.net"));
                var ex = Assert.Throws<ServerReportedException>(() => uploader.GetApiKeyForEmail("nobody@example.com"));
                Assert.Contains("nobody@example.com", ex.Message);
            }
        }
    }
}
