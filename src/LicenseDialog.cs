/*
 * A license activation window for the app, with name, email and key fields. It validates these
 * fields, sends them to LicenseManager to activate online, and can release the license on this
 * computer. Building the controls must come before the status check in the constructor, because
 * that check sets their text, enabled state and visibility. The status check runs again after a
 * successful activation, which switches the form to its licensed layout. Two static helpers show
 * it modally, and one of them reports whether an activation finished in that session.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VHDBuilder
{
    /// <summary>
    /// Modal form whose controls are built in code. Callers read the outcome from DialogResult
    /// together with LicenseActivated.
    /// </summary>
    public class LicenseDialog : Form
    {
        private TextBox txtName;
        private TextBox txtLicenseKey;
        private TextBox txtEmail;
        private Button btnActivate;
        private Button btnCancel;
        private Button btnBuyLicense;
        private Button btnDeactivate;
        private Label lblStatus;
        private Label lblInfo;
        private Label lblLicenseStatus;
        /// <summary>
        /// The progress bar and lblStatus sit at the same point, so the async handlers show one and
        /// hide the other while a server call runs.
        /// </summary>
        private ProgressBar progressBar;

        /// <summary>
        /// Set to true only by a successful activation in this dialog instance. It is reset to
        /// false when the user presses Close. Deactivation leaves it unchanged.
        /// </summary>
        public bool LicenseActivated { get; private set; } = false;

        /// <summary>
        /// The order matters here. UpdateUIFromLicenseStatus writes to fields that InitializeUI
        /// creates, so calling it first would hit null references.
        /// </summary>
        public LicenseDialog()
        {
            InitializeUI();
            UpdateUIFromLicenseStatus();
        }

        /// <summary>
        /// Sizes and places every control at fixed pixel coordinates and wires up the event
        /// handlers. Fields used later by other methods are assigned here; labels used only for
        /// layout stay local.
        /// </summary>
        private void InitializeUI()
        {
            Text = "VHD Builder - License Activation";
            Size = new Size(550, 530);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            // Title
            var lblTitle = new Label
            {
                Text = "VHD Builder",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(500, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(0, 122, 204)
            };
            Controls.Add(lblTitle);

            // Subtitle
            var lblSubtitle = new Label
            {
                Text = "Professional Backup & Disaster Recovery",
                Font = new Font("Segoe UI", 9),
                Location = new Point(20, 55),
                Size = new Size(500, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray
            };
            Controls.Add(lblSubtitle);

            // License Status
            lblLicenseStatus = new Label
            {
                Location = new Point(20, 90),
                Size = new Size(500, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            Controls.Add(lblLicenseStatus);

            // Info Label
            lblInfo = new Label
            {
                Text = "Enter your information to activate VHD Builder",
                Location = new Point(20, 140),
                Size = new Size(500, 40),
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = Color.Gray
            };
            Controls.Add(lblInfo);

            // Name Label
            var lblName = new Label
            {
                Text = "Name or Company:",
                Location = new Point(40, 190),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            Controls.Add(lblName);

            // Name TextBox
            txtName = new TextBox
            {
                Location = new Point(40, 215),
                Size = new Size(460, 30),
                Font = new Font("Segoe UI", 11),
                PlaceholderText = "John Smith / Acme Corporation"
            };
            Controls.Add(txtName);

            // Email Label
            var lblEmail = new Label
            {
                Text = "Email Address:",
                Location = new Point(40, 255),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            Controls.Add(lblEmail);

            // Email TextBox
            txtEmail = new TextBox
            {
                Location = new Point(40, 280),
                Size = new Size(460, 30),
                Font = new Font("Segoe UI", 11),
                PlaceholderText = "customer@example.com"
            };
            Controls.Add(txtEmail);

            // License Key Label
            var lblKey = new Label
            {
                Text = "License Key:",
                Location = new Point(40, 320),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            Controls.Add(lblKey);

            // License Key TextBox
            txtLicenseKey = new TextBox
            {
                Location = new Point(40, 345),
                Size = new Size(460, 30),
                Font = new Font("Segoe UI", 11),
                PlaceholderText = "VHDB-XXXX-XXXX-XXXX-XXXX",
                CharacterCasing = CharacterCasing.Upper
            };
            // Reformats on every keystroke or paste. FormatLicenseKey writes back to Text, which
            // raises this event again, but the second pass gives an equal string and stops.
            txtLicenseKey.TextChanged += (s, e) => FormatLicenseKey();
            Controls.Add(txtLicenseKey);

            // Progress Bar
            progressBar = new ProgressBar
            {
                Location = new Point(40, 385),
                Size = new Size(460, 25),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };
            // Hidden until an activation or deactivation is running. Marquee style means it shows
            // activity but no percentage.
            Controls.Add(progressBar);

            // Status Label
            lblStatus = new Label
            {
                Location = new Point(40, 385),
                Size = new Size(460, 40),
                ForeColor = Color.Red,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9)
            };
            // Shares the progress bar's spot and starts empty. BtnActivate_Click fills it with
            // validation or server messages.
            Controls.Add(lblStatus);

            // Buttons Panel
            var btnPanel = new Panel
            {
                Location = new Point(40, 430),
                Size = new Size(460, 70),
                BackColor = Color.Transparent
            };

            // Activate Button
            btnActivate = new Button
            {
                Text = "Activate Online",
                Location = new Point(0, 0),
                Size = new Size(150, 40),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            // The awaited handler keeps the UI thread free during the network call.
            // BtnActivate_Click catches its own exceptions and shows them in lblStatus.
            btnActivate.Click += async (s, e) => await BtnActivate_Click();
            btnPanel.Controls.Add(btnActivate);

            // Buy License Button
            btnBuyLicense = new Button
            {
                Text = "Buy License",
                Location = new Point(160, 0),
                Size = new Size(140, 40),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnBuyLicense.FlatAppearance.BorderSize = 0;
            btnBuyLicense.Click += (s, e) =>
            {
                // UseShellExecute hands the URL to the system's default handler, normally the web
                // browser, instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://vendor-store.example",
                    UseShellExecute = true
                });
            };
            btnPanel.Controls.Add(btnBuyLicense);

            // Cancel Button
            btnCancel = new Button
            {
                Text = "Close",
                Location = new Point(310, 0),
                Size = new Size(150, 40),
                BackColor = Color.Gray,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // Clears LicenseActivated and returns Cancel, so ShowActivationDialog reports false
            // even if an activation succeeded earlier in this session.
            btnCancel.Click += (s, e) => 
            {
                LicenseActivated = false;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            btnPanel.Controls.Add(btnCancel);

            // Deactivate Button (only visible when licensed)
            btnDeactivate = new Button
            {
                Text = "Deactivate This Computer",
                Location = new Point(0, 50),
                Size = new Size(460, 30),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9),
                Cursor = Cursors.Hand,
                Visible = false
            };
            btnDeactivate.FlatAppearance.BorderSize = 0;
            // Only visible once UpdateUIFromLicenseStatus finds a valid license.
            btnDeactivate.Click += async (s, e) => await BtnDeactivate_Click();
            btnPanel.Controls.Add(btnDeactivate);

            Controls.Add(btnPanel);

            // Footer
            var lblFooter = new Label
            {
                Text = "© 2025 ZENRILIA LLC - Professional IT Solutions",
                Location = new Point(20, 450),
                Size = new Size(500, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8)
            };
            Controls.Add(lblFooter);
        }

        /// <summary>
        /// Reads the current status from LicenseManager and switches between the licensed layout
        /// and the activation layout. The else branch re-enables nothing, so once the form shows
        /// the licensed state it stays that way until the dialog closes.
        /// </summary>
        private void UpdateUIFromLicenseStatus()
        {
            var status = LicenseManager.GetLicenseStatus();

            if (status == LicenseManager.LicenseStatus.Valid)
            {
                lblLicenseStatus.Text = "✓ Licensed";
                lblLicenseStatus.ForeColor = Color.Green;
                // The info label shows whatever text LicenseManager gives for the installed
                // license.
                lblInfo.Text = LicenseManager.GetLicenseInfo();
                
                // Disable activation controls
                txtName.Enabled = false;
                txtEmail.Enabled = false;
                txtLicenseKey.Enabled = false;
                btnActivate.Enabled = false;
                btnDeactivate.Visible = true;
                btnCancel.Text = "Close";
            }
            else
            {
                // Any status other than Valid counts as needing activation.
                lblLicenseStatus.Text = "⚠ Activation Required";
                lblLicenseStatus.ForeColor = Color.Red;
                lblInfo.Text = "VHD Builder requires a valid license to run.\nPlease enter your license key to activate.";
            }
        }

        /// <summary>
        /// Rebuilds the key as groups of four characters joined by dashes, with at most 20
        /// characters in total. For example, typing "ABCD1" becomes "ABCD-1".
        /// </summary>
        private void FormatLicenseKey()
        {
            // Dashes and spaces are stripped so that pasted keys, with or without separators, give
            // the same result.
            string text = txtLicenseKey.Text.Replace("-", "").Replace(" ", "").ToUpper();
            // Extra characters are dropped, giving at most five groups of four, or 24 characters
            // with dashes.
            if (text.Length > 20) text = text.Substring(0, 20);

            string formatted = "";
            for (int i = 0; i < text.Length; i++)
            {
                // A dash goes before characters 4, 8, 12 and 16, never first or last.
                if (i > 0 && i % 4 == 0)
                    formatted += "-";
                formatted += text[i];
            }

            // Writing only on change avoids moving the caret and limits the TextChanged loop to
            // one extra pass.
            if (formatted != txtLicenseKey.Text)
            {
                int cursorPos = txtLicenseKey.SelectionStart;
                int oldLength = txtLicenseKey.Text.Length;
                txtLicenseKey.Text = formatted;
                // Moves the caret one place right when a dash was added. For example, typing the
                // fifth character leaves the caret at 5 with an old length of 5; the new text
                // "ABCD-1" has length 6, so the caret goes to 6. The result is capped at the text
                // length.
                txtLicenseKey.SelectionStart = Math.Min(cursorPos + (formatted.Length > oldLength ? 1 : 0), formatted.Length);
            }
        }

        /// <summary>
        /// Checks the inputs in a fixed order and stops at the first failure, showing its message
        /// in lblStatus. Only when all checks pass does it call ActivateLicenseAsync.
        /// </summary>
        private async Task BtnActivate_Click()
        {
            lblStatus.Text = "";
            // Reset to red because a previous success turned the label green.
            lblStatus.ForeColor = Color.Red;

            string name = txtName.Text.Trim();
            string email = txtEmail.Text.Trim();
            // Trimming first means padded input is checked and sent without outer spaces.
            string key = txtLicenseKey.Text.Trim();

            // Validate name
            if (string.IsNullOrWhiteSpace(name))
            {
                lblStatus.Text = "Please enter your name or company name";
                return;
            }

            // Validate email
            if (string.IsNullOrWhiteSpace(email))
            {
                lblStatus.Text = "Please enter your email address";
                return;
            }

            // The blank check runs first, so only non-empty addresses reach the parse.
            if (!IsValidEmail(email))
            {
                lblStatus.Text = "Please enter a valid email address";
                return;
            }

            // Validate license key
            if (string.IsNullOrWhiteSpace(key))
            {
                lblStatus.Text = "Please enter your license key";
                return;
            }

            // The exact key pattern is decided by LicenseManager. This dialog only groups the
            // characters and upper-cases them.
            if (!LicenseManager.ValidateLicenseKeyFormat(key))
            {
                lblStatus.Text = "Invalid license key format. Format: VHDB-XXXX-XXXX-XXXX-XXXX";
                return;
            }

            // Show progress
            progressBar.Visible = true;
            // Close and Activate are disabled during the request, so the dialog cannot be
            // dismissed or activated twice while it is pending.
            lblStatus.Visible = false;
            btnActivate.Enabled = false;
            btnCancel.Enabled = false;

            // The controls are restored both after the call returns and in the catch block, so the
            // form becomes usable again either way.
            try
            {
                // Activate
                var result = await LicenseManager.ActivateLicenseAsync(key, email, name);

                progressBar.Visible = false;
                lblStatus.Visible = true;
                btnActivate.Enabled = true;
                btnCancel.Enabled = true;

                if (result.success)
                {
                    lblStatus.Text = "✓ " + result.message;
                    lblStatus.ForeColor = Color.Green;
                    // Set before the delays, so LicenseActivated is already true even if the user
                    // later answers No.
                    LicenseActivated = true;
                    
                    // Wait a moment then refresh
                    await Task.Delay(1500);
                    // The refresh after 1.5 seconds disables the inputs and Activate button and
                    // shows Deactivate. It overrides the re-enabling done just above.
                    UpdateUIFromLicenseStatus();
                    
                    // Show success and continue
                    await Task.Delay(2000);
                    // This box appears about 3.5 seconds after success, because of the two delays.
                    var choice = MessageBox.Show(
                        "License activated successfully!\n\nWould you like to continue?",
                        "Activation Successful",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);
                    
                    // Answering No leaves the dialog open in its licensed state. Its result is
                    // then set only when the user presses Close or Deactivate.
                    if (choice == DialogResult.Yes)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
                else
                {
                    // A failed activation restores the form and shows the server's message in red,
                    // so the user can correct the key and retry.
                    lblStatus.Text = "✗ " + result.message;
                    lblStatus.ForeColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                // Also covers exceptions thrown by ActivateLicenseAsync. The exception text is
                // shown in place of a result message.
                progressBar.Visible = false;
                lblStatus.Visible = true;
                btnActivate.Enabled = true;
                btnCancel.Enabled = true;
                lblStatus.Text = "Error: " + ex.Message;
                lblStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Asks for confirmation, then calls DeactivateLicenseAsync. Results and errors are shown
        /// in message boxes, not in lblStatus.
        /// </summary>
        private async Task BtnDeactivate_Click()
        {
            var result = MessageBox.Show(
                "Are you sure you want to deactivate VHD Builder on this computer?\n\n" +
                "This will allow you to activate the license on another computer.",
                "Confirm Deactivation",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            // Any answer other than Yes, including closing the box, leaves everything unchanged.
            if (result != DialogResult.Yes)
                return;

            // Show progress
            progressBar.Visible = true;
            lblStatus.Visible = false;
            btnDeactivate.Enabled = false;
            btnCancel.Enabled = false;

            // The same show-progress and restore pattern as activation, but with the Deactivate
            // button disabled in place of Activate.
            try
            {
                // Deactivate with server
                var deactivateResult = await LicenseManager.DeactivateLicenseAsync();

                progressBar.Visible = false;
                lblStatus.Visible = true;
                btnDeactivate.Enabled = true;
                btnCancel.Enabled = true;

                if (deactivateResult.success)
                {
                    MessageBox.Show(
                        deactivateResult.message,
                        "Deactivation Successful",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    // OK is returned here, but LicenseActivated is still false.
                    // ShowActivationDialog therefore returns false after a deactivation.
                    DialogResult = DialogResult.OK; // Close the dialog
                    Close();
                }
                else
                {
                    MessageBox.Show(
                        deactivateResult.message,
                        "Deactivation Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                progressBar.Visible = false;
                lblStatus.Visible = true;
                btnDeactivate.Enabled = true;
                btnCancel.Enabled = true;
                MessageBox.Show(
                    "Error during deactivation: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Parses the address with System.Net.Mail.MailAddress, which throws on malformed input;
        /// the catch turns that into false.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        // Static method to show the license dialog
        public static bool ShowActivationDialog()
        {
            // Returns true only when the dialog closed with OK and an activation succeeded in this
            // instance. Deactivation or Close gives false. The using block disposes the form after
            // ShowDialog returns.
            using (var dialog = new LicenseDialog())
            {
                return dialog.ShowDialog() == DialogResult.OK && dialog.LicenseActivated;
            }
        }

        /// <summary>
        /// Shows the same dialog only for viewing or managing the license, and ignores its result.
        /// </summary>
        public static void ShowLicenseInfo()
        {
            using (var dialog = new LicenseDialog())
            {
                dialog.ShowDialog();
            }
        }
    }
}
