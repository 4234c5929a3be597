using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using VHDBuilder;
using Xunit;

// The licence file is one file for the whole machine, so the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VHDBuilder.Tests
{
    public class LicenseManagerTests
    {
        internal static readonly string LicenseFilePath = (string)typeof(LicenseManager)
            .GetField("LicenseFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void StartRequiresActivationWithoutALicenceOrWithAnUnreadableOne()
        {
            Assert.False(File.Exists(LicenseFilePath));
            Assert.Equal(LicenseManager.LicenseStatus.RequiresActivation, LicenseManager.GetLicenseStatus());
            Assert.True(LicenseManager.RequiresActivation());

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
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
            Assert.True(LicenseManager.ValidateLicenseKeyFormat("vhdb-ab12-cd34 -ef56-gh78 "));
            Assert.False(LicenseManager.ValidateLicenseKeyFormat("VHDX-AB12-CD34-EF56-GH78"));
            Assert.False(LicenseManager.ValidateLicenseKeyFormat("VHDB-AB12-CD3-EF56-GH78"));
            Assert.False(LicenseManager.ValidateLicenseKeyFormat(""));
        }
    }

    public class ActivationDialogTests
    {
        private static Control Field(LicenseDialog dialog, string name) =>
            (Control)typeof(LicenseDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);

        // Presses Activate Online and gives the status line; a stop before the request finishes at once
        private static string Activate(LicenseDialog dialog)
        {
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
                key.Text = "vhdbab12cd34";
                Assert.Equal("VHDB-AB12-CD34", key.Text);
                key.Text = "VHDB-AB12-CD34-EF56-GH78-IJ90";
                Assert.Equal("VHDB-AB12-CD34-EF56-GH78", key.Text);
            }
        }
    }
}
