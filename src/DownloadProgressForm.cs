/*
 * Shows a modal progress dialog while a caller-supplied download delegate runs. TryRun returns
 * true at once when isComplete already holds. Otherwise it builds the form and starts RunAsync
 * from the Shown event, which passes UpdateProgress as the percent callback along with the form's
 * cancellation token. The Cancel button, Escape or closing the window cancels that token. A thrown
 * exception shows a message box and ends the run as false. The method reports true only when the
 * dialog ends with OK and isComplete holds afterwards.
 */
using System.Net.Http;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace VoiceInput.Windows;

/// <summary>
/// A small blocking download window. It reports the transfer's progress and
/// lets the user cancel; a failure is shown in a message box.
/// </summary>
internal sealed class DownloadProgressForm : WinForms.Form
{
    private readonly WinForms.ProgressBar _progressBar;
    private readonly WinForms.Label _statusLabel;
    private readonly WinForms.Button _cancelButton;
    /// <summary>
    /// Owned and disposed by the form. It is cancelled by the button and by any close that is not a
    /// finished download.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Receives the progress callback and the cancellation token. Its task's outcome decides the
    /// dialog result.
    /// </summary>
    private readonly Func<Action<int>, CancellationToken, Task> _download;

    private DownloadProgressForm(string title, string description, Func<Action<int>, CancellationToken, Task> download)
    {
        _download = download;
        Text = title;
        Icon = AppIcons.Brand();
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        ClientSize = new Drawing.Size(520, 200);

        var titleLabel = new WinForms.Label
        {
            Text = title,
            Font = new Drawing.Font(Drawing.SystemFonts.MessageBoxFont?.FontFamily ?? Drawing.SystemFonts.DefaultFont.FontFamily, 16, Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new Drawing.Point(24, 23)
        };
        var descriptionLabel = new WinForms.Label
        {
            Text = description,
            AutoSize = true,
            MaximumSize = new Drawing.Size(470, 0),
            ForeColor = Drawing.SystemColors.GrayText,
            Location = new Drawing.Point(26, 60)
        };
        _progressBar = new WinForms.ProgressBar
        {
            Location = new Drawing.Point(27, 105),
            Size = new Drawing.Size(466, 24),
            Minimum = 0,
            Maximum = 100,
            Style = WinForms.ProgressBarStyle.Continuous
        };
        _statusLabel = new WinForms.Label
        {
            Text = "Starting download...",
            AutoSize = true,
            ForeColor = Drawing.SystemColors.GrayText,
            Location = new Drawing.Point(27, 138)
        };
        _cancelButton = new WinForms.Button
        {
            Text = "Cancel",
            DialogResult = WinForms.DialogResult.Cancel,
            MinimumSize = new Drawing.Size(100, 34),
            Location = new Drawing.Point(393, 150)
        };
        // Besides closing the dialog through its DialogResult, the click cancels the token so the
        // running download stops too.
        _cancelButton.Click += (_, _) =>
        {
            _cancellation.Cancel();
            DialogResult = WinForms.DialogResult.Cancel;
        };
        // Maps Escape to this same button.
        CancelButton = _cancelButton;
        Controls.AddRange([titleLabel, descriptionLabel, _progressBar, _statusLabel, _cancelButton]);
    }

    public static bool TryRun(string title, string description, Func<bool> isComplete, Func<Action<int>, CancellationToken, Task> download, WinForms.IWin32Window? owner = null)
    {
        // When the download is already complete, no dialog is shown at all.
        if (isComplete()) return true;
        using var form = new DownloadProgressForm(title, description, download);
        // Start the transfer only once the dialog is shown, so progress
        // updates reach a live window.
        form.Shown += async (_, _) =>
        {
            form.Activate();
            form.TopMost = false;
            var result = await form.RunAsync();
            // The button may already have closed the dialog by this point, so Close is called only
            // while the form still exists.
            form.DialogResult = result ? WinForms.DialogResult.OK : WinForms.DialogResult.Cancel;
            if (!form.IsDisposed) form.Close();
        };
        // isComplete is checked again after OK, so a delegate that returned without producing the
        // expected result still yields false.
        return (owner is null ? form.ShowDialog() : form.ShowDialog(owner)) == WinForms.DialogResult.OK && isComplete();
    }

    private async Task<bool> RunAsync()
    {
        try
        {
            await _download(UpdateProgress, _cancellation.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends quietly as false, with no message box.
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception is shown to the user and then reported as false.
            WinForms.MessageBox.Show("Download failed: " + ex.Message, "Download failed", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
            return false;
        }
    }

    private void UpdateProgress(int percent)
    {
        // Progress may arrive on a background thread. BeginInvoke reposts the call to the UI
        // thread without blocking the download.
        if (InvokeRequired) { BeginInvoke(new Action(() => UpdateProgress(percent))); return; }
        // The clamp keeps the bar within its 0–100 range, while the label uses the raw value: 150
        // reads "Download complete!" and -5 reads "Downloading... -5%".
        _progressBar.Value = Math.Clamp(percent, 0, 100);
        _statusLabel.Text = percent >= 100 ? "Download complete!" : $"Downloading... {percent}%";
    }

    protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
    {
        // A modal dialog closed by the title bar already reads Cancel here, so every close but a
        // finished download cancels the transfer; a second Cancel after the button is harmless.
        if (DialogResult != WinForms.DialogResult.OK)
            _cancellation.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is released only on explicit disposal, not from the finalizer path.
        if (disposing) _cancellation.Dispose();
        base.Dispose(disposing);
    }
}
