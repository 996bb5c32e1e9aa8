/*
 * Lists the repository's reminders in three columns, hiding any whose Id the local completed store
 * holds, and lets the user mark one as done. Reload rebuilds the list on load, after a refresh and
 * after each successful completion, and keeps each reminder in its row's Tag for the completion
 * handler. Completing asks the repository first and records the Id locally only when that call
 * reports success, so a failed attempt leaves the reminder visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Repositories;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// <summary>
/// All reminders the CA has left on this client, plus a "mark as done" affordance
/// the staff member can use to dismiss ones that are already handled.
/// </summary>
public sealed class RemindersForm : Form
{
    private readonly SaathiRepository _repo;
    /// <summary>
    /// Local set of reminder Ids treated as done; Reload filters against it, and this form adds to
    /// it only after the repository confirms a completion.
    /// </summary>
    private readonly CompletedRemindersStore _completed;
    private readonly ListView _list = new();
    private readonly Button _refreshBtn = new();
    private readonly Button _completeBtn = new();
    private readonly Label _empty = new();

    public RemindersForm(SaathiRepository repo, CompletedRemindersStore completed)
    {
        _repo = repo;
        _completed = completed;
        BuildUi();
        Load += (_, _) => Reload();
    }

    private void BuildUi()
    {
        Text = "Reminders from my CA";
        BackColor = Theme.Bg;
        MinimumSize = new Size(620, 500);

        var title = new Label
        {
            Text = "Reminders from my CA",
            AutoSize = true,
            Font = Theme.H1Font,
            ForeColor = Theme.TextFg,
            Location = new Point(24, 18),
        };

        _refreshBtn.Text = "↻ Refresh";
        _refreshBtn.SetBounds(24, 58, 110, 32);
        _refreshBtn.FlatStyle = FlatStyle.Flat;
        _refreshBtn.BackColor = Theme.AccentSoft;
        _refreshBtn.ForeColor = Theme.Accent;
        _refreshBtn.FlatAppearance.BorderColor = Theme.Accent;
        // Reload runs only after the refresh task has completed.
        _refreshBtn.Click += async (_, _) =>
        {
            await _repo.TriggerRefreshAsync();
            Reload();
        };

        _completeBtn.Text = "Mark completed";
        _completeBtn.SetBounds(142, 58, 150, 32);
        _completeBtn.FlatStyle = FlatStyle.Flat;
        _completeBtn.FlatAppearance.BorderSize = 0;
        _completeBtn.BackColor = Theme.Green;
        _completeBtn.ForeColor = Color.White;
        _completeBtn.Enabled = false;
        _completeBtn.Click += async (_, _) => await CompleteSelectedAsync();

        _list.SetBounds(24, 102, 570, 360);
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.Font = Theme.BodyFont;
        _list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _list.Columns.Add("Type", 130);
        _list.Columns.Add("Reminder", 360);
        _list.Columns.Add("When", 110);
        _list.SelectedIndexChanged += (_, _) => _completeBtn.Enabled = _list.SelectedItems.Count > 0;

        _empty.SetBounds(24, 102, 570, 60);
        _empty.Text = "No reminders from your CA right now.";
        _empty.Font = Theme.BodyFont;
        _empty.ForeColor = Theme.MutedFg;
        _empty.Visible = false;
        _empty.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        Controls.AddRange(new Control[] { title, _refreshBtn, _completeBtn, _list, _empty });
    }

    /// <summary>
    /// Clears and refills the list on every call, so any earlier selection is lost and the complete
    /// button ends up disabled until the user picks a row again.
    /// </summary>
    private void Reload()
    {
        // Hide entries the local store has marked as completed.
        var rems = _repo.MyReminders()
            .Where(r => !_completed.Contains(r.Id))
            .ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var r in rems)
        {
            // Tag keeps the whole reminder so CompleteSelectedAsync can recover its Id without a
            // lookup.
            var item = new ListViewItem(KindLabel(r.Kind)) { Tag = r };
            item.SubItems.Add(r.Message);
            item.SubItems.Add(FormatWhen(r.FlaggedAt));
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // The empty label shares the list's bounds, and these two lines make exactly one of them
        // visible.
        _empty.Visible = rems.Count == 0;
        _list.Visible = rems.Count > 0;
        _completeBtn.Enabled = _list.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Order matters: the repository is told first, the Id goes into the local store only when it
    /// returns true, and only then does Reload drop the row.
    /// </summary>
    private async Task CompleteSelectedAsync()
    {
        if (_list.SelectedItems.Count == 0) return;
        if (_list.SelectedItems[0].Tag is not PendingReminder r) return;

        _completeBtn.Enabled = false;
        _completeBtn.Text = "Working…";
        try
        {
            var ok = await _repo.MarkReminderCompletedAsync(r.Id);
            if (!ok)
            {
                MessageBox.Show(this, "Couldn't mark complete. Try again.", "TBB Saathi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // This return still runs the finally block, which re-enables the button while the
                // row stays selected, so the user can retry.
                return;
            }
            _completed.Add(r.Id);
            Reload();
        }
        finally
        {
            _completeBtn.Text = "Mark completed";
            // After a successful Reload no row is selected, so this leaves the button disabled.
            _completeBtn.Enabled = _list.SelectedItems.Count > 0;
        }
    }

    /// <summary>
    /// Maps the reminder's kind string to a column label; null or any unlisted value falls to
    /// "Reminder".
    /// </summary>
    private static string KindLabel(string? k) => k switch
    {
        "invoice" => "Invoice ask",
        "bank-statement" => "Bank statement",
        "gstr-due" => "GST due",
        "books-close" => "Books close",
        _ => "Reminder",
    };

    /// <summary>
    /// Turns a timestamp string into a relative age: 90 minutes ago fails the under-60-minute test,
    /// then TotalHours 1.5 gives "1h ago". Empty input yields "", and text that DateTime.TryParse
    /// rejects is shown unchanged.
    /// </summary>
    private static string FormatWhen(string? iso)
    {
        if (string.IsNullOrEmpty(iso)) return "";
        if (!DateTime.TryParse(iso, out var dt)) return iso;
        dt = dt.ToLocalTime();
        var diff = DateTime.Now - dt;
        // A time in the future gives a negative difference, which also lands here as "just now".
        if (diff.TotalMinutes < 1) return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
        // Seven days or older falls back to day and short month, e.g. 5 March gives "05 Mar"; the
        // year is not shown.
        return $"{dt.Day:D2} {"Jan,Feb,Mar,Apr,May,Jun,Jul,Aug,Sep,Oct,Nov,Dec".Split(',')[dt.Month - 1]}";
    }
}
