/*
 * Asks in a modal WinForms dialog, on top of a WPF window, how long a member should be banned. The
 * caller calls ShowBan, and only if it returns true reads Duration, which turns the selected list
 * index into a duration keyword.
 */
using System.Drawing;
using System.Windows.Forms;
using Window = System.Windows.Window;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace TorveLia.Client.Windows;

public sealed class BanDurationDialog : Form
{
    private readonly NativeOwner _owner;
    private readonly ComboBox _duration = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, AccessibleName = "Ban duration" };
    /// <summary>
    /// Index 1 gives "week" and index 2 gives "permanent"; any other index, -1 included, gives
    /// "24h".
    /// </summary>
    public string Duration => _duration.SelectedIndex == 1 ? "week" : _duration.SelectedIndex == 2 ? "permanent" : "24h";
    public BanDurationDialog(Window owner, string memberName, bool permanentAllowed)
    {
        _owner = new NativeOwner(new WindowInteropHelper(owner).Handle);
        Text = $"Ban {memberName}"; Width = 360; Height = 210; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        panel.Controls.Add(new Label { Text = $"Ban {memberName} for:", AutoSize = true, MaximumSize = new Size(300, 0) });
        // The item order must match the index mapping in Duration; without permanentAllowed only
        // indexes 0 and 1 exist.
        _duration.Items.AddRange(permanentAllowed ? ["24 hours", "1 week", "Permanently"] : ["24 hours", "1 week"]);
        // Starts at 24 hours, so Duration is "24h" unless the user changes it.
        _duration.SelectedIndex = 0;
        panel.Controls.Add(_duration);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var ban = new Button { Text = "&Ban", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ban); buttons.Controls.Add(cancel); panel.Controls.Add(buttons);
        // Enter presses Ban and Escape presses Cancel.
        Controls.Add(panel); AcceptButton = ban; CancelButton = cancel; ActiveControl = _duration;
    }

    /// <summary>
    /// True only when Ban closed the dialog; Cancel, Escape or the title-bar close give false.
    /// </summary>
    public bool ShowBan() => ShowDialog(_owner) == DialogResult.OK;

    private sealed record NativeOwner(nint Handle) : IWin32Window;
}
