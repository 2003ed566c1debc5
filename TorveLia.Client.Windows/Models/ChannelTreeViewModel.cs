/*
 * Binds one channel summary, its member list and its expanded state to a tree view. The summary
 * can be replaced in place, and change notifications are raised for bound properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Models;

public sealed class ChannelTreeViewModel(ChannelSummary channel) : INotifyPropertyChanged
{
    private bool _isExpanded;

    public ChannelSummary Channel { get; private set; } = channel;

    public void Update(ChannelSummary updated)
    {
        // Name is derived from Channel, so both notifications are raised together.
        Channel = updated;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Channel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }
    public string Name => Channel.Name;
    public ObservableCollection<MemberViewModel> Members { get; } = [];
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the same value raises no notification.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
