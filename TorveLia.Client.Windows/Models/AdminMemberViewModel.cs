/*
 * Wraps an admin member summary with screen-reader text such as "name, role, disabled".
 */
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Models;

public sealed record AdminMemberViewModel(AdminMemberSummary Member)
{
    public string AccessibleText => $"{Member.DisplayName}, {Member.Role}{(Member.IsDisabled ? ", disabled" : string.Empty)}";

    public override string ToString() => AccessibleText;
}
