/*
 * Collects one file, a document kind and an optional note, then hands them to the repository's
 * SendDocumentAsync. PickFile stores the chosen path and enables sending; SendAsync wraps the
 * upload in SetBusy so neither button can be pressed mid-send. A non-null string from the
 * repository is treated as an error message and shown inline, with the inputs kept for a retry. A
 * null result means success, after which the file and note are cleared.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using TallyBarcodeBridge.SaathiClient.Repositories;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// <summary>
/// Lets the staff member upload an extra (off-schedule) document to their CA<br/>
/// from the PC client.
/// </summary>
public sealed class SendToCaForm : Form
{
    private readonly SaathiRepository _repo;
    /// <summary>
    /// Null until a file is picked and again after a successful send; SendAsync and SetBusy both
    /// gate the send button on it.
    /// </summary>
    private string? _filePath;

    private readonly Label _fileLabel = new();
    private readonly ComboBox _kindCombo = new();
    private readonly TextBox _noteBox = new();
    private readonly Button _pickBtn = new();
    private readonly Button _sendBtn = new();
    private readonly Label _errorLabel = new();

    public SendToCaForm(SaathiRepository repo)
    {
        _repo = repo;
        BuildUi();
    }

    private void BuildUi()
    {
        Text = "Send to my CA";
        BackColor = Theme.Bg;
        MinimumSize = new Size(560, 520);

        var title = new Label
        {
            Text = "Send to my CA",
            AutoSize = true,
            Font = Theme.H1Font,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 20),
        };
        var sub = new Label
        {
            Text = "Pick a photo, PDF, or CSV — your CA receives it in their queue.",
            AutoSize = true,
            Font = Theme.BodyFont,
            ForeColor = Theme.MutedFg,
            Location = new Point(24, 52),
        };

        _pickBtn.Text = "📎  Choose a file…";
        _pickBtn.SetBounds(24, 88, 200, 40);
        _pickBtn.FlatStyle = FlatStyle.Flat;
        _pickBtn.BackColor = Theme.AccentSoft;
        _pickBtn.ForeColor = Theme.Accent;
        _pickBtn.Font = Theme.BodyFont;
        _pickBtn.FlatAppearance.BorderColor = Theme.Accent;
        _pickBtn.Click += (_, _) => PickFile();

        _fileLabel.SetBounds(236, 96, 300, 28);
        _fileLabel.Text = "No file picked yet";
        _fileLabel.Font = Theme.BodyFont;
        _fileLabel.ForeColor = Theme.MutedFg;
        _fileLabel.AutoEllipsis = true;

        var kindLabel = new Label
        {
            Text = "What is it?",
            AutoSize = true,
            Font = Theme.NavGroupFont,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 146),
        };
        _kindCombo.SetBounds(24, 168, 240, 28);
        _kindCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _kindCombo.Font = Theme.BodyFont;
        // Item order must stay aligned with the index mapping in SelectedKind.
        _kindCombo.Items.AddRange(new object[] { "Invoice", "Bank statement", "Receipt", "Other" });
        // Preselecting the first item makes Invoice the default kind.
        _kindCombo.SelectedIndex = 0;

        var noteLabel = new Label
        {
            Text = "Note for your CA (optional)",
            AutoSize = true,
            Font = Theme.NavGroupFont,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 212),
        };
        _noteBox.SetBounds(24, 234, 500, 90);
        _noteBox.Multiline = true;
        _noteBox.Font = Theme.BodyFont;
        // Caps the note at 240 characters in the text box itself; SendAsync passes the text as
        // typed, possibly empty.
        _noteBox.MaxLength = 240;
        _noteBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _errorLabel.SetBounds(24, 336, 500, 40);
        _errorLabel.Font = Theme.BrandSubFont;
        _errorLabel.ForeColor = Color.FromArgb(176, 32, 32);
        _errorLabel.Visible = false;
        _errorLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _sendBtn.Text = "Send to my CA";
        _sendBtn.SetBounds(24, 384, 240, 44);
        _sendBtn.FlatStyle = FlatStyle.Flat;
        _sendBtn.FlatAppearance.BorderSize = 0;
        _sendBtn.BackColor = Theme.Accent;
        _sendBtn.ForeColor = Color.White;
        _sendBtn.Font = Theme.HeaderFont;
        // Disabled until PickFile records a path.
        _sendBtn.Enabled = false;
        _sendBtn.Click += async (_, _) => await SendAsync();

        Controls.AddRange(new Control[] { title, sub, _pickBtn, _fileLabel, kindLabel, _kindCombo, noteLabel, _noteBox, _errorLabel, _sendBtn });
    }

    /// <summary>
    /// Cancelling the dialog returns early and keeps any earlier choice; the "All files" filter
    /// entry means any extension can be picked.
    /// </summary>
    private void PickFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose a document to send",
            Filter = "Documents (*.jpg;*.jpeg;*.png;*.webp;*.pdf;*.csv)|*.jpg;*.jpeg;*.png;*.webp;*.pdf;*.csv|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _filePath = dlg.FileName;
        _fileLabel.Text = Path.GetFileName(_filePath);
        _fileLabel.ForeColor = Theme.TextFg;
        _sendBtn.Enabled = true;
        // Clears a stale error from a previous failed send once a new file is chosen.
        _errorLabel.Visible = false;
    }

    /// <summary>
    /// Converts the combo index to an IntakeKind by position: 0 Invoice, 1 BankStatement, 2
    /// Receipt, and anything else, including "Other" at 3, maps to Other.
    /// </summary>
    private IntakeKind SelectedKind() => _kindCombo.SelectedIndex switch
    {
        0 => IntakeKind.Invoice,
        1 => IntakeKind.BankStatement,
        2 => IntakeKind.Receipt,
        _ => IntakeKind.Other,
    };

    private async Task SendAsync()
    {
        // Guards against a click with no file picked.
        if (_filePath is null) return;

        _errorLabel.Visible = false;
        SetBusy(true);
        try
        {
            var err = await _repo.SendDocumentAsync(_filePath, SelectedKind(), _noteBox.Text);
            // The string from SendDocumentAsync is shown verbatim in the red label.
            if (err is not null)
            {
                _errorLabel.Text = err;
                _errorLabel.Visible = true;
                return;
            }
            MessageBox.Show(this, "Sent to your CA.", "TBB Saathi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Resets to the empty state; the kind selection is left as it was.
            _filePath = null;
            _fileLabel.Text = "No file picked yet";
            _fileLabel.ForeColor = Theme.MutedFg;
            _noteBox.Clear();
            _sendBtn.Enabled = false;
        }
        finally
        {
            // Runs on both paths; after success _filePath is null, so the button stays disabled,
            // while after an error it comes back on.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Button enablement is recomputed rather than restored, so leaving busy depends on _filePath
    /// at that moment; the kind combo and note box stay editable while sending.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _sendBtn.Text = busy ? "Sending…" : "Send to my CA";
        _sendBtn.Enabled = !busy && _filePath is not null;
        _pickBtn.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }
}
