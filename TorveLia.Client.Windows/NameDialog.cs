namespace TorveLia.Client.Windows
{
    using System;
    using System.Windows.Forms;
    using WpfWindow = System.Windows.Window;

    /// <summary>
    /// Small modal name editor using Windows Forms controls.
    /// </summary>
    public sealed class NameDialog : System.Windows.Forms.Form
    {
        private readonly NativeOwner _owner;
        private readonly TextBox _name;

        /// <summary>
        /// Gets the submitted value.
        /// </summary>
        /// <value>Submitted value.</value>
        public string Value => _name.Text.Trim();

        /// <summary>
        /// Initializes the dialog owned by a WPF window.
        /// </summary>
        /// <param name="owner">Owning window.</param>
        /// <param name="title">Window title shown to the user.</param>
        /// <param name="label">Visible field label.</param>
        /// <param name="current">Current value.</param>
        /// <param name="maxLength">Maximum entered text length accepted by the control.</param>
        public NameDialog(WpfWindow owner, string title, string label, string current, int maxLength)
        {
            // The WPF window's native handle is wrapped so Windows Forms can parent the dialog.
            // The handle is read here, so the owner must already have been shown.
            _owner = new(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
            Text = title; Width = 440; Height = 170; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
            panel.Controls.Add(new Label { Text = label, AutoSize = true });
            _name = new TextBox { Text = current, AccessibleName = label, MaxLength = maxLength, Width = 390, TabIndex = 0 };
            panel.Controls.Add(_name);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            var save = new Button { Text = "&Save", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            panel.Controls.Add(buttons); Controls.Add(panel);
            // Enter saves and Escape cancels. The buttons' DialogResult values then determine what
            // ShowName returns.
            AcceptButton = save; CancelButton = cancel; ActiveControl = _name;
            // Selecting all text on show lets typing replace the current name at once.
            Shown += (_, _) => { _name.Focus(); _name.SelectAll(); };
        }

        /// <summary>
        /// Shows the modal dialog owned by the parent window.
        /// </summary>
        /// <returns>True when the user saved.</returns>
        public bool ShowName() => ShowDialog(_owner) == DialogResult.OK;

        /// <summary>
        /// Native window-handle owner supplied to Windows Forms.
        /// </summary>
        /// <param name="Handle">Native window handle.</param>
        private sealed record NativeOwner(IntPtr Handle) : IWin32Window;
    }
}
