/*
 * Builds the home dashboard: a greeting, a one-line subtitle naming the CA firm, and a wrapping
 * row of three clickable card tiles. The constructor takes the paired PC, which may be null, and
 * three callbacks. Each callback goes to Tile, which wires it to the card and to every label
 * inside it. The panel itself keeps no state and never decides what a tile does.
 */
using System.Drawing;
using System.Windows.Forms;
using TallyBarcodeBridge.App.Forms;
using TallyBarcodeBridge.SaathiClient.Models;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// Card-tile dashboard. First element welcomes the user by first name; the three tiles below
/// invoke the actions they were given.
internal sealed class HomePanel : Panel
{
    public HomePanel(PairedPc? pc, Action onSend, Action onSubs, Action onReminders)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;

        // A null pc, or a firm name that is null, empty or whitespace, falls back to "your CA".
        // The null-forgiving operators hold because this check has already ruled out both nulls.
        var ca = string.IsNullOrWhiteSpace(pc?.CaFirmName) ? "your CA" : pc!.CaFirmName!;
        // The greeting uses the first name only when pc is non-null and the name has at least one
        // character; otherwise it shows "Welcome".
        var hello = new Label
        {
            Text = pc?.UserFirstName is { Length: > 0 } first ? $"Hi {first}" : "Welcome",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 20f),
            ForeColor = Theme.TextFg,
            Location = new Point(8, 4),
        };
        var sub = new Label
        {
            Text = $"Send documents to {ca}, track your submissions, and act on reminders.",
            AutoSize = true,
            Font = Theme.BodyFont,
            ForeColor = Theme.MutedFg,
            Location = new Point(10, 44),
        };

        // The area is anchored left and right, so it widens and narrows with the panel. Each card
        // takes 286 pixels (270 wide plus 8 margin on each side), so three cards need 858. They
        // sit on one row at the initial 900 width and wrap when the panel shrinks below that.
        var tiles = new FlowLayoutPanel
        {
            Location = new Point(8, 84),
            Size = new Size(900, 220),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            WrapContents = true,
            AutoSize = false,
        };
        tiles.Controls.Add(Tile("📤", "Send to my CA",          "Share an invoice, bank statement, or receipt", onSend));
        tiles.Controls.Add(Tile("📋", "My submissions to CA",   "Track Queued → Reviewed → Posted",             onSubs));
        tiles.Controls.Add(Tile("🔔", "Reminders from CA",       "See and clear what your CA asked for",        onReminders));

        Controls.Add(tiles);
        Controls.Add(sub);
        Controls.Add(hello);
    }

    private static Control Tile(string glyph, string title, string desc, Action onClick)
    {
        var card = new Panel
        {
            Size = new Size(270, 150),
            Margin = new Padding(8),
            BackColor = Theme.CardBg,
            Cursor = Cursors.Hand,
        };
        // The border is redrawn on every paint with a corner radius of 10. The rectangle is one
        // pixel short of the card size so the right and bottom edges fall inside the drawable
        // area.
        card.Paint += (s, e) =>
            ShellArt.DrawRoundedBorder(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10, Theme.CardBorder);

        var icon = new Label
        {
            Text = glyph,
            Font = Theme.TileIconFont,
            AutoSize = true,
            Location = new Point(16, 14),
            BackColor = Color.Transparent,
        };
        var titleLbl = new Label
        {
            Text = title,
            Font = Theme.TileTitleFont,
            ForeColor = Theme.TextFg,
            AutoSize = true,
            Location = new Point(18, 70),
            BackColor = Color.Transparent,
        };
        // AutoSize is off and the size is fixed at 236x40, so the description wraps inside the
        // card. Starting at x=18, it ends at 254, within the 270-pixel card.
        var descLbl = new Label
        {
            Text = desc,
            Font = Theme.BrandSubFont,
            ForeColor = Theme.MutedFg,
            AutoSize = false,
            Size = new Size(236, 40),
            Location = new Point(18, 98),
            BackColor = Color.Transparent,
        };

        // Make the whole tile (including its children) clickable.
        void Wire(Control c)
        {
            c.Cursor = Cursors.Hand;
            // Clicking a child label raises Click on that label, not on the card. Without a
            // handler on each child, clicks on the icon or text would do nothing.
            c.Click += (_, _) => onClick();
        }
        Wire(card); Wire(icon); Wire(titleLbl); Wire(descLbl);

        card.Controls.Add(icon);
        card.Controls.Add(titleLbl);
        card.Controls.Add(descLbl);
        return card;
    }
}
