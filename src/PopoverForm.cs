namespace MolaArcade;

// Tepsi simgesinin yanında açılan kenarlıksız panel; etkinliğini yitirince gizlenir.
internal sealed class PopoverForm : Form
{
    public long LastHidden { get; private set; }

    public PopoverForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        // 1 px dolgu: BackColor (Theme.Line) sayfanın çevresinde çerçeve olur.
        Padding = new Padding(1);
        BackColor = Theme.Line;
        using var g = CreateGraphics();
        float scale = g.DpiX / 96f;
        ClientSize = new Size((int)(GameHost.LogicalWidth * scale), (int)(GameHost.LogicalHeight * scale));
    }

    // Sağ alt köşesi verilen noktada, o ekranın çalışma alanının içinde gösterir.
    public void ShowNear(Point corner)
    {
        var area = Screen.FromPoint(corner).WorkingArea;
        Location = new Point(
            Math.Max(area.Left, Math.Min(corner.X, area.Right) - Width),
            Math.Max(area.Top, Math.Min(corner.Y, area.Bottom) - Height));
        Show();
        Activate();
    }

    public void HidePanel()
    {
        Hide();
        LastHidden = Environment.TickCount64;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (Visible) HidePanel();
    }
}
