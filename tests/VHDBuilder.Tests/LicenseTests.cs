/*
 * Checks LicenseManager's licence state, key format and online activation and deactivation, plus
 * the activation dialog's input checks and key grouping, with no real licence or server. The
 * private licence file path is read by reflection so tests can plant an unreadable file and
 * confirm nothing was stored. Activation is pointed by an environment variable at a free loopback
 * port, first with nothing listening and then with the refusing LicenseServer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using VHDBuilder;
using VHDBuilder.Stubs;
using Xunit;

// The licence file is one file for the whole machine, so the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VHDBuilder.Tests
{
    public class LicenseManagerTests
    {
        /// <summary>
        /// Read from LicenseManager's private static field, so the tests look at the very file the
        /// product uses.
        /// </summary>
        internal static readonly string LicenseFilePath = (string)typeof(LicenseManager)
            .GetField("LicenseFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void StartRequiresActivationWithoutALicenceOrWithAnUnreadableOne()
        {
            // Relies on no licence being present at the start; the other tests leave none behind.
            Assert.False(File.Exists(LicenseFilePath));
            Assert.Equal(LicenseManager.LicenseStatus.RequiresActivation, LicenseManager.GetLicenseStatus());
            Assert.True(LicenseManager.RequiresActivation());

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
            // Text that cannot be decrypted must count the same as a missing licence, without
            // throwing.
            File.WriteAllText(LicenseFilePath, "not an encrypted licence");
            try
            {
                Assert.Equal(LicenseManager.LicenseStatus.RequiresActivation, LicenseManager.GetLicenseStatus());
            }
            finally
            {
                File.Delete(LicenseFilePath);
            }
        }

        [Fact]
        public void KeyFormatIgnoresCaseAndSpacesButNotPrefixOrGroupLength()
        {
            // Lower case and stray spaces, even inside the key, still pass.
            Assert.True(LicenseManager.ValidateLicenseKeyFormat("vhdb-ab12-cd34 -ef56-gh78 "));
            // A different prefix fails, as does a group of three characters instead of four.
            Assert.False(LicenseManager.ValidateLicenseKeyFormat("VHDX-AB12-CD34-EF56-GH78"));
            Assert.False(LicenseManager.ValidateLicenseKeyFormat("VHDB-AB12-CD3-EF56-GH78"));
            Assert.False(LicenseManager.ValidateLicenseKeyFormat(""));
        }
    }

    public class LicenseServerTests
    {
        private const string Key = "VHDB-AB12-CD34-EF56-GH78";

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port; the probe is stopped at once, so
        /// the port is free and, until a server starts, nothing answers on it.
        /// </summary>
        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task ActivationShowsTheServersRefusalOrTheNetworkErrorAndStoresNothing()
        {
            int port = FreeLoopbackPort();
            Environment.SetEnvironmentVariable("VHDB_LICENSE_SERVER_URL", $"http://127.0.0.1:{port}/api.php");
            try
            {
                var (success, message) = await LicenseManager.ActivateLicenseAsync(Key, "it@acme.example", "Acme");
                Assert.False(success);
                Assert.StartsWith("Network error", message);

                // Disposing closes the listener before the assertions, freeing the port for later
                // tests.
                using (new LicenseServer(port))
                {
                    (success, message) = await LicenseManager.ActivateLicenseAsync(Key, "it@acme.example", "Acme");
                }
                Assert.False(success);
                // The server's error text reaches the caller unchanged, and a refused activation
                // writes no licence file.
                Assert.Equal(LicenseServer.ActivationRefused, message);
                Assert.False(File.Exists(LicenseManagerTests.LicenseFilePath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VHDB_LICENSE_SERVER_URL", null);
            }
        }

        [Fact]
        public async Task DeactivationNeedsALicenceFileAndRemovesAnUnreadableOne()
        {
            // The whole result tuple is compared, so the message must match exactly.
            Assert.Equal((false, "No license found to deactivate"), await LicenseManager.DeactivateLicenseAsync());

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseManagerTests.LicenseFilePath));
            File.WriteAllText(LicenseManagerTests.LicenseFilePath, "not an encrypted licence");
            // An unreadable licence file is still deleted, and the call reports success with a
            // local-removal message.
            var (success, message) = await LicenseManager.DeactivateLicenseAsync();
            Assert.True(success);
            Assert.StartsWith("License removed locally", message);
            Assert.False(File.Exists(LicenseManagerTests.LicenseFilePath));
        }

        [Fact]
        public void LicenceInfoWithoutALicenceAsksForActivation()
        {
            Assert.StartsWith("Unlicensed - Activation Required", LicenseManager.GetLicenseInfo());
        }
    }

    public class ActivationDialogTests
    {
        private static Control Field(LicenseDialog dialog, string name) =>
            (Control)typeof(LicenseDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);

        // Presses Activate Online and gives the status line; a stop before the request finishes at once
        private static string Activate(LicenseDialog dialog)
        {
            // The async handler runs synchronously up to its first incomplete await, so a
            // validation stop leaves the Task already complete and the status label already
            // holding the message.
            var click = (Task)typeof(LicenseDialog).GetMethod("BtnActivate_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(dialog, null);
            Assert.True(click.IsCompleted);
            return Field(dialog, "lblStatus").Text;
        }

        [Fact]
        public void EachMissingOrMalformedEntryStopsWithItsOwnMessage()
        {
            using (var dialog = new LicenseDialog())
            {
                Assert.Equal("Please enter your name or company name", Activate(dialog));

                Field(dialog, "txtName").Text = "Acme";
                Field(dialog, "txtEmail").Text = "acme at example";
                Assert.Equal("Please enter a valid email address", Activate(dialog));

                Field(dialog, "txtEmail").Text = "it@acme.example";
                Field(dialog, "txtLicenseKey").Text = "VHDB-AB12";
                Assert.StartsWith("Invalid license key format", Activate(dialog));
            }
        }

        [Fact]
        public void KeyIsGroupedAsItIsTypedAndCutAtFiveGroups()
        {
            using (var dialog = new LicenseDialog())
            {
                Control key = Field(dialog, "txtLicenseKey");
                // Setting Text fires the box's change handling: lower case becomes upper and a
                // hyphen follows each four characters, so twelve characters give three groups.
                key.Text = "vhdbab12cd34";
                Assert.Equal("VHDB-AB12-CD34", key.Text);
                // A sixth group is dropped, leaving the five the key format allows.
                key.Text = "VHDB-AB12-CD34-EF56-GH78-IJ90";
                Assert.Equal("VHDB-AB12-CD34-EF56-GH78", key.Text);
            }
        }
    }
}
