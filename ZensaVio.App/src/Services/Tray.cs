using ZensaVio.App.Config;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace ZensaVio.App.Services;

/// <summary>
/// The icon by the clock (a Windows Forms NotifyIcon on the window's thread). A click opens the
/// window; its menu arms voice, turns the overlay on or off, arranges the overlays, opens a
/// waiting update, switches to the sibling build and quits. The window says what to do for each.
/// </summary>
public sealed class Tray : IDisposable
{
    public Action ShowWindow { get; init; } = () => { };
    public Action<bool> SetArmed { get; init; } = _ => { };
    public Action<bool> SetOverlay { get; init; } = _ => { };
    public Action Arrange { get; init; } = () => { };
    public Action OpenUpdate { get; init; } = () => { };
    public Action Quit { get; init; } = () => { };
    public Action SwitchApp { get; init; } = () => { };

    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _armed, _overlay, _arrange, _update;

    /// <summary>What clicking the notice on show does; a notice closed without a click does nothing.</summary>
    private Action? _noticeClick;

    public Tray()
    {
        // The handlers read the delegates when clicked, after the initialiser has set them.
        _armed = new("Voice armed", null, (_, _) => SetArmed(!_armed!.Checked));
        _overlay = new("Overlay on", null, (_, _) => SetOverlay(!_overlay!.Checked));
        _arrange = new("Arrange overlays", null, (_, _) => Arrange());
        _update = new("Update", null, (_, _) => OpenUpdate()) { Visible = false };
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(new WinForms.ToolStripMenuItem("Open " + Flavour.Shown, null, (_, _) => ShowWindow()));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.AddRange(new WinForms.ToolStripItem[] { _armed, _overlay, _arrange, _update });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Only a build with a sibling offers the switch.
        if (Flavour.SiblingShown.Length > 0)
            menu.Items.Add(new WinForms.ToolStripMenuItem("Switch to " + Flavour.SiblingShown, null, (_, _) => SwitchApp()));
        menu.Items.Add(new WinForms.ToolStripMenuItem("Quit", null, (_, _) => Quit()));
        _icon = new WinForms.NotifyIcon { Icon = LoadIcon(), Text = Flavour.Shown, ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) ShowWindow(); };
        _icon.BalloonTipClicked += (_, _) => { var click = _noticeClick; _noticeClick = null; click?.Invoke(); };
        _icon.BalloonTipClosed += (_, _) => _noticeClick = null;
    }

    /// <summary>The menu's ticks and the hover text: armed, overlay, arranging, and a line of detail;
    /// a non-empty version offers the update waiting.</summary>
    public void Update(bool armed, bool overlay, bool arranging, string detail, string version)
    {
        _armed.Checked = armed;
        _overlay.Checked = overlay;
        _arrange.Checked = arranging;
        _update.Visible = version.Length > 0;
        _update.Text = "Update to " + version;
        string text = $"{Flavour.Shown}: {(armed ? "armed" : "not armed")}" + (detail.Length > 0 ? ", " + detail : "");
        // The hover text is at most 127 characters; Windows Forms throws past that.
        if (text.Length > 127) text = text[..127];
        if (_icon.Text != text) _icon.Text = text;
    }

    /// <summary>A notice by the clock; clicking it runs <paramref name="click"/>.</summary>
    public void Notice(string title, string text, Action click)
    {
        _noticeClick = click;
        _icon.ShowBalloonTip(10_000, title, text, WinForms.ToolTipIcon.Info);
    }

    /// <summary>The program's icon beside it in resources, or Windows' own for a program when it isn't there.</summary>
    private static Drawing.Icon LoadIcon()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "resources", Flavour.Icon);
        try { if (File.Exists(path)) return new Drawing.Icon(path); }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: the tray icon could not be read: {e.GetType().Name}: {e.Message}"); }
        return (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }

    public void Dispose()
    {
        // Hidden first, so the icon leaves the tray now rather than when the mouse next passes.
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
