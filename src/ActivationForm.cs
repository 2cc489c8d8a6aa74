/*
 * Collects an activation code, sends it through DeviceApiClient and, on success, stores the
 * returned identity in the caller's DeviceConfig and the credential via
 * DeviceConfig.StoreCredential before closing with DialogResult.OK. The Activate button and the
 * Enter key in the code box run the same handler. ShowError is the only path that re-enables the
 * inputs, so every failure goes through it.
 */
namespace Velnevo.Windows
{
    /// <summary>
    /// Activation form displayed when device is not yet activated.
    /// Prompts for activation code and validates with server.
    /// </summary>
    public class ActivationForm : Form
    {
        private readonly DeviceConfig _deviceConfig;
        private readonly string _baseUrl;
        
        private Label _titleLabel = null!;
        private Label _instructionLabel = null!;
        private TextBox _codeTextBox = null!;
        private Button _activateButton = null!;
        private Button _cancelButton = null!;
        private Label _statusLabel = null!;
        private ProgressBar _progressBar = null!;

        public ActivationForm(DeviceConfig deviceConfig, string baseUrl)
        {
            _deviceConfig = deviceConfig;
            _baseUrl = baseUrl;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "Velnevo - Device Activation";
            Size = new Size(500, 350);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            // Title
            _titleLabel = new Label
            {
                Text = "Welcome to Velnevo",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Location = new Point(30, 30),
                Size = new Size(440, 40),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(_titleLabel);

            // Instructions
            _instructionLabel = new Label
            {
                Text = "Connect this computer to your restaurant.",
                Font = new Font("Segoe UI", 10),
                Location = new Point(30, 80),
                Size = new Size(440, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray
            };
            Controls.Add(_instructionLabel);

            // Code label
            var codeLabel = new Label
            {
                Text = "Activation Code",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(30, 130),
                Size = new Size(440, 25)
            };
            Controls.Add(codeLabel);

            // Code text box
            _codeTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 12),
                Location = new Point(30, 160),
                Size = new Size(440, 35),
                PlaceholderText = "ABC-123-XYZ"
            };
            _codeTextBox.KeyPress += CodeTextBox_KeyPress;
            Controls.Add(_codeTextBox);

            // Progress bar
            _progressBar = new ProgressBar
            {
                Location = new Point(30, 210),
                Size = new Size(440, 10),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };
            Controls.Add(_progressBar);

            // Status label
            _statusLabel = new Label
            {
                Location = new Point(30, 210),
                Size = new Size(440, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Red,
                Visible = false
            };
            Controls.Add(_statusLabel);

            // Activate button
            _activateButton = new Button
            {
                Text = "Activate Device",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(270, 250),
                Size = new Size(200, 40),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _activateButton.FlatAppearance.BorderSize = 0;
            _activateButton.Click += ActivateButton_Click;
            Controls.Add(_activateButton);

            // Cancel button
            _cancelButton = new Button
            {
                Text = "Cancel",
                Font = new Font("Segoe UI", 10),
                Location = new Point(30, 250),
                Size = new Size(200, 40),
                BackColor = Color.FromArgb(229, 231, 235),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _cancelButton.FlatAppearance.BorderSize = 0;
            _cancelButton.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(_cancelButton);
        }

        private void CodeTextBox_KeyPress(object? sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                // Setting Handled stops the Enter key from reaching the text box. While a request
                // runs the box is disabled, so Enter cannot start a second one.
                e.Handled = true;
                ActivateButton_Click(sender, EventArgs.Empty);
            }
        }

        private async void ActivateButton_Click(object? sender, EventArgs e)
        {
            var code = _codeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                ShowError("Please enter an activation code.");
                return;
            }

            // Disable UI
            _codeTextBox.Enabled = false;
            _activateButton.Enabled = false;
            _cancelButton.Enabled = false;
            // The status label and progress bar sit at the same spot, so only one is shown at a
            // time; ShowError swaps them back.
            _statusLabel.Visible = false;
            _progressBar.Visible = true;

            try
            {
                var client = new DeviceApiClient(_baseUrl);
                var response = await client.ActivateAsync(code);

                // A 2xx reply can still report failure through success=false or a missing device.
                if (!response.success || response.device == null)
                {
                    ShowError(response.message ?? "Activation failed.");
                    return;
                }

                // Save device config.
                _deviceConfig.DeviceId = response.device.id;
                _deviceConfig.RestaurantId = response.device.restaurant_id;
                _deviceConfig.RestaurantSlug = response.device.restaurant_slug;
                _deviceConfig.RestaurantName = response.device.restaurant_name;
                _deviceConfig.ActivatedAt = DateTime.Now;
                // If saving or storing the credential throws, the catch below reports it and the
                // form stays open.
                _deviceConfig.Save();

                // Store credential securely (DPAPI).
                DeviceConfig.StoreCredential(response.device.credential);

                // Success!
                MessageBox.Show(
                    $"Device activated successfully!\n\n" +
                    $"Restaurant: {response.device.restaurant_name}\n" +
                    $"Device: {response.device.name}",
                    "Velnevo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );

                // The inputs stay disabled on this path because the form is closing.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and the exceptions DeviceApiClient throws for non-2xx
                // replies all end up here.
                ShowError($"Activation failed: {ex.Message}");
            }
        }

        private void ShowError(string message)
        {
            _progressBar.Visible = false;
            _statusLabel.Text = message;
            _statusLabel.Visible = true;
            _codeTextBox.Enabled = true;
            _activateButton.Enabled = true;
            _cancelButton.Enabled = true;
            _codeTextBox.Focus();
        }
    }
}
