using System;
using System.Windows.Forms;

namespace VHDBuilder
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without a valid licence the program ends unless the activation dialog activates one
            if (LicenseManager.RequiresActivation() && !LicenseDialog.ShowActivationDialog())
            {
                return;
            }

            LicenseDialog.ShowLicenseInfo();
        }
    }
}
