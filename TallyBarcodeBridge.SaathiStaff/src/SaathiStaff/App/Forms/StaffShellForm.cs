using System.Drawing;
using System.Windows.Forms;
using TallyBarcodeBridge.App.Forms;
using TallyBarcodeBridge.App.Update;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// <summary>
/// The main window: the brand band with "Check for Updates" and "Unpair this PC", and the home
/// dashboard whose tiles open the session's forms.
/// </summary>
public sealed class StaffShellForm : Form
{
    private static readonly UpdateProduct Product = new()
    {
        Id = "tbb-saathi-staff",
        DisplayName = "TBB Saathi (Staff)",
        InstallerArguments = "/SILENT",
    };

    private readonly AppSession _session;
    private HomePanel? _home;

    public StaffShellForm(AppSession session)
    {
        _session = session;
        Text = "TBB Saathi (Staff)";
        ClientSize = new Size(940, 420);
        MinimumSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;

        var band = new BufferedPanel { Dock = DockStyle.Top, Height = 72 };
        band.Paint += (_, e) =>
        {
            using var brush = ShellArt.DiagonalBrush(band.ClientRectangle, Theme.BrandDeep, Theme.BrandMid, Theme.BrandBlue);
            e.Graphics.FillRectangle(brush, band.ClientRectangle);
            ShellArt.PaintEmblem(e.Graphics, new Rectangle(18, 16, 40, 40), Theme.Palette);
        };
        band.Controls.Add(new Label
        {
            Text = "TBB Saathi (Staff)",
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Theme.HeaderFg,
            Font = Theme.HeaderFont,
            Location = new Point(72, 24),
        });
        // Added once the band is docked at full width, so the buttons anchor to its right edge.
        Controls.Add(band);
        band.Controls.Add(BandButton("Unpair this PC", 160, Unpair));
        band.Controls.Add(BandButton("Check for Updates", 330, CheckForUpdates));
        ShowHome();
    }

    private Button BandButton(string text, int right, Action onClick)
    {
        var button = new Button
        {
            Text = text,
            Bounds = new Rectangle(ClientSize.Width - right, 20, 150, 32),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BrandMid,
            ForeColor = Theme.HeaderFg,
            Font = Theme.BrandSubFont,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void ShowHome()
    {
        _home?.Dispose();
        _home = new HomePanel(_session.Pc,
            () => Open(new SendToCaForm(_session.Repo!)),
            () => Open(new MySubmissionsForm(_session.Repo!)),
            () => Open(new RemindersForm(_session.Repo!, _session.CompletedReminders!)));
        Controls.Add(_home);
        // The band docks first; the dashboard fills what is left.
        _home.BringToFront();
    }

    private void Open(Form form)
    {
        using (form) form.ShowDialog(this);
    }

    private void Unpair()
    {
        _session.Unpair();
        Hide();
        using var pairing = new PairingForm(_session.Store);
        if (pairing.ShowDialog() != DialogResult.OK || pairing.Result is null)
        {
            Close();
            return;
        }
        _session.StartFor(pairing.Result);
        ShowHome();
        Show();
    }

    private void CheckForUpdates()
    {
        // The shell closes once the dialog's own loop has ended, so the program ends with it.
        var shutdown = false;
        using (var form = new UpdateForm(Product, UpdateService.ServerUrl, () => shutdown = true))
            form.ShowDialog(this);
        if (shutdown) Close();
    }
}
