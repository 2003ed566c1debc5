/*
 * Shows a modal dialog for one member's personal playback settings: volume, left/right balance,
 * personal mute and volume normalization. The constructor fills the controls from the member's
 * current values, and Apply copies them back. The member stays unchanged until Apply is called, so
 * a caller can skip it when the dialog is cancelled.
 */
namespace TorveLia.Client.Windows;

internal sealed class MemberAudioDialog : System.Windows.Window
{
    private readonly System.Windows.Controls.Slider _volume, _balance;
    private readonly System.Windows.Controls.CheckBox _mute, _normalize;
    public MemberAudioDialog(System.Windows.Window owner, TorveLia.Client.Windows.Models.MemberViewModel member)
    {
        Owner = owner; Title = "Audio for " + member.DisplayName; Width = 380; SizeToContent = System.Windows.SizeToContent.Height; ResizeMode = System.Windows.ResizeMode.NoResize; WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) }; Content = panel;
        _volume = AddSlider(panel, "Volume percent", 0, 200, member.VolumePercent);
        _balance = AddSlider(panel, "Left / right balance", -100, 100, member.BalancePercent);
        _mute = new System.Windows.Controls.CheckBox { Content = "Mute for me", IsChecked = member.IsPersonallyMuted, Margin = new System.Windows.Thickness(0, 10, 0, 10) };
        _normalize = new System.Windows.Controls.CheckBox { Content = "Normalize volume", IsChecked = member.NormalizeVolume };
        panel.Children.Add(_mute); panel.Children.Add(_normalize);
        var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 20, 0, 0) };
        var save = new System.Windows.Controls.Button { Content = "Save", IsDefault = true, Padding = new System.Windows.Thickness(16, 6, 16, 6) };
        // Setting DialogResult closes a window shown with ShowDialog and makes it return true.
        // Cancel, marked IsCancel, closes it with false, and Enter triggers Save because Save is
        // the default button.
        save.Click += (_, _) => { DialogResult = true; };
        actions.Children.Add(save);
        actions.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true, Padding = new System.Windows.Thickness(16, 6, 16, 6), Margin = new System.Windows.Thickness(8, 0, 0, 0) });
        panel.Children.Add(actions);
        // Focus waits for Loaded because the slider cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => _volume.Focus();
    }

    private static System.Windows.Controls.Slider AddSlider(System.Windows.Controls.Panel panel, string name, int min, int max, int value)
    {
        // Snapping to ticks one apart keeps Value a whole number between min and max, so volume
        // runs from 0 to 200 and balance from -100 to 100 in steps of 1. The casts in Apply
        // therefore lose nothing.
        var slider = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true };
        System.Windows.Automation.AutomationProperties.SetName(slider, name);
        panel.Children.Add(new System.Windows.Controls.Label { Content = name, Target = slider });
        panel.Children.Add(slider);
        var valueText = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        // The bound text follows the slider as it moves, formatted with no decimals.
        valueText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Value") { Source = slider, StringFormat = "{0:0}" });
        panel.Children.Add(valueText);
        return slider;
    }

    public void Apply(TorveLia.Client.Windows.Models.MemberViewModel member)
    {
        member.VolumePercent = (int)_volume.Value;
        member.BalancePercent = (int)_balance.Value;
        // IsChecked is a nullable bool, and comparing it with true turns an indeterminate null
        // into false.
        member.IsPersonallyMuted = _mute.IsChecked == true;
        member.NormalizeVolume = _normalize.IsChecked == true;
    }
}
