/*
 * A fixed dialog that gets an access token and verifies it before it can close with OK. There are
 * two routes: a browser connect through DesktopAccountConnector followed by a server check, or a
 * token pasted into the box and tested against the server. Only a token that passed the check is
 * held in _verifiedToken and exposed as AccessToken, and any edit to the box clears it and
 * disables Save. One cancellation source tied to the form's lifetime cancels pending calls when
 * the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal sealed class OnboardingForm : Form
{
    private const string WebsiteUrl = "https://voice-app.example";
    private readonly string _websiteUrl;
    private readonly VoiceInputApiClient _api = new();
    private readonly DesktopAccountConnector _connector = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBox _tokenBox;
    private readonly Button _connectButton;
    private readonly Button _testButton;
    private readonly Button _continueButton;
    private readonly Label _statusLabel;
    /// <summary>
    /// An empty string means nothing is verified yet, and Save stays disabled until a verification
    /// succeeds.
    /// </summary>
    private string _verifiedToken = "";
    /// <summary>
    /// Set only while the connect flow writes its token into the box, so the TextChanged handler
    /// does not clear the token or reset the status.
    /// </summary>
    private bool _settingConnectedToken;
    public string AccessToken => _verifiedToken;

    public OnboardingForm(string websiteUrl)
    {
        // A null or blank argument falls back to the built-in constant, so server calls always get
        // a non-empty address.
        _websiteUrl = string.IsNullOrWhiteSpace(websiteUrl) ? WebsiteUrl : websiteUrl;
        Text = "Welcome to Peltevel";
        Icon = AppIcons.Brand();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 430);

        var title = new Label { Text = "Let's connect your account", Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? SystemFonts.DefaultFont.FontFamily, 18, FontStyle.Bold), AutoSize = true, Location = new Point(28, 27) };
        var body = new Label { Text = "Connect through your browser. Peltevel will create a private token and encrypt it for your Windows account automatically.", AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = SystemColors.GrayText, Location = new Point(30, 72) };
        _connectButton = new Button { Text = "Connect my Peltevel account", Size = new Size(458, 42), Location = new Point(30, 126) };
        _connectButton.Click += async (_, _) => await ConnectAccountAsync();
        _statusLabel = new Label { Text = "Your browser will open so you can sign in and approve this device.", AutoSize = true, MaximumSize = new Size(458, 0), ForeColor = SystemColors.GrayText, Location = new Point(30, 181) };
        var manualLabel = new Label { Text = "Or connect manually with a personal access token", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(30, 232) };
        _tokenBox = new TextBox { UseSystemPasswordChar = true, Location = new Point(30, 257), Size = new Size(458, 27), PlaceholderText = "vi_..." };
        _testButton = new Button { Text = "Test manual token", AutoSize = true, Enabled = false, Location = new Point(30, 298) };
        _testButton.Click += async (_, _) => await TestManualTokenAsync();
        // DialogResult OK closes the dialog. Because this is also the AcceptButton, Enter saves
        // only once the button has been enabled.
        _continueButton = new Button { Text = "Save and start", DialogResult = DialogResult.OK, Enabled = false, MinimumSize = new Size(112, 32), Location = new Point(376, 382) };
        var skip = new Button { Text = "Not now", DialogResult = DialogResult.Cancel, MinimumSize = new Size(88, 32), Location = new Point(278, 382) };
        // Any manual edit invalidates the earlier check. For example, typing " vi_x " enables
        // Test, since the trimmed text is non-empty, but Save stays off until a new test passes.
        _tokenBox.TextChanged += (_, _) => { if (_settingConnectedToken) return; _verifiedToken = ""; _testButton.Enabled = _tokenBox.Text.Trim().Length > 0; _continueButton.Enabled = false; SetStatus("Test the manual token before continuing.", SystemColors.GrayText); };
        AcceptButton = _continueButton;
        CancelButton = skip;
        Controls.AddRange([title, body, _connectButton, _statusLabel, manualLabel, _tokenBox, _testButton, _continueButton, skip]);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling here ends pending connect or verify calls. Their catch filters swallow only
        // this lifetime cancellation, so the form does not try to show status after closing.
        _lifetime.Cancel();
        base.OnFormClosed(e);
    }

    private async Task ConnectAccountAsync()
    {
        // Disabling the inputs keeps a second connect or test from starting while this one is
        // running.
        SetControlsEnabled(false);
        SetStatus("Waiting for approval in your browser...", SystemColors.GrayText);
        try
        {
            var token = await _connector.ConnectAsync(_websiteUrl, _lifetime.Token);
            var status = await _api.VerifyAccessAsync(_websiteUrl, token, _lifetime.Token);
            // Throwing reuses the error path below, which shows the message in red.
            if (!status.Valid) throw new InvalidOperationException("The new account connection could not be verified.");
            // The guard flag is raised around the assignment so the programmatic text change does
            // not wipe the state set on the next lines.
            _settingConnectedToken = true; _tokenBox.Text = token; _settingConnectedToken = false;
            _verifiedToken = token;
            _continueButton.Enabled = true;
            SetStatus("Connected successfully. Your token is ready to save.", Color.SeaGreen);
            _continueButton.Focus();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Network failures and other errors, including cancellations not caused by closing,
            // show as red status text.
            SetStatus(ex.Message, Color.Firebrick);
        }
        finally { if (!IsDisposed) SetControlsEnabled(true); }
    }

    private async Task TestManualTokenAsync()
    {
        SetControlsEnabled(false);
        SetStatus("Checking...", SystemColors.GrayText);
        try
        {
            // Trimming drops whitespace picked up when pasting, and the same trimmed value is the
            // one stored on success.
            var token = _tokenBox.Text.Trim();
            var status = await _api.VerifyAccessAsync(_websiteUrl, token, _lifetime.Token);
            if (!status.Valid) throw new InvalidOperationException("The server could not verify this token.");
            _verifiedToken = token;
            SetStatus("Connected successfully", Color.SeaGreen);
            _continueButton.Enabled = true;
            _continueButton.Focus();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // On failure, any token verified earlier is discarded so Save cannot use it.
            _verifiedToken = ""; SetStatus(ex.Message, Color.Firebrick);
            _continueButton.Enabled = false;
        }
        finally { if (!IsDisposed) SetControlsEnabled(true); }
    }

    private void SetControlsEnabled(bool enabled)
    {
        _connectButton.Enabled = enabled;
        _tokenBox.Enabled = enabled;
        // Test mirrors the TextChanged rule and is only enabled when the box holds non-blank text.
        _testButton.Enabled = enabled && _tokenBox.Text.Trim().Length > 0;
    }

    private void SetStatus(string message, Color color)
    {
        _statusLabel.Text = message;
        _statusLabel.ForeColor = color;
    }
}
