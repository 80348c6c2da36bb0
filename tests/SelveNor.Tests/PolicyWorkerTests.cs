/*
 * Feeds sample account XML into SharedSettings and checks how PolicyWorker maps each server value
 * onto settings properties, covering scaling, range limits, list splitting and custom setting
 * lines.
 */
using System;
using SelveNor;
using Xunit;

namespace SelveNor.Tests
{
    public class PolicyWorkerTests
    {
        /// <summary>
        /// Carries one value for each kind of mapping checked below; the blocked extension list
        /// mixes "; " and "," separators, and both are expected to split.
        /// </summary>
        private const string Account =
            "<user>" +
            "<version_numeric type=\"integer\">20500</version_numeric>" +
            "<api_version type=\"integer\">0</api_version>" +
            "<api_client_size_override type=\"integer\">2</api_client_size_override>" +
            "<blocked_extensions>exe; bat,js</blocked_extensions>" +
            "<custom_settings>UploadChunksKB=64\nValidateRecipients=0</custom_settings>" +
            "</user>";

        [Fact]
        public void AppliesServerResponseToSettings()
        {
            var settings = new SharedSettings();
            settings.UpdateFromXmlResponse(Account, new Uri("http://127.0.0.1/account"));
            IPolicyWorker worker = new PolicyWorker();
            // Links the worker to the values that UpdateFromXmlResponse just stored, before it
            // applies them.
            worker.Settings = settings.Settings;

            worker.UpdateSettingsFromPolicies(settings);

            // XPath value, and the custom-settings lines.
            Assert.Equal(20500, settings.ServerVersionSequenceNumber);
            Assert.Equal(64u * 1024, settings.ChunkLengthToUpload);
            Assert.False(settings.ValidateRecipients);
            // Below the [AllowedRange] minimum of 1.
            Assert.Equal(1, settings.ApiVersion);
            // Factor 1024, and the enforced flag named by TrackIsEnforcedVarName.
            Assert.Equal(2048u, settings.AutoUploadInKbAuto);
            Assert.True(settings.AutoUploadSizeEnforced);
            // AutoUploadInKb follows AutoUploadInKbAuto here: 2 × 1024 = 2048.
            Assert.Equal(2048u, settings.AutoUploadInKb);
            // The string array split on its ValueSeparators.
            Assert.Equal(new[] { "exe", "bat", "js" }, settings.BlockedExtensionsArray);
            // Absent keys leave the property as it was.
            Assert.Null(settings.MaxDateExpiration);
            Assert.True(settings.CanSendToLocalUsers);
        }

        [Fact]
        public void ValueBelowRangeTakesRangeDefault()
        {
            var settings = new SharedSettings();
            settings.UpdateFromXmlResponse("<user><api_client_size_override type=\"integer\">0</api_client_size_override></user>", new Uri("http://127.0.0.1/account"));
            var worker = new PolicyWorker { Settings = settings.Settings };

            worker.UpdateSettingsFromPolicies(settings);

            // An override of 0 lies outside the allowed range, so the property takes the range's
            // default of 10240 KB instead of 0 × 1024.
            Assert.Equal(10240u, settings.AutoUploadInKbAuto);
        }
    }
}
