/*
 * Builds fixed text from the device name, with ", this device" added for the current session.
 */
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Models;

public sealed class DeviceSessionViewModel(DeviceSessionSummary session)
{
    public DeviceSessionSummary Session { get; } = session;

    public string AccessibleText { get; } = session.DeviceName + (session.IsCurrent ? ", this device" : string.Empty);

    public override string ToString() => AccessibleText;
}
