/*
 * Changes the role of the selected studio participant in a podcast channel, and checks the change
 * against refreshed studio state before announcing it. RegistrationRow gives a registration
 * request a one-line label.
 */
namespace TorveLia.Client.Windows
{
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows;
    using TorveLia.Protocol.V1;

    public partial class MainWindow : Window
    {
        private async Task AssignStudioRoleAsync(string role)
        {
            // Returns without doing anything while an assignment is already running, without
            // studio rights, outside a podcast channel or with nobody selected.
            if (_assigningStudioRole || !_canManageStudio || _joinedChannel?.Channel.Kind != "podcast" || StudioPeople.SelectedItem is not StudioPerson person)
            {
                return;
            }

            string channelId = _joinedChannel.Channel.Id;
            PodcastParticipant target = person.Participant;
            _assigningStudioRole = true;
            StudioRoleControls.IsEnabled = false;
            try
            {
                _studioStateRevision++;
                await _connection.PodcastActionAsync(channelId, new PodcastAction("role", target.MemberId, role, null));
                // Cleared so that a refresh which brings no state leaves updated null, and the
                // role is then reported as unconfirmed instead of being read from stale state.
                _latestStudioState = null;
                await RefreshStudioAsync(true);
                // Drops the result without an announcement if another channel was joined during
                // the awaits.
                if (_joinedChannel?.Channel.Id != channelId)
                {
                    return;
                }

                PodcastParticipant updated = _latestStudioState?.Participants.FirstOrDefault(p => p.MemberId == target.MemberId);
                if (updated?.Role != role)
                {
                    Announce($"Could not confirm the role for {target.Name}. Try again.", true);
                    return;
                }

                await SyncMicrophoneAsync();
                // Any role but audience adds "awaiting consent" while the participant has not yet
                // consented.
                Announce($"{target.Name} is now {RoleName(role)}{(!updated.Consented && role != "audience" ? ", awaiting consent" : "")}.", true);
            }
            catch (HttpRequestException ex)
            {
                Announce($"Could not change the role for {target.Name}. {ex.Message}", true);
            }
            finally
            {
                _assigningStudioRole = false;
                StudioRoleControls.IsEnabled = true;
            }
        }

        private sealed record RegistrationRow(RegistrationSummary Request)
        {
            public string Label =>
                $"{Request.DisplayName}, username {Request.Username}";
        }
    }
}
