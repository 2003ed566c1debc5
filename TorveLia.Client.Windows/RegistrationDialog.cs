using System.Text.Json;
using System.Windows.Forms;
using TorveLia.Protocol.V1;
using Window = System.Windows.Window;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace TorveLia.Client.Windows;

/// <summary>
/// Account request form shown from the sign-in screen; an administrator approves the request later.
/// </summary>
public sealed class RegistrationDialog : Form
{
    private readonly NativeOwner _owner;
    private readonly TextBox _username = new() { Width = 390, AccessibleName = "Username" };
    private readonly TextBox _displayName = new() { Width = 390, MaxLength = 80, AccessibleName = "Display name" };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, MaxLength = 128, Width = 390, AccessibleName = "Password" };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, MaxLength = 128, Width = 390, AccessibleName = "Confirm password" };
    private readonly Button _submit = new() { Text = "&Request account", AutoSize = true };

    public RegistrationDialog(Window owner, Func<RegistrationRequest, Task> submit)
    {
        // The WPF window's native handle is wrapped so this Windows Forms dialog is owned by and
        // centered over it.
        _owner = new NativeOwner(new WindowInteropHelper(owner).Handle);
        Text = "Request an account"; Width = 450; Height = 400; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        foreach (var (label, box) in new[] { ("Username", _username), ("Display name", _displayName), ("Password", _password), ("Confirm password", _confirm) })
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true });
            panel.Controls.Add(box);
        }
        var cancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel };
        panel.Controls.Add(_submit); panel.Controls.Add(cancel);
        Controls.Add(panel); AcceptButton = _submit; CancelButton = cancel; ActiveControl = _username;
        // While the request is in flight the submit button is disabled and closing is refused, so
        // the result is not lost.
        FormClosing += (_, e) => { if (!_submit.Enabled) e.Cancel = true; };
        _submit.Click += async (_, _) =>
        {
            if (_password.Text != _confirm.Text) { MessageBox.Show(this, "Enter the same password in both fields.", "Account request not sent"); return; }
            _submit.Enabled = false;
            // Submit is re-enabled before DialogResult is set, or the FormClosing handler would
            // cancel the close.
            try
            {
                await submit(new RegistrationRequest(_username.Text.Trim(), _displayName.Text.Trim(), _password.Text));
                _submit.Enabled = true;
                MessageBox.Show(this, "Your account request was sent. An administrator must approve it before you can sign in; use Check Account Request to see its status.", "Account request sent");
                DialogResult = DialogResult.OK;
            }
            // The connection service puts the server's error text in the exception message.
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException) { MessageBox.Show(this, ex.Message, "Account request not sent"); }
            catch (TaskCanceledException) { MessageBox.Show(this, "The request timed out. Use Check Account Request before trying again.", "Account request"); }
            finally { _submit.Enabled = true; }
        };
    }

    public void ShowRegistration() => ShowDialog(_owner);

    private sealed record NativeOwner(nint Handle) : IWin32Window;
}
