/*
 * A modal picker lists members sorted by display name, ignoring case, and filters them live as the
 * search text changes. Choosing a person with the Message button, Enter or a double-click stores
 * them in SelectedPerson and closes with OK.
 */
using System.Windows.Forms;
using TorveLia.Protocol.V1;
using Window = System.Windows.Window;
namespace TorveLia.Client.Windows;

public sealed class PeopleDialog : Form
{
  private readonly NativeOwner _owner;
  public PeopleDialog(Window owner,IEnumerable<MemberSummary> people){
    _owner=new NativeOwner(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
    Text="Private conversations"; Width=460; Height=440; StartPosition=FormStartPosition.CenterParent; ShowInTaskbar=false;
    TextBox search=new(){Dock=DockStyle.Top,AccessibleName="Find person",TabIndex=0};
    ListBox list=new(){Dock=DockStyle.Fill,AccessibleName="People, online and offline",TabIndex=1};
    MemberSummary[] all=people.OrderBy(p=>p.DisplayName,StringComparer.OrdinalIgnoreCase).ToArray();
    search.TextChanged+=(_,_)=>Fill();
    // Rebuilds the list from the sorted array with a case-insensitive substring match, so "an"
    // keeps both "Anna" and "Jan", and an empty search shows everyone. The first match is selected
    // so Enter can open it straight away.
    void Fill(){list.BeginUpdate();list.Items.Clear();foreach(MemberSummary p in all.Where(p=>p.DisplayName.Contains(search.Text,StringComparison.OrdinalIgnoreCase)))list.Items.Add(new Person(p));if(list.Items.Count>0)list.SelectedIndex=0;list.EndUpdate();}
    FlowLayoutPanel buttons=new(){Dock=DockStyle.Bottom,AutoSize=true}; Button open=new(){Text="&Message",AutoSize=true}, close=new(){Text="&Close",AutoSize=true,DialogResult=DialogResult.Cancel};
    // With nothing selected the click does nothing and the dialog stays open; a double-click goes
    // through this same handler.
    open.Click+=(_,_)=>{if(list.SelectedItem is Person p){SelectedPerson=p.Member;DialogResult=DialogResult.OK;}}; list.DoubleClick+=(_,_)=>open.PerformClick(); buttons.Controls.Add(open);buttons.Controls.Add(close);
    // The list is added first so that it fills whatever space the docked search box and button row
    // leave.
    Controls.Add(list);Controls.Add(search);Controls.Add(buttons);AcceptButton=open;CancelButton=close;Fill();ActiveControl=search;
  }
  /// <summary>
  /// Stays null unless a person was chosen.
  /// </summary>
  public MemberSummary? SelectedPerson { get; private set; }
  public void ShowPeople() => ShowDialog(_owner);
  private sealed record NativeOwner(IntPtr Handle):IWin32Window;
  /// <summary>
  /// Supplies the list text, the display name followed by the presence.
  /// </summary>
  private sealed record Person(MemberSummary Member){public override string ToString()=>$"{Member.DisplayName}, {Member.Presence}";}
}
