/*
 * Lists the documents this PC has submitted, showing kind, period, status, CA note and voucher
 * number, above a summary line of counts. Reload reads the list from SaathiRepository when the
 * form loads, and again after the Refresh button has awaited TriggerRefreshAsync. Each row keeps
 * its SaathiSubmission in Tag, and the Open button reads it back from there. Opening fetches the
 * document through the repository, writes its bytes to a file directly in the user's temp folder,
 * and launches that file with the shell's default handler.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Repositories;
using TallyBarcodeBridge.SaathiClient.Relay;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// Tracks what this PC has sent, its review status, and any note from the CA. "Open" writes
/// the document to a temp file and hands it to the shell.
public sealed class MySubmissionsForm : Form
{
    private readonly SaathiRepository _repo;
    private readonly Label _summary = new();
    private readonly ListView _list = new();
    private readonly Button _refreshBtn = new();
    private readonly Button _openBtn = new();
    private readonly Label _empty = new();

    public MySubmissionsForm(SaathiRepository repo)
    {
        _repo = repo;
        BuildUi();
        // Data is fetched on Load, not in the constructor, so the first read happens when the form
        // is shown.
        Load += (_, _) => Reload();
    }

    private void BuildUi()
    {
        Text = "My submissions to CA";
        BackColor = Theme.Bg;
        MinimumSize = new Size(640, 520);

        var header = new Label
        {
            Text = "My submissions to CA",
            AutoSize = true,
            Font = Theme.H1Font,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 18),
        };
        _summary.SetBounds(24, 54, 580, 24);
        _summary.Font = Theme.BodyFont;
        _summary.ForeColor = Theme.MutedFg;
        _summary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _refreshBtn.Text = "↻ Refresh";
        _refreshBtn.SetBounds(24, 86, 110, 32);
        _refreshBtn.FlatStyle = FlatStyle.Flat;
        _refreshBtn.BackColor = Theme.AccentSoft;
        _refreshBtn.ForeColor = Theme.Accent;
        _refreshBtn.FlatAppearance.BorderColor = Theme.Accent;
        // The repository refresh is awaited before Reload, so the re-read runs only after that
        // refresh has finished.
        _refreshBtn.Click += async (_, _) => { await _repo.TriggerRefreshAsync(); Reload(); };

        _openBtn.Text = "Open document";
        _openBtn.SetBounds(142, 86, 150, 32);
        _openBtn.FlatStyle = FlatStyle.Flat;
        _openBtn.BackColor = Color.White;
        _openBtn.ForeColor = Theme.TextFg;
        _openBtn.FlatAppearance.BorderColor = Theme.CardBorder;
        // The button starts disabled because no row is selected until the user picks one.
        _openBtn.Enabled = false;
        _openBtn.Click += async (_, _) => await OpenSelectedAsync();

        _list.SetBounds(24, 130, 590, 350);
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.GridLines = false;
        _list.MultiSelect = false;
        _list.Font = Theme.BodyFont;
        _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _list.Columns.Add("Kind", 120);
        _list.Columns.Add("Period", 90);
        _list.Columns.Add("Status", 150);
        _list.Columns.Add("Note", 200);
        _list.Columns.Add("Voucher #", 110);
        // The Open button's state is recomputed on every selection change, including when the
        // selection is cleared.
        _list.SelectedIndexChanged += (_, _) => _openBtn.Enabled = CanOpenSelected;

        // This label shares the list's bounds exactly, and Reload makes only one of the two
        // visible.
        _empty.SetBounds(24, 130, 590, 60);
        _empty.Text = "Nothing sent yet. Use Send to my CA to share an invoice, bank statement, or receipt.";
        _empty.Font = Theme.BodyFont;
        _empty.ForeColor = Theme.MutedFg;
        _empty.Visible = false;
        _empty.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        Controls.AddRange(new Control[] { header, _summary, _refreshBtn, _openBtn, _list, _empty });
    }

    private void Reload()
    {
        var subs = _repo.MySubmissions();
        // BeginUpdate and EndUpdate suspend redrawing while every row is rebuilt from scratch.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var s in subs)
        {
            // Tag holds the submission object so CanOpenSelected and OpenSelectedAsync can recover
            // it from the selected row.
            var item = new ListViewItem(KindLabel(s.Kind)) { Tag = s };
            item.SubItems.Add(FriendlyPeriod(s.Period));
            item.SubItems.Add(StatusLabel(s.Status));
            item.SubItems.Add(s.Note ?? "");
            item.SubItems.Add(s.ReviewedVoucherNo ?? "");
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // Both "pending" and "queued" count as awaiting review. Other statuses, apart from
        // "posted", count only toward the total. For example, pending, queued, reviewed and posted
        // give Sent 4, Awaiting 2, Posted 1.
        var pending = subs.Count(s => s.Status is "pending" or "queued");
        var posted = subs.Count(s => s.Status == "posted");
        _summary.Text = $"Sent: {subs.Count}    Awaiting review: {pending}    Posted in Tally: {posted}";
        _empty.Visible = subs.Count == 0;
        _list.Visible = subs.Count > 0;
    }

    /// <summary>
    /// False when nothing is selected, when the Tag is not a SaathiSubmission, or when the status
    /// is "pending". Every other status, including unknown ones, allows opening.
    /// </summary>
    private bool CanOpenSelected => _list.SelectedItems.Count > 0 &&
        _list.SelectedItems[0].Tag is SaathiSubmission s && s.Status != "pending";

    private async Task OpenSelectedAsync()
    {
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not SaathiSubmission s) return;
        // The button is disabled during the fetch so a second click can't start a parallel open.
        // The finally block later re-enables it based on whatever is selected at that moment.
        _openBtn.Enabled = false;
        _openBtn.Text = "Opening…";
        try
        {
            var r = await _repo.OpenSubmissionAsync(s);
            if (r.IsErr)
            {
                MessageBox.Show(this, r.Error, "TBB Saathi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var file = r.Value;
            // GetFileName drops any directory part of the returned name, so "a\b.pdf" becomes
            // "b.pdf". A null name becomes empty and is rejected below.
            var name = Path.GetFileName(file.Filename ?? "");
            // GetTempPath ends with a separator but GetDirectoryName returns none, so the
            // separator is trimmed for the comparison below to match.
            var tempDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
            var path = Path.GetFullPath(Path.Combine(tempDir, name));
            // This rejects blank names and names that still resolve outside the temp folder. For
            // example, ".." survives GetFileName, but GetFullPath turns it into the temp folder's
            // parent, whose directory is not tempDir.
            if (string.IsNullOrWhiteSpace(name) ||
                !string.Equals(Path.GetDirectoryName(path), tempDir, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Couldn't open the document: the file name isn't valid.", "TBB Saathi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An existing file of the same name in the temp folder is overwritten.
            await File.WriteAllBytesAsync(path, file.Bytes);
            // UseShellExecute makes Windows open the file with the application associated with its
            // extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure in fetching, writing or launching ends here as a warning dialog. The
            // early returns above also pass through finally.
            MessageBox.Show(this, "Couldn't open the document: " + ex.Message, "TBB Saathi",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _openBtn.Text = "Open document";
            _openBtn.Enabled = CanOpenSelected;
        }
    }

    /// <summary>
    /// Any kind not listed shows as "Other"; the raw value stays on the submission in Tag.
    /// </summary>
    private static string KindLabel(string k) => k switch
    {
        "invoice" => "Invoice",
        "bank-statement" => "Bank statement",
        "receipt" => "Receipt",
        _ => "Other",
    };

    /// <summary>
    /// Any status not listed, such as "queued", reads as "Awaiting CA review".
    /// </summary>
    private static string StatusLabel(string s) => s switch
    {
        "posted" => "Posted in Tally",
        "reviewed" => "Reviewed by CA",
        "pending" => "Pending delivery",
        _ => "Awaiting CA review",
    };

    private static string FriendlyPeriod(string yyyymm)
    {
        // Only the exact shape of four digits, a dash and two digits is rewritten. Anything else,
        // including an empty string or month 13, is shown unchanged. A month of 03 picks names[2],
        // giving "Mar" followed by the parsed year.
        if (yyyymm.Length != 7 || yyyymm[4] != '-') return yyyymm;
        if (!int.TryParse(yyyymm[..4], out var year) || !int.TryParse(yyyymm[5..], out var month) || month is < 1 or > 12)
            return yyyymm;
        string[] names = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        return $"{names[month - 1]} {year}";
    }
}
