using System.Drawing;
using System.Windows.Forms;

namespace TallyBarcodeBridge.SaathiStaff.App;

/// <summary>What newer Windows Forms has and net48 lacks.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        /// <summary>A grey hint shown over the box while it is empty; it is never the box's Text.</summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = new Label { Text = value, AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }
}
