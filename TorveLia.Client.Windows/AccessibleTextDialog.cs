/*
 * Shows a block of text in a modal WinForms dialog, read-only and word-wrapped, above a single
 * Close button, on top of a WPF window. The constructor turns the WPF window's native handle into
 * an IWin32Window owner so that ShowContent can center the dialog over that window and block it.
 * Once the dialog is shown, focus moves into the text with the caret at the start.
 */
using System.Drawing;
using System.Windows.Forms;
using Window = System.Windows.Window;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace TorveLia.Client.Windows;

public sealed class AccessibleTextDialog : Form {
    public AccessibleTextDialog(Window owner, string title, string text) {
        _owner = new NativeOwner(new WindowInteropHelper(owner).Handle);
        Text = title;
        Width = 700;
        Height = 540;
        MinimumSize = new Size(440, 320);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        Padding = new Padding(12);
        Font = new Font("Segoe UI", 11);

        // A multiline TextBox breaks lines only on "\r\n", so "a\nb" would show as one line
        // without this normalization.
        var content = new TextBox {
            Text = text.ReplaceLineEndings("\r\n"),
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            TabIndex = 0,
            AccessibleName = title + " text",
            HideSelection = false
        };
        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 0, 0),
            TabIndex = 1
        };
        var close = new Button {
            Text = "&Close",
            AutoSize = true,
            AccessibleName = "Close",
            DialogResult = DialogResult.Cancel
        };
        buttons.Controls.Add(close);
        // The Fill control is added before the Bottom panel, so the panel takes the bottom edge
        // first and the text fills the rest.
        Controls.Add(content);
        Controls.Add(buttons);
        // Escape presses Close, which closes the dialog with the Cancel result.
        CancelButton = close;
        ActiveControl = content;
        // BeginInvoke runs after Shown has finished, so the focus and the empty selection at
        // position 0 hold and the text is scrolled to its top.
        Shown += (_, _) => BeginInvoke(() => {
            content.Focus();
            content.Select(0, 0);
            content.ScrollToCaret();
        });
    }

    /// <summary>
    /// Blocks until the dialog closes, and ignores the result.
    /// </summary>
    public void ShowContent() => ShowDialog(_owner);
    private sealed record NativeOwner(nint Handle) : IWin32Window;
    private readonly NativeOwner _owner;
}
