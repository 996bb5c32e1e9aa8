/*
 * Builds a dialog that shows the installed build, asks UpdateService for the latest manifest when
 * the window first appears, and lets the user download and launch the installer. RunCheckAsync
 * fills the "Latest available" labels and keeps the manifest in _manifest. RunInstallAsync relies
 * on that stored manifest and does nothing without it. The _busy flag, set through SetBusy, stops
 * a check and an install from overlapping, and makes closing the window ask first and then cancel
 * the shared _cts. After the installer starts, the form closes and calls the shutdown delegate
 * supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TallyBarcodeBridge.App.Update;

namespace TallyBarcodeBridge.App.Forms;

/// <summary>
/// The "Check for Updates" dialog. Shows what is installed, asks the update server what is current, and
/// installs the difference (<see cref="UpdateService"/>).
///
/// <para>Installing means: download the installer, launch it, then end the application so the installer can
/// replace the running executable.</para>
/// </summary>
internal sealed class UpdateForm : Form
{
    /// <summary>
    /// The brand colour fills the header band and the group headings. The other three colours tint
    /// status messages for success, warnings and failures.
    /// </summary>
    private static readonly Color Brand = Color.FromArgb(19, 110, 139);
    private static readonly Color GoodGreen = Color.FromArgb(20, 120, 60);
    private static readonly Color WarnAmber = Color.FromArgb(150, 90, 0);
    private static readonly Color ErrorRed = Color.FromArgb(170, 40, 40);

    private readonly UpdateProduct _product;
    private readonly string _serverUrl;
    /// <summary>
    /// Called only after the installer has been launched and this form has closed, in the case
    /// where LaunchInstallerAndExit returned normally.
    /// </summary>
    private readonly Action _shutdown;

    private readonly Label _latestVersion = new();
    private readonly Label _latestReleased = new();
    private readonly Label _latestSize = new();
    private readonly Label _notesHeader = new();
    private readonly Label _notes = new();
    private readonly Label _status = new();
    private readonly ProgressBar _progress = new();
    private readonly Button _installBtn = new();
    private readonly Button _checkBtn = new();
    private readonly Button _closeBtn = new();

    /// <summary>
    /// Holds the result of the last successful check. It is null before any check, during a check
    /// and after a failed one, so RunInstallAsync does nothing in those states.
    /// </summary>
    private UpdateManifest? _manifest;
    /// <summary>
    /// A new source is created for each check and each download. OnFormClosing cancels whichever
    /// one is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while a check or a download is running. It guards both actions and the confirmation
    /// prompt shown on close.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Labels whose wrap width Reflow recalculates. Each is stored with the horizontal space taken
    /// up before its text.
    /// </summary>
    private readonly List<(Label Label, int TextIndent)> _wrap = new();

    public UpdateForm(UpdateProduct product, string serverUrl, Action shutdown)
    {
        _product = product;
        _serverUrl = serverUrl;
        _shutdown = shutdown;

        Text = "Check for Updates - " + product.DisplayName;
        ClientSize = new Size(620, 470);
        MinimumSize = new Size(560, 420);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;

        BuildUi();

        // The first check waits until the window is visible, so its status messages appear on a
        // form the user can see.
        Shown += async (_, _) => await RunCheckAsync();
        FormClosing += OnFormClosing;
    }

    // Layout.
    private void BuildUi()
    {
        var buttonBar = BuildButtonBar();

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Padding = new Padding(20, 16, 20, 8),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };

        // ---- installed ----------------------------------------------------------
        body.Controls.Add(GroupHeader("Installed on this computer"));
        body.Controls.Add(Field("Version", AppBuildInfo.Version));
        // The caption changes to "Installed" when the build time is only approximate. The time is
        // shown in local time with invariant formatting, or as "unknown" when it is missing.
        body.Controls.Add(Field(AppBuildInfo.BuildTimeIsApproximate ? "Installed" : "Built",
            AppBuildInfo.BuildUtc?.ToLocalTime().ToString("dd MMM yyyy, HH:mm",
                System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"));

        var location = new Label { Text = string.IsNullOrEmpty(AppBuildInfo.ExecutablePath) ? "unknown" : AppBuildInfo.ExecutablePath };
        // 111 is the 105-pixel caption column plus its 6-pixel right margin, so the value's wrap
        // width leaves room for the caption.
        _wrap.Add((location, 111));
        body.Controls.Add(Field("Location", location));

        // ---- available ----------------------------------------------------------
        body.Controls.Add(GroupHeader("Latest available"));
        // Placeholder text until RunCheckAsync fills in the result.
        _latestVersion.Text = "Checking...";
        body.Controls.Add(Field("Version", _latestVersion));
        body.Controls.Add(Field("Released", _latestReleased));
        body.Controls.Add(Field("Download size", _latestSize));

        _notesHeader.Text = "What's new";
        _notesHeader.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _notesHeader.AutoSize = true;
        _notesHeader.Margin = new Padding(0, 10, 0, 2);
        // Hidden until a manifest that has notes arrives.
        _notesHeader.Visible = false;

        _notes.Font = new Font("Segoe UI", 9F);
        _notes.AutoSize = true;
        // Starting width only; Reflow replaces it to match the current window width.
        _notes.MaximumSize = new Size(540, 0);
        _notes.Margin = new Padding(0, 0, 0, 6);
        _notes.Visible = false;

        // Inside a FlowLayoutPanel, so .Visible collapses the section cleanly when there are no notes.
        var notesBlock = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty
        };
        notesBlock.Controls.Add(_notesHeader);
        notesBlock.Controls.Add(_notes);
        body.Controls.Add(notesBlock);

        // ---- status and progress ------------------------------------------------
        _status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _status.AutoSize = true;
        _status.MaximumSize = new Size(540, 0);
        _status.ForeColor = Color.DimGray;
        _status.Text = "Contacting the update server...";
        _status.Margin = new Padding(0, 14, 0, 6);
        body.Controls.Add(_status);

        _progress.Width = 540;
        _progress.Height = 18;
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Visible = false;
        _progress.Margin = new Padding(0, 0, 0, 4);
        body.Controls.Add(_progress);

        // A scrolling host keeps the auto-sized body reachable when the window is shorter than its
        // content.
        var contentHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        contentHost.Controls.Add(body);

        // Added first, so it docks last and fills whatever space the header band and button bar
        // leave after them.
        Controls.Add(contentHost);
        Controls.Add(BuildHeaderBand());
        Controls.Add(buttonBar);

        Resize += (_, _) => Reflow();
        // Run once now so the wrap widths match the starting client size before any resize.
        Reflow();
    }

    // Keep wrapped labels a sensible width when the window is widened or narrowed.
    private void Reflow()
    {
        // Example: at the starting 620-pixel width, wrapWidth is 560 and the Location label gets
        // 560 − 111 = 449. Below a width of 300 pixels, wrapWidth stays at 240.
        var wrapWidth = Math.Max(240, ClientSize.Width - 60);
        _notes.MaximumSize = new Size(wrapWidth, 0);
        _status.MaximumSize = new Size(wrapWidth, 0);
        _progress.Width = wrapWidth;

        foreach (var item in _wrap)
            item.Label.MaximumSize = new Size(Math.Max(120, wrapWidth - item.TextIndent), 0);
    }

    private Panel BuildHeaderBand()
    {
        var band = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Brand };
        band.Controls.Add(new Label
        {
            Text = _product.DisplayName,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 14)
        });
        return band;
    }

    private Panel BuildButtonBar()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };

        _closeBtn.Text = "Close";
        _closeBtn.Size = new Size(100, 32);
        _closeBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _closeBtn.Click += (_, _) => Close();

        _checkBtn.Text = "Check Again";
        _checkBtn.Size = new Size(110, 32);
        _checkBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _checkBtn.Click += async (_, _) => await RunCheckAsync();

        _installBtn.Text = "Download and Install";
        _installBtn.Size = new Size(170, 32);
        _installBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _installBtn.Enabled = false;
        _installBtn.Click += async (_, _) => await RunInstallAsync();

        void LayoutButtons()
        {
            // The buttons are placed right to left: 20 pixels from the right edge, 8 pixels apart,
            // and centred vertically. In a 56-pixel bar, y = (56 − 32) / 2 = 12.
            var y = (panel.ClientSize.Height - _closeBtn.Height) / 2;
            _closeBtn.Location = new Point(panel.ClientSize.Width - 20 - _closeBtn.Width, y);
            _checkBtn.Location = new Point(_closeBtn.Left - 8 - _checkBtn.Width, y);
            _installBtn.Location = new Point(_checkBtn.Left - 8 - _installBtn.Width, y);
        }

        panel.Resize += (_, _) => LayoutButtons();

        panel.Controls.AddRange(new Control[] { _closeBtn, _checkBtn, _installBtn });
        // Place the buttons once before the first resize.
        LayoutButtons();

        // Esc presses Close, which still goes through OnFormClosing.
        CancelButton = _closeBtn;
        return panel;
    }

    // ---------------------------------------------------------------------------------
    // UI helpers
    // ---------------------------------------------------------------------------------

    private static Label GroupHeader(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        ForeColor = Brand,
        AutoSize = true,
        Margin = new Padding(0, 12, 0, 6)
    };

    private static Control Field(string caption, string value) => Field(caption, new Label { Text = value });

    /// <summary>
    /// Builds one row with a fixed 105-pixel grey caption and a bold, auto-sized value. The label
    /// passed in is restyled here, so labels created elsewhere take on this font and margin.
    /// </summary>
    private static Control Field(string caption, Label valueLabel)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(4, 0, 0, 3)
        };

        row.Controls.Add(new Label
        {
            Text = caption,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.DimGray,
            AutoSize = false,
            Size = new Size(105, 20),
            Margin = new Padding(0, 1, 6, 0)
        });

        valueLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        valueLabel.AutoSize = true;
        valueLabel.Margin = new Padding(0, 1, 0, 0);
        row.Controls.Add(valueLabel);

        return row;
    }

    // ---------------------------------------------------------------------------------
    // Behaviour
    // ---------------------------------------------------------------------------------

    private async Task RunCheckAsync()
    {
        // Both the Shown event and Check Again call this method; the guard stops a second check
        // from starting while one is running.
        if (_busy) return;
        SetBusy(true);
        // The manifest is cleared and Install disabled first, so a failed check leaves nothing to
        // install.
        _manifest = null;
        _installBtn.Enabled = false;
        _notes.Visible = _notesHeader.Visible = false;
        _latestVersion.Text = "Checking...";
        _latestReleased.Text = _latestSize.Text = "";
        SetStatus("Contacting the update server...", Color.DimGray);

        _cts = new CancellationTokenSource();
        var result = await UpdateService.CheckAsync(_serverUrl, _product, _cts.Token);

        // The dialog may have been closed and disposed during the await; in that case, stop
        // without touching its controls.
        if (IsDisposed) return;

        if (!result.Ok)
        {
            _latestVersion.Text = "unavailable";
            SetStatus("Could not check for updates. " + result.ErrorMessage, ErrorRed);
            SetBusy(false);
            return;
        }

        _manifest = result.Manifest;

        _latestVersion.Text = _manifest.Version;
        _latestReleased.Text = _manifest.ReleasedAt?.ToLocalTime().ToString("dd MMM yyyy, HH:mm",
            System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
        _latestSize.Text = FormatSize(_manifest.SizeBytes);

        // The notes section stays hidden when the manifest lists no notes.
        if (_manifest.Notes.Count > 0)
        {
            _notes.Text = string.Join(Environment.NewLine, _manifest.Notes.Select(n => "▪  " + n));
            _notes.Visible = _notesHeader.Visible = true;
        }

        // Install stays enabled even when the app is current, renamed "Reinstall". Enter presses
        // Install only when an update exists; otherwise Enter presses Close.
        if (result.UpdateAvailable)
        {
            _installBtn.Text = "Download and Install";
            _installBtn.Enabled = true;
            AcceptButton = _installBtn;
            // Required updates are shown in amber and optional ones in green.
            SetStatus(_manifest.Mandatory
                    ? $"Version {_manifest.Version} is a required update. Please install it now."
                    : $"Version {_manifest.Version} is available. You are running {AppBuildInfo.Version}.",
                _manifest.Mandatory ? WarnAmber : GoodGreen);
        }
        else
        {
            _installBtn.Text = "Reinstall";
            _installBtn.Enabled = true;
            AcceptButton = _closeBtn;
            SetStatus("You are up to date - " + AppBuildInfo.Version + " is the latest version.", GoodGreen);
        }

        SetBusy(false);
    }

    private async Task RunInstallAsync()
    {
        // Needs a successful check first.
        if (_busy || _manifest == null) return;

        var confirm = MessageBox.Show(this,
            $"{_product.DisplayName} {_manifest.Version} will be downloaded " +
            $"({FormatSize(_manifest.SizeBytes)}) and installed.\r\n\r\n" +
            "When the download finishes:\r\n" +
            "  ▪  this application closes,\r\n" +
            "  ▪  Windows asks for permission to install the update,\r\n" +
            "  ▪  the application starts again on its own.\r\n\r\n" +
            "Your settings and data are kept. Please finish anything in progress first.\r\n\r\n" +
            "Continue?",
            "Install update", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        if (confirm != DialogResult.OK) return;

        SetBusy(true);
        _progress.Visible = true;
        _progress.Value = 0;
        SetStatus("Downloading...", Color.DimGray);

        _cts = new CancellationTokenSource();
        // The Progress object is created on the UI thread, so its callbacks run there and can
        // update controls directly.
        var progress = new Progress<(long downloaded, long total)>(p =>
        {
            // Reports without a known total are ignored. Example: 3,145,728 of 10,485,760 bytes
            // gives 314,572,800 / 10,485,760 = 30, shown as "3.0 MB of 10.0 MB (30%)".
            if (p.total <= 0) return;
            var pct = (int)Math.Clamp(p.downloaded * 100 / p.total, 0, 100);
            if (_progress.Value != pct) _progress.Value = pct;
            _status.Text = $"Downloading... {FormatSize(p.downloaded)} of {FormatSize(p.total)} ({pct}%)";
        });

        string installerPath;
        try
        {
            installerPath = await UpdateService.DownloadAsync(_manifest, _product, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation arrives through _cts when the user confirms closing during a download.
            _progress.Visible = false;
            SetStatus("Download cancelled.", WarnAmber);
            SetBusy(false);
            return;
        }
        catch (Exception ex)
        {
            _progress.Visible = false;
            SetStatus("Download failed. " + ex.Message, ErrorRed);
            SetBusy(false);
            return;
        }

        SetStatus("Starting the installer...", Color.DimGray);
        try
        {
            // If launching throws, the form resets below so the user can try again.
            UpdateService.LaunchInstallerAndExit(installerPath, _product);
        }
        catch (Exception ex)
        {
            _progress.Visible = false;
            SetStatus("Could not start the installer. " + ex.Message, ErrorRed);
            SetBusy(false);
            return;
        }

        // Reached when LaunchInstallerAndExit returns without ending the application.
        _busy = false;
        Close();
        _shutdown();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // The prompt appears only while busy. Its wording mentions a download, but it also appears
        // during a check.
        if (!_busy) return;

        var answer = MessageBox.Show(this,
            "An update is being downloaded. Stop and close?",
            "Check for Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Cancels the running check or download; the form then closes.
        _cts?.Cancel();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _checkBtn.Enabled = !busy;
        // Leaving the busy state does not re-enable Install; the caller decides that from the
        // check result.
        if (busy) _installBtn.Enabled = false;
        UseWaitCursor = busy;
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    private static string FormatSize(long bytes)
    {
        // Zero or negative sizes show as "unknown". Limits are binary: 1,572,864 bytes gives "1.5
        // MB" and 512,000 bytes gives "500 KB".
        if (bytes <= 0) return "unknown";
        const double mb = 1024 * 1024;
        if (bytes >= 1024 * mb) return (bytes / mb / 1024).ToString("0.0") + " GB";
        if (bytes >= mb) return (bytes / mb).ToString("0.0") + " MB";
        return (bytes / 1024.0).ToString("0") + " KB";
    }
}
