/*
 * Runs the first-time pairing dialog, where the user enters their name and a pair code or pairing
 * link. PairAsync parses the code locally with PairToken.TryParse and settles on a name. A
 * PairingClient built over the supplied PairedPcStore then redeems the token. On success the form
 * stores the PairedPc in Result, sets DialogResult to OK and closes; on failure it shows the
 * message and stays open for another try.
 */
using System.Drawing;
using System.Windows.Forms;
using TallyBarcodeBridge.App.Forms;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Pairing;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// Paste-a-code first-run pair dialog: the pair code (or pairing link) from the CA, plus the
/// staff's own name. On success the dialog closes with `Result` set.
public sealed class PairingForm : Form
{
    private readonly PairedPcStore _store;
    /// <summary>
    /// Result stays null until a redeem succeeds, so callers should read it only after ShowDialog
    /// has returned OK.
    /// </summary>
    public PairedPc? Result { get; private set; }

    private readonly TextBox _codeBox = new();
    private readonly TextBox _nameBox = new();
    private readonly Button _pairBtn = new();
    private readonly Label _errorLabel = new();
    private readonly BufferedPanel _band = new();

    public PairingForm(PairedPcStore store)
    {
        _store = store;
        BuildUi();
    }

    private void BuildUi()
    {
        Text = "Pair this PC with your CA";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 360);
        BackColor = Theme.Bg;
        // If the icon can't be extracted, the failure is ignored and the dialog still opens.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        _band.Dock = DockStyle.Top;
        _band.Height = 84;
        // The gradient brush is created and disposed on every paint, and the emblem is drawn over
        // it at a fixed 40x40 spot.
        _band.Paint += (_, e) =>
        {
            using var brush = ShellArt.DiagonalBrush(_band.ClientRectangle, Theme.BrandDeep, Theme.BrandMid, Theme.BrandBlue);
            e.Graphics.FillRectangle(brush, _band.ClientRectangle);
            ShellArt.PaintEmblem(e.Graphics, new Rectangle(18, 22, 40, 40), Theme.Palette);
        };
        var bandTitle = new Label
        {
            Text = "TBB Saathi (Staff)",
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Theme.HeaderFg,
            Font = Theme.HeaderFont,
            Location = new Point(72, 22),
        };
        var bandSub = new Label
        {
            Text = "Connect to your CA to send documents",
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(200, 220, 245),
            Font = Theme.BrandSubFont,
            Location = new Point(72, 48),
        };
        _band.Controls.Add(bandTitle);
        _band.Controls.Add(bandSub);

        var nameLabel = new Label
        {
            Text = "Your full name",
            AutoSize = true,
            Font = Theme.NavGroupFont,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 104),
        };
        _nameBox.SetBounds(24, 126, 412, 28);
        _nameBox.Font = Theme.BodyFont;

        var nameHint = new Label
        {
            Text = "This is how your CA sees who sent each document.",
            AutoSize = true,
            Font = Theme.BrandSubFont,
            ForeColor = Theme.MutedFg,
            Location = new Point(24, 158),
        };

        var codeLabel = new Label
        {
            Text = "Pair code from your CA",
            AutoSize = true,
            Font = Theme.NavGroupFont,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 188),
        };
        _codeBox.SetBounds(24, 210, 412, 28);
        _codeBox.Font = Theme.BodyFont;
        _codeBox.PlaceholderText = "e.g. ABCD-EFGH-IJKL  (or paste a pairing link)";

        // The 44-pixel height leaves room for an error message that wraps onto two lines.
        _errorLabel.SetBounds(24, 248, 412, 44);
        _errorLabel.Font = Theme.BrandSubFont;
        _errorLabel.ForeColor = Color.FromArgb(176, 32, 32);
        _errorLabel.Visible = false;

        _pairBtn.Text = "Pair this PC";
        _pairBtn.SetBounds(24, 300, 412, 40);
        _pairBtn.FlatStyle = FlatStyle.Flat;
        _pairBtn.FlatAppearance.BorderSize = 0;
        _pairBtn.BackColor = Theme.Accent;
        _pairBtn.ForeColor = Color.White;
        _pairBtn.Font = Theme.HeaderFont;
        _pairBtn.Click += async (_, _) => await PairAsync();

        Controls.Add(_pairBtn);
        Controls.Add(_errorLabel);
        Controls.Add(_codeBox);
        Controls.Add(codeLabel);
        Controls.Add(nameHint);
        Controls.Add(_nameBox);
        Controls.Add(nameLabel);
        Controls.Add(_band);

        // Pressing Enter in either text box triggers the Pair button.
        AcceptButton = _pairBtn;
    }

    private async Task PairAsync()
    {
        // Any error from the previous attempt is hidden at the start of each new one.
        _errorLabel.Visible = false;
        // TryParse returns null when the text isn't a code or link it recognises; in that case
        // nothing is sent.
        var parsed = PairToken.TryParse(_codeBox.Text);
        if (parsed is null)
        {
            ShowError("Enter the pair code your CA gave you (or paste the pairing link).");
            return;
        }

        // A full name carried in the parsed token takes priority over the typed name, so the name
        // box may be left empty when the token provides one.
        var staffName = !string.IsNullOrWhiteSpace(parsed.UserFullName)
            ? parsed.UserFullName!
            : _nameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(staffName))
        {
            ShowError("Enter your full name so your CA knows who's sending documents.");
            _nameBox.Focus();
            return;
        }

        SetBusy(true);
        try
        {
            var pairing = new PairingClient(_store);
            // The staff name is sent along with a device label that joins the name and the machine
            // name. For example, name X on machine Y gives "X — Y".
            var result = await pairing.RedeemAsync(parsed, staffName, staffName + " — " + Environment.MachineName);
            if (result.IsErr)
            {
                ShowError(result.Error);
                return;
            }
            Result = result.Value;
            // DialogResult is set before Close so that ShowDialog returns OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The inputs and the button are locked for the duration of the redeem call. PairAsync's
    /// finally unlocks them on every path, including after Close.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _pairBtn.Enabled = !busy;
        _pairBtn.Text = busy ? "Pairing…" : "Pair this PC";
        _codeBox.Enabled = !busy;
        _nameBox.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
    }
}
