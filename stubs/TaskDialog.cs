// Stand-in: the .NET 5+ Windows Forms TaskDialog types that TrayApp.Notify uses, which neither
// net48 nor Mono has. A small modal form with the heading, the text and the buttons in order;
// ShowDialog returns the button clicked.
namespace System.Windows.Forms;

internal enum TaskDialogStartupLocation { CenterScreen }

internal sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon Information = new();
}

internal sealed class TaskDialogButton(string text, bool enabled, bool allowCloseDialog)
{
    public string Text => text;
    public bool Enabled => enabled;
    public bool AllowCloseDialog => allowCloseDialog;
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
}

internal static class TaskDialog
{
    public static TaskDialogButton? ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation)
    {
        TaskDialogButton? clicked = null;
        using var form = new Form
        {
            Text = page.Caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, Padding = new Padding(12),
        };
        var rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        rows.Controls.Add(new Label { Text = page.Heading, AutoSize = true, Font = new Font(form.Font.FontFamily, 11f, FontStyle.Bold) });
        rows.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(360, 0) });
        var buttons = new FlowLayoutPanel { AutoSize = true };
        foreach (var b in page.Buttons)
        {
            var button = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true };
            button.Click += (_, _) => { clicked = b; if (b.AllowCloseDialog) form.Close(); };
            buttons.Controls.Add(button);
        }
        rows.Controls.Add(buttons);
        form.Controls.Add(rows);
        form.ShowDialog();
        return clicked;
    }
}
