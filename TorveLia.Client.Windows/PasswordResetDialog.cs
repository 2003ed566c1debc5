/*
 * A WinForms modal dialog, shown over a WPF window, takes a new password twice and checks it
 * locally before awaiting the caller's reset delegate. While that call runs, the submit button is
 * disabled and the closing handler keys off that state, so the dialog cannot be dismissed
 * mid-request. On success the fields are cleared and the dialog closes with OK. HTTP failures and
 * timeouts show a message and leave the dialog open, and disposal clears both boxes.
 */
using System.Net;
using System.Windows.Forms;
using Window = System.Windows.Window;
namespace TorveLia.Client.Windows;

public sealed class PasswordResetDialog : Form
{
  private readonly NativeOwner _owner;
  private readonly TextBox _password = new() { UseSystemPasswordChar=true, MaxLength=128, Width=390, AccessibleName="New password, 12 to 128 characters" };
  private readonly TextBox _confirm = new() { UseSystemPasswordChar=true, MaxLength=128, Width=390, AccessibleName="Confirm new password" };
  private readonly Button _submit = new() { Text="&Save new password", AutoSize=true };
  public PasswordResetDialog(Window owner,Func<string,Task> reset){
    // Wraps the WPF window's native handle so ShowDialog can parent this form to it; the handle is
    // read once, here.
    _owner=new NativeOwner(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
    Text="Reset my password"; Width=450; Height=280; ShowInTaskbar=false; StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MinimizeBox=false; MaximizeBox=false;
    FlowLayoutPanel p=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12)};
    p.Controls.Add(new Label{Text="New password (12 to 128 characters)", AutoSize=true}); p.Controls.Add(_password); p.Controls.Add(new Label{Text="Confirm new password", AutoSize=true}); p.Controls.Add(_confirm); p.Controls.Add(_submit);
    Button cancel=new(){Text="&Cancel", DialogResult=DialogResult.Cancel}; p.Controls.Add(cancel);
    Controls.Add(p);
    AcceptButton=_submit;
    CancelButton=cancel;
    // Any close, including Cancel or Escape, is refused while a reset call is in flight.
    FormClosing += (_, e) => { if (!_submit.Enabled) e.Cancel = true; };
    _submit.Click+=async(_,_)=>{
      // Example: an 11-character password is rejected even when both boxes match; MaxLength
      // already caps the upper end at 128.
      if(_password.Text.Length<12||_password.Text!=_confirm.Text){MessageBox.Show(this,"Use at least 12 characters and enter the same password in both fields.","Password not changed");return;}
      _submit.Enabled=false;
      // The button is re-enabled before setting DialogResult because the FormClosing handler would
      // otherwise cancel this close.
      try{await reset(_password.Text); _password.Clear(); _confirm.Clear(); _submit.Enabled=true; MessageBox.Show(this,"Password changed. Sign in with your new password. Other sessions and previously trusted computers were signed out.","Password changed"); DialogResult=DialogResult.OK;}
      catch(HttpRequestException ex){MessageBox.Show(this,ex.StatusCode==HttpStatusCode.TooManyRequests?"Too many attempts. Wait a minute and try again.":"This computer is no longer trusted for recovery, or the request failed. Check your connection or use another trusted computer.","Password not changed");}
      catch(TaskCanceledException){MessageBox.Show(this,"The request timed out. Try signing in with your new password before retrying.","Password recovery");}
      finally{_submit.Enabled=true;}
    };
  }
  public void ShowReset() => ShowDialog(_owner);
  protected override void Dispose(bool disposing)
  {
    // The IsDisposed check keeps a repeated Dispose from touching controls already torn down.
    if (disposing && !_password.IsDisposed) { _password.Clear(); _confirm.Clear(); }
    base.Dispose(disposing);
  }
  private sealed record NativeOwner(IntPtr Handle):IWin32Window;
}
