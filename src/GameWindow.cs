/*
 * A top-level window sized from the screen DPI that follows the app theme, including a dark title
 * bar, and hides instead of closing when the user closes it, raising UserClosed so listeners can
 * react.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MolaArcade;

internal sealed class GameWindow : Form
{
    public event Action? UserClosed;

    public GameWindow()
    {
        Text = "Mola Arcade";
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        BackColor = Theme.PageBackground;
        // Automatic scaling is off because sizes are scaled by hand below.
        AutoScaleMode = AutoScaleMode.None;

        // Boyutlar ekranın DPI değerine göre ölçeklenir.
        using var g = CreateGraphics(); // Mono'da DeviceDpi yok
        // At 144 DPI the scale is 1.5, giving a minimum of 690×840 and an initial size of
        // 840×1170.
        float scale = g.DpiX / 96f;
        MinimumSize = new Size((int)(GameHost.LogicalWidth * scale), (int)(560 * scale));
        Size = new Size((int)(560 * scale), (int)(780 * scale));   // ilk başlıkçubuklu boyut

        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { /* ikon çıkarılamazsa varsayılan kalır */ }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title bar colour needs a window handle, so it is applied here; ApplyTheme repeats it
        // only once a handle exists.
        Native.DarkTitleBar(Handle, !Theme.PageLight);
    }

    public void ApplyTheme()
    {
        BackColor = Theme.PageBackground;
        if (IsHandleCreated) Native.DarkTitleBar(Handle, !Theme.PageLight);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user closes are intercepted; other reasons, such as application exit, close the
        // form normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // "X" düğmesi pencereyi kapatmaz, gizler; olay dinleyicilere bildirilir.
            e.Cancel = true;
            Hide();
            UserClosed?.Invoke();
            return;
        }
        base.OnFormClosing(e);
    }
}
