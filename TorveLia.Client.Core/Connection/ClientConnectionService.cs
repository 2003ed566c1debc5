/*
 * Acts as the client side of a chat server. Account, channel, music, studio and admin calls go
 * over REST using the given HTTPS HttpClient, and a SignalR hub pushes live events and carries
 * channel joins, messages and voice setup. LoginAsync stores the access token and member.
 * AuthorizedRequest attaches that token as a bearer header to each protected request, and
 * ConnectLiveAsync refuses to start without it. The expected order is LoginAsync, then
 * ConnectLiveAsync, then JoinChannelAsync, which records the joined channel and opens an encrypted
 * datagram voice transport through the hub. Reconnects, boots, session revocation, logout and
 * disposal tear that transport down through StopSecureVoice.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Core.Connection;

/// <summary>Handles authentication, channel discovery, and live messaging.</summary>
public sealed class ClientConnectionService : IAsyncDisposable {
    /// <summary>
    /// Relative request paths such as "api/v1/channels" resolve against its BaseAddress.
    /// DisposeAsync disposes it, so this service takes ownership of the client passed in.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null means signed out. Only a successful login sets it; a new login attempt, a login whose
    /// channel fetch throws, and LogoutAsync clear it.
    /// </summary>
    private string? _accessToken;

    /// <summary>
    /// Set by login, by the hub's ProfileChanged push and by ChangeDisplayNameAsync. Its Id decides
    /// whether a received private message gets acknowledged.
    /// </summary>
    public MemberSummary? CurrentMember { get; private set; }
    public event Action? AccountSessionRevoked;
    public event Action<PrivateMessage>? PrivateMessageReceived;
    /// <summary>
    /// When set, its answer alone decides whether a received private message is acknowledged. When
    /// unset, a message is acknowledged only if some handler is subscribed to
    /// PrivateMessageReceived.
    /// </summary>
    public Func<PrivateMessage, bool>? AcceptPrivateMessage { get; set; }
    public event Action<string>? Typing;
    public event Action<string, string>? MusicControlChanged;
    public event Action? RegistrationSubmitted;
    /// <summary>
    /// Assigned only after StartAsync succeeds; while it is non-null, ConnectLiveAsync returns
    /// without building a second connection.
    /// </summary>
    private HubConnection? _chat;
    /// <summary>
    /// Recorded only after the hub join returns. Reconnection uses it to rejoin,
    /// SendVoiceFrameAsync uses it to accept frames, and StartSecureVoiceAsync uses it to drop
    /// voice answers that arrive after the channel changed.
    /// </summary>
    private string? _joinedChannelId;

    /// <summary>
    /// False while no transport exists and also while one exists but has not yet reported ready,
    /// for example during negotiation.
    /// </summary>
    public bool IsVoiceReady => _voiceTransport?.IsReady == true;
    public string? VoiceError { get; private set; }
    /// <summary>
    /// Admits one StartSecureVoiceAsync at a time, so two overlapping joins cannot build transports
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _voiceGate = new(1, 1);
    public event Action<VoiceFrame>? VoiceFrameReceived;
    public event Action<SpeakingState>? SpeakingStateChanged;
    public event Action<string>? VoiceTransportFailed;
    public event Action<string>? LiveConnectionStatusChanged;
    public event Action<ChannelMessage>? ChannelMessageReceived;
    public event Action<ChannelPresence>? ChannelPresenceChanged;
    public event Action? ChannelsChanged;
    public event Action<MemberSummary>? ProfileChanged;
    public event Action<ActivityEvent>? ActivityReceived;
    public event Action<string>? ChannelBooted;
    public event Action<string>? StudioChanged;
    public event Action<StudioMessage>? ProductionMessage;
    /// <summary>
    /// Cleared only through StopSecureVoice's atomic exchange. Readers on other threads take one
    /// snapshot of it rather than reading it twice.
    /// </summary>
    SecureVoiceTransport? _voiceTransport;
    /// <summary>
    /// When supplied, the hub connection gets its HTTP handler from here and is limited to long
    /// polling.
    /// </summary>
    readonly Func<HttpMessageHandler>? _liveHandlerFactory;

    public ClientConnectionService(HttpClient httpClient, Func<HttpMessageHandler>? liveHandlerFactory = null) {
        _httpClient = httpClient;
        _liveHandlerFactory = liveHandlerFactory;
        if (_httpClient.BaseAddress is null || _httpClient.BaseAddress.Scheme != Uri.UriSchemeHttps) {
            throw new ArgumentException("The TorveLia server address must use HTTPS.", nameof(httpClient));
        }
    }

    /// <summary>
    /// Reports only that a token is held locally, not that the server still accepts it.
    /// </summary>
    public bool IsAuthenticated => _accessToken is not null;

    /// <summary>
    /// A 401 or 403 produces an unsuccessful result rather than an exception, and any other
    /// non-success status throws. On success it fetches the channel list, so the returned result
    /// carries both the member and the channels.
    /// </summary>
    public async Task<ClientLoginResult> LoginAsync(
        string username,
        string password,
        string deviceId,
        string deviceName,
        CancellationToken cancellationToken = default) {
        // Clearing the token first means a failed attempt never leaves the previous session's
        // token in place.
        _accessToken = null;
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/auth/login",
            new LoginRequest(username, password, deviceId, deviceName),
            cancellationToken);
        // An unsuccessful result carries no member and an empty channel list.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
            return new ClientLoginResult(false, "The username or password was not accepted.", null, []);
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
            return new ClientLoginResult(false, "Your account is awaiting administrator approval.", null, []);
        }

        response.EnsureSuccessStatusCode();

        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned an empty login response.");

        // The token has to be stored before GetChannelsAsync, because AuthorizedRequest throws
        // when no token is held.
        _accessToken = login.AccessToken;
        CurrentMember = login.Member;
        // If the channel fetch fails, the catch rolls the sign-in back so IsAuthenticated does not
        // report a half-finished login. The bare throw keeps the original exception and stack.
        try {
            var channels = await GetChannelsAsync(cancellationToken);
            return new ClientLoginResult(true, $"Connected as {login.Member.DisplayName}.", login.Member, channels);
        }
        catch {
            _accessToken = null;
            CurrentMember = null;
            throw;
        }
    }

    /// <summary>
    /// A null JSON body yields an empty list instead of null.
    /// </summary>
    public async Task<IReadOnlyList<ChannelSummary>> GetChannelsAsync(CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ChannelSummary[]>(cancellationToken) ?? [];
    }

    public async Task<ChannelMembersResponse> GetChannelMembersAsync(string channelId, CancellationToken cancellationToken = default) {
        // The id is escaped, so "a b" becomes "a%20b" in the path.
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels/" + Uri.EscapeDataString(channelId) + "/members");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ChannelMembersResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned an empty channel response.");
    }

    /// <summary>
    /// Throws if the user is not signed in, and does nothing if a hub connection already exists.
    /// Otherwise it builds the connection, registers every push handler, and starts it.
    /// </summary>
    public async Task ConnectLiveAsync(CancellationToken cancellationToken = default) {
        if (_accessToken is null) {
            throw new InvalidOperationException("Sign in before connecting to live chat.");
        }

        if (_chat is not null) {
            return;
        }

        // Automatic reconnect tries four times, after 0, 2, 5 and 10 seconds. After the fourth
        // failure SignalR stops retrying and raises Closed.
        var builder = new HubConnectionBuilder()
            .WithUrl(new Uri(_httpClient.BaseAddress!, "hubs/chat"), options => {
                // The provider reads the field each time the connection negotiates, so reconnects
                // use whatever token is held at that moment.
                options.AccessTokenProvider = () => Task.FromResult<string?>(_accessToken);
                if (_liveHandlerFactory is not null) {
                    options.HttpMessageHandlerFactory = _ => _liveHandlerFactory();
                    // The custom handler is paired with long polling only; other transports are
                    // not offered in that case.
                    options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                }
            })
            .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)]);
        var chat = builder.Build();

        // Handlers are registered before StartAsync so pushes sent immediately after the
        // connection starts are not missed.
        chat.On<ChannelMessage>("ChannelMessageReceived", message => ChannelMessageReceived?.Invoke(message));
        chat.On<ChannelPresence>("ChannelPresenceChanged", update => ChannelPresenceChanged?.Invoke(update));
        // CurrentMember is replaced before the event is raised, so subscribers that read it see
        // the new profile.
        chat.On<MemberSummary>("ProfileChanged", member => {
            CurrentMember = member;
            ProfileChanged?.Invoke(member);
        });
        chat.On("ChannelsChanged", () => ChannelsChanged?.Invoke());
        chat.On<ActivityEvent>("ActivityReceived", entry => ActivityReceived?.Invoke(entry));
        // Voice is torn down and the joined channel forgotten only when the boot names the channel
        // currently joined. The event is raised for every boot.
        chat.On<string>("ChannelBooted", channelId => {
            if (_joinedChannelId == channelId) {
                StopSecureVoice();
                _joinedChannelId = null;
            }
            ChannelBooted?.Invoke(channelId);
        });
        chat.On<string>("StudioChanged", action => StudioChanged?.Invoke(action));
        chat.On<StudioMessage>("ProductionMessage", message => ProductionMessage?.Invoke(message));
        // Only voice is stopped here; the token and the hub connection stay until the subscriber
        // acts, for example by calling LogoutAsync.
        chat.On("AccountSessionRevoked", () => {
            StopSecureVoice();
            AccountSessionRevoked?.Invoke();
        });
        // The handler asks the predicate, notifies subscribers, then acknowledges by message Id.
        // For example, with no predicate and no subscriber, accepted is false and no
        // acknowledgement is sent. Messages whose RecipientId is not the current member are never
        // acknowledged. If the acknowledgement throws InvalidOperationException, HubException or
        // IOException, the error is ignored; other exceptions propagate out of the handler.
        chat.On<PrivateMessage>("PrivateMessageReceived", async message => {
            // The predicate is evaluated before subscribers run, so a subscriber's side effects
            // cannot change the decision for this message.
            var accepted = AcceptPrivateMessage?.Invoke(message) ?? PrivateMessageReceived is not null;
            PrivateMessageReceived?.Invoke(message);
            if (accepted && message.RecipientId == CurrentMember?.Id) {
                try { await chat.InvokeAsync("AcknowledgePrivateMessage", message.Id); }
                catch (Exception ex) when (ex is InvalidOperationException or HubException or IOException) { }
            }
        });
        chat.On("RegistrationSubmitted", () => RegistrationSubmitted?.Invoke());
        chat.On<string, string>(
            "MusicControl",
            (channel, action) => MusicControlChanged?.Invoke(channel, action));
        chat.On<string>("Typing", member => Typing?.Invoke(member));
        // Each push replaces the transport's source list with that single source. The push is
        // ignored while no transport exists.
        chat.On<VoiceSource>("VoiceSourceChanged",
            source => _voiceTransport?.SetSources([source]));
        chat.On<SpeakingState>(
            "SpeakingStateChanged",
            state => SpeakingStateChanged?.Invoke(state));
        // The voice transport is disposed on every reconnect attempt; rejoining after reconnection
        // builds a new one.
        chat.Reconnecting += _ => {
            StopSecureVoice();
            LiveConnectionStatusChanged?.Invoke("Reconnecting to live chat.");
            return Task.CompletedTask;
        };
        // Rejoining reloads the channel's history, which is discarded here, and restarts voice. If
        // the rejoin throws, the reconnected status is not raised.
        chat.Reconnected += async _ => {
            if (_joinedChannelId is not null) {
                await JoinChannelAsync(_joinedChannelId);
            }
            LiveConnectionStatusChanged?.Invoke("Live chat reconnected.");
        };
        // _chat is not cleared here. RequireChat rejects hub calls afterwards because the state is
        // no longer Connected.
        chat.Closed += _ => { LiveConnectionStatusChanged?.Invoke("Live chat disconnected."); return Task.CompletedTask; };
        // The connection is stored only after a successful start, so a failed start leaves _chat
        // null and a later call can try again.
        await chat.StartAsync(cancellationToken);
        _chat = chat;
        LiveConnectionStatusChanged?.Invoke("Live chat connected.");
    }

    /// <summary>
    /// Returns the channel's history even when voice fails with one of the listed exception types.
    /// In that case VoiceError is set and VoiceTransportFailed is raised instead of throwing.
    /// Cancellation is rethrown after voice is stopped, and unlisted exception types propagate.
    /// </summary>
    public async Task<IReadOnlyList<ChannelMessage>> JoinChannelAsync(
        string channelId, CancellationToken cancellationToken = default) {
        // The previous channel's transport is disposed before the join, so at most one transport
        // is live.
        StopSecureVoice();
        var history = await RequireChat().InvokeAsync<IReadOnlyList<ChannelMessage>>(
            "JoinChannel", channelId, cancellationToken);
        // Set only after the hub accepts the join. If the join throws, this keeps the previous
        // channel id while that channel's voice has already been stopped.
        _joinedChannelId = channelId;
        try { await StartSecureVoiceAsync(channelId, cancellationToken); }
        catch (OperationCanceledException) { StopSecureVoice(); throw; }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException
            or HttpRequestException or HubException or System.Net.Sockets.SocketException
            or System.Security.Cryptography.CryptographicException or ArgumentException or ApplicationException) {
            StopSecureVoice();
            VoiceError = "Encrypted UDP voice could not connect. Chat still works; rejoin the channel to retry.";
            VoiceTransportFailed?.Invoke(VoiceError);
        }
        return history;
    }

    public Task SendChannelMessageAsync(
        string channelId,
        string text,
        CancellationToken cancellationToken = default) {
        // Like every hub call here, this throws InvalidOperationException through RequireChat
        // unless the connection is in the Connected state.
        return RequireChat().InvokeAsync("SendChannelMessage", channelId, text, cancellationToken);
    }

    public Task SendPrivateMessageAsync(string recipientId, string text,
        CancellationToken cancellationToken = default) =>
        RequireChat().InvokeAsync("SendPrivateMessage", recipientId, text, cancellationToken);

    /// <summary>
    /// A null recipientId is passed to the hub unchanged; no cancellation token is accepted.
    /// </summary>
    public Task NotifyTypingAsync(string? recipientId = null) => RequireChat().InvokeAsync("NotifyTyping", recipientId);

    /// <summary>
    /// No cancellation token is used, and a null body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MemberSummary>> GetPeopleAsync() {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/people");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MemberSummary[]>() ?? [];
    }

    /// <summary>
    /// Nothing is awaited: the frame is handed to the transport synchronously and a completed task
    /// is returned. Cancellation is checked only on entry.
    /// </summary>
    public Task SendVoiceFrameAsync(
        string channelId,
        long sequence,
        byte[] opusData,
        CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        // Frames are accepted only for the channel currently joined and only while a transport
        // exists; the comparison is ordinal. A transport still negotiating passes this check.
        // The transport is read once, because a reconnect or boot may clear it on another thread.
        var transport = _voiceTransport;
        if (!string.Equals(channelId, _joinedChannelId, StringComparison.Ordinal) || transport is null) {
            throw new InvalidOperationException("Join the voice channel first.");
        }
        // The sequence number and Opus bytes reach the transport unchanged.
        transport.Send(sequence, opusData);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Under the gate, it creates and publishes the transport, wires its events, and asks the hub
    /// for a datagram answer. It then checks that the channel is still the joined one before
    /// handing the answer to the transport.
    /// </summary>
    private async Task StartSecureVoiceAsync(string channelId, CancellationToken ct) {
        await _voiceGate.WaitAsync(ct);
        try {
            // The transport is published before the hub round trip, so a StopSecureVoice during
            // negotiation can dispose it.
            var voice = _voiceTransport = new SecureVoiceTransport(channelId);
            VoiceError = null;
            voice.FrameReceived += f => VoiceFrameReceived?.Invoke(f);
            // A failure after setup overwrites VoiceError, which is read through the public
            // property.
            voice.Failed += message => { VoiceError = message; VoiceTransportFailed?.Invoke(message); };
            var answer = await RequireChat().InvokeAsync<DatagramVoiceAnswer>("OpenDatagramVoice", channelId, ct);
            // Example: a join to A is waiting for its answer when a join to B records B. When A's
            // answer arrives the ids differ, so A's transport is disposed and AcceptAsync is
            // skipped.
            if (!string.Equals(_joinedChannelId, channelId, StringComparison.Ordinal)) { voice.Dispose(); return; }
            // The voice endpoint's host is taken from the HTTPS server address, so voice goes to
            // the same host name.
            await voice.AcceptAsync(_httpClient.BaseAddress!.DnsSafeHost, answer, ct);
        } finally { _voiceGate.Release(); }
    }
    /// <summary>
    /// The exchange hands each transport to exactly one caller, so overlapping stops dispose it
    /// once. The call does nothing when no transport exists.
    /// </summary>
    private void StopSecureVoice() =>
        Interlocked.Exchange(ref _voiceTransport, null)?.Dispose();

    /// <summary>
    /// Forwards the speaking flag through the hub; it does not check the joined channel locally.
    /// </summary>
    public Task SetSpeakingAsync(
        string channelId,
        bool isSpeaking,
        CancellationToken cancellationToken = default) =>
        RequireChat().InvokeAsync("SetSpeaking", channelId, isSpeaking, cancellationToken);

    /// <summary>
    /// Lists the signed-in account's device sessions; a null body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DeviceSessionSummary>> GetSessionsAsync(CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/auth/sessions");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DeviceSessionSummary[]>(cancellationToken) ?? [];
    }

    /// <summary>
    /// The device id is escaped into the path before the DELETE is sent.
    /// </summary>
    public async Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/auth/sessions/" + Uri.EscapeDataString(deviceId));
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A null body yields an empty list of members.
    /// </summary>
    public async Task<IReadOnlyList<AdminMemberSummary>> GetAdminMembersAsync(CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/admin/members");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AdminMemberSummary[]>(cancellationToken) ?? [];
    }

    /// <summary>
    /// Sends no body and throws on any non-success status.
    /// </summary>
    public async Task RemoveRecoveryTrustAsync() {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/account/trust-recovery");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Throws InvalidDataException when the server returns no credential body.
    /// </summary>
    public async Task<TrustedRecoveryCredential> TrustRecoveryAsync() {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/account/trust-recovery");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TrustedRecoveryCredential>()
            ?? throw new InvalidDataException("No trusted computer credential returned.");
    }

    /// <summary>
    /// No bearer header is attached, so this works while signed out.
    /// </summary>
    public async Task RecoverPasswordAsync(RecoverPasswordRequest recovery) {
        using var response = await _httpClient.PostAsJsonAsync("api/v1/auth/recover-password", recovery);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sent without a bearer header. On failure it tries to read a JSON object's "error" field for
    /// the message, and the status code is attached to the thrown exception. For example, a 400
    /// with {"error":"Name taken"} throws "Name taken", while a non-JSON body falls back to the
    /// generic message.
    /// </summary>
    public async Task<RegistrationReceipt> RegisterAsync(RegistrationRequest registration) {
        using var response = await _httpClient.PostAsJsonAsync("api/v1/auth/register", registration);
        if (!response.IsSuccessStatusCode) {
            string? error = null;
            try { error = (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())?.GetValueOrDefault("error"); }
            catch (System.Text.Json.JsonException) { }
            // A 429 always uses the fixed rate-limit message, even when the body carries an error.
            var message = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                ? "Too many registration attempts. Try again later."
                : error ?? "Registration could not be submitted.";
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<RegistrationReceipt>()
            ?? throw new InvalidDataException("No account request receipt returned.");
    }

    /// <summary>
    /// The token goes in the POST body rather than the path, and a null body becomes a status of
    /// "unavailable".
    /// </summary>
    public async Task<RegistrationStatus> GetRegistrationStatusAsync(string token) {
        using var response = await _httpClient.PostAsJsonAsync("api/v1/auth/registration-status", new RegistrationStatusRequest(token));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RegistrationStatus>() ?? new RegistrationStatus("unavailable");
    }

    public async Task<IReadOnlyList<RegistrationSummary>> GetRegistrationsAsync() {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/admin/registrations");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // A null body yields an empty list of registrations.
        return await response.Content.ReadFromJsonAsync<RegistrationSummary[]>() ?? [];
    }

    /// <summary>
    /// Approval posts to ".../registrations/{id}/approve", while rejection deletes
    /// ".../registrations/{id}" with no suffix.
    /// </summary>
    public async Task ReviewRegistrationAsync(string id, bool approve) {
        using var request = AuthorizedRequest(approve ? HttpMethod.Post : HttpMethod.Delete,
            "api/v1/admin/registrations/" + Uri.EscapeDataString(id) + (approve ? "/approve" : ""));
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Updates CurrentMember from the server's reply without raising ProfileChanged.
    /// </summary>
    public async Task ChangeDisplayNameAsync(string name) {
        using var request = AuthorizedRequest(HttpMethod.Put, "api/v1/account/display-name");
        request.Content = JsonContent.Create(new ChangeDisplayNameRequest(name));
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var member = await response.Content.ReadFromJsonAsync<MemberSummary>();
        // The throw runs before the assignment, so an empty reply leaves the previous
        // CurrentMember in place.
        CurrentMember = member ?? throw new InvalidDataException("Empty profile response.");
    }
    /// <summary>
    /// Sends the new name as a JSON body and returns nothing.
    /// </summary>
    public async Task RenameChannelAsync(string channelId, string name) {
        using var request = AuthorizedRequest(HttpMethod.Put, "api/v1/admin/channels/" + Uri.EscapeDataString(channelId) + "/name");
        request.Content = JsonContent.Create(new RenameChannelRequest(name));
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// The member id is escaped and the update is sent as a JSON body.
    /// </summary>
    public async Task UpdateMemberAsync(string memberId, UpdateMemberRequest update,
        CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Put, "api/v1/admin/members/" + Uri.EscapeDataString(memberId));
        request.Content = JsonContent.Create(update);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteMemberAsync(string memberId, CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/admin/members/" + Uri.EscapeDataString(memberId));
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the channel the server created; an empty reply throws.
    /// </summary>
    public async Task<ChannelSummary> CreateChannelAsync(
        CreateChannelRequest channel,
        CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/admin/channels");
        request.Content = JsonContent.Create(channel);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ChannelSummary>(cancellationToken)
            ?? throw new InvalidDataException("The server returned an empty channel response.");
    }
    /// <summary>
    /// The path ends with a slash, and an empty body throws InvalidDataException.
    /// </summary>
    public async Task<MusicState> GetMusicAsync(string channelId) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels/" + Uri.EscapeDataString(channelId) + "/music/");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MusicState>() ?? throw new InvalidDataException();
    }
    /// <summary>
    /// Unlike the other readers, this returns null when the body is null.
    /// </summary>
    public async Task<MusicLibraryState?> GetMusicLibraryAsync() {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/music-library");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MusicLibraryState>();
    }
    /// <summary>
    /// Any non-success status is replaced by one fixed message that carries no status code.
    /// </summary>
    public async Task QueueLibrarySongAsync(string channelId, string id) {
        using var request = AuthorizedRequest(HttpMethod.Post,
            "api/v1/channels/" + channelId + "/music/library/" + id);
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) {
            throw new HttpRequestException("The stored song could not be queued. It may have expired or the queue may be full.");
        }
    }
    /// <summary>
    /// Any non-success status is replaced by one fixed message that carries no status code.
    /// </summary>
    public async Task DeleteLibrarySongAsync(string id) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/music-library/" + id);
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) {
            throw new HttpRequestException("The song cannot be deleted while playing or queued, or without administrator rights.");
        }
    }
    /// <summary>
    /// A null body yields an empty list of activity entries.
    /// </summary>
    public async Task<IReadOnlyList<ActivityEvent>> GetActivityAsync() {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/activity");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ActivityEvent[]>() ?? [];
    }
    /// <summary>
    /// An empty body throws InvalidDataException.
    /// </summary>
    public async Task<PodcastState> GetPodcastAsync(string channelId) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels/" + channelId + "/podcast/");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PodcastState>() ?? throw new InvalidDataException();
    }
    /// <summary>
    /// On failure the raw response body is included in the exception message along with the status
    /// code.
    /// </summary>
    public async Task PodcastActionAsync(string channelId, PodcastAction action) {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/channels/" + channelId + "/podcast/action");
        request.Content = JsonContent.Create(action);
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) {
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Studio action failed: {body}", null, response.StatusCode);
        }
    }
    /// <summary>
    /// Only the text is meaningful; the first StudioMessage field is sent as an empty string.
    /// </summary>
    public async Task SendProductionMessageAsync(string channelId, string text) {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/channels/" + channelId + "/podcast/production");
        request.Content = JsonContent.Create(new StudioMessage("", text));
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// A null body yields an empty list of recordings.
    /// </summary>
    public async Task<IReadOnlyList<RecordingSummary>> GetRecordingsAsync(string channelId) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels/" + channelId + "/podcast/recordings");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RecordingSummary[]>() ?? [];
    }
    /// <summary>
    /// Reading headers first streams the body into the file instead of buffering it. The file is
    /// created only after a success status, and File.Create overwrites any existing file at the
    /// path.
    /// </summary>
    public async Task DownloadRecordingAsync(string channelId, string id, string path) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/channels/" + channelId + "/podcast/recordings/" + id);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
    }
    /// <summary>
    /// Deletes a recording through the podcast recordings path.
    /// </summary>
    public async Task DeleteRecordingAsync(string channelId, string id) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/channels/" + channelId + "/podcast/recordings/" + id);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// The file name is escaped into a header, so "My Song.mp3" is sent as "My%20Song.mp3".
    /// Disposing the request disposes the StreamContent and the file stream it wraps. A 400 is
    /// reported with the server's "error" field when the body is readable JSON; other failures go
    /// through EnsureSuccessStatusCode.
    /// </summary>
    public async Task UploadSongAsync(string channelId, string path) {
        using var request = AuthorizedRequest(
            HttpMethod.Post,
            "api/v1/channels/" + Uri.EscapeDataString(channelId) + "/music/upload");
        request.Headers.Add("X-Track-Name", Uri.EscapeDataString(Path.GetFileName(path)));
        request.Content = new StreamContent(File.OpenRead(path));
        using var response = await _httpClient.SendAsync(request);
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            string? error = null;
            try { error = (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())?.GetValueOrDefault("error"); }
            catch (System.Text.Json.JsonException) { }
            throw new HttpRequestException(error ?? "The song could not be added.", null, response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Fetches from the track's "source" endpoint, streaming it into a file created only after a
    /// success status.
    /// </summary>
    public async Task DownloadSongAsync(string channelId, string trackId, string path) {
        using var request = AuthorizedRequest(HttpMethod.Get,
            $"api/v1/channels/{Uri.EscapeDataString(channelId)}/music/{trackId}/source");
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
    }
    /// <summary>
    /// Posts the control as a JSON body and throws on any non-success status.
    /// </summary>
    public async Task ControlMusicAsync(string channelId, MusicControl control) {
        using var request = AuthorizedRequest(HttpMethod.Post,
            "api/v1/channels/" + Uri.EscapeDataString(channelId) + "/music/control");
        request.Content = JsonContent.Create(control);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Fetches from the track's "audio" endpoint, streaming it into a file created only after a
    /// success status.
    /// </summary>
    public async Task DownloadDecodedSongAsync(string channelId, string trackId, string path) {
        using var request = AuthorizedRequest(HttpMethod.Get,
            $"api/v1/channels/{channelId}/music/{trackId}/audio");
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
    }
    /// <summary>
    /// Sends a DELETE to the channel's "music/mine" path.
    /// </summary>
    public async Task ClearMyMusicAsync(string channelId) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/channels/" + channelId + "/music/mine");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Posts with no body to the channel's "music/shuffle-mine" path.
    /// </summary>
    public async Task ShuffleMyMusicAsync(string channelId) {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/channels/" + channelId + "/music/shuffle-mine");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Sends a DELETE for one track in the channel's music queue.
    /// </summary>
    public async Task RemoveSongAsync(string channelId, string trackId) {
        using var request = AuthorizedRequest(HttpMethod.Delete,
            "api/v1/channels/" + Uri.EscapeDataString(channelId) + "/music/" + trackId);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// The direction integer goes into the path as written, so -1 produces ".../move/-1".
    /// </summary>
    public async Task MoveSongAsync(string channelId, string trackId, int direction) {
        using var request = AuthorizedRequest(HttpMethod.Put,
            $"api/v1/channels/{channelId}/music/{trackId}/move/{direction}");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes the channel through the admin path with the id escaped.
    /// </summary>
    public async Task DeleteChannelAsync(
        string channelId,
        CancellationToken cancellationToken = default) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/admin/channels/" + Uri.EscapeDataString(channelId));
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The count goes into the path as written, so 2 produces ".../audio/2".
    /// </summary>
    public async Task SetChannelAudioAsync(string channelId, int channels) {
        using var request = AuthorizedRequest(HttpMethod.Put, $"api/v1/admin/channels/{channelId}/audio/{channels}");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Both calls post a JSON body through ModerateAsync: a boot names the channel, and a ban names
    /// the duration string.
    /// </summary>
    public Task BootMemberAsync(string memberId, string channelId) => ModerateAsync("api/v1/admin/members/" + memberId + "/boot", new BootMemberRequest(channelId));
    public Task BanMemberAsync(string memberId, string duration) => ModerateAsync("api/v1/admin/members/" + memberId + "/ban", new BanMemberRequest(duration));

    /// <summary>
    /// Shared by boot and ban: it posts the body as JSON and throws on any non-success status.
    /// </summary>
    private async Task ModerateAsync<T>(string path, T body) {
        using var request = AuthorizedRequest(HttpMethod.Post, path);
        request.Content = JsonContent.Create(body);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes at the same ".../ban" path that BanMemberAsync posts to.
    /// </summary>
    public async Task UnbanMemberAsync(string memberId) {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/admin/members/" + memberId + "/ban");
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A 404 is returned as null instead of throwing; other failures throw.
    /// </summary>
    public async Task<MemberIpStatus?> GetMemberIpAsync(string memberId) {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/owner/members/" + memberId + "/ip");
        using var response = await _httpClient.SendAsync(request);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MemberIpStatus>();
    }

    /// <summary>
    /// Does nothing when already signed out. A 204 or 401 from the server counts as done, and any
    /// other failure throws. Even then, the finally block still closes the hub, stops voice and
    /// clears the local session.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default) {
        if (_accessToken is null) {
            return;
        }

        try {
            using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/auth/logout");
            // The logout request is sent with an explicitly empty body.
            request.Content = new ByteArrayContent([]);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent
                && response.StatusCode != System.Net.HttpStatusCode.Unauthorized) {
                response.EnsureSuccessStatusCode();
            }
        }
        finally {
            // The hub connection is disposed and forgotten, so a later ConnectLiveAsync builds a
            // fresh connection.
            if (_chat is not null) {
                await _chat.DisposeAsync();
                _chat = null;
            }
            StopSecureVoice();
            _joinedChannelId = null;
            _accessToken = null;
            CurrentMember = null;
        }
    }

    /// <summary>
    /// Tears down voice, the hub connection and the HttpClient without calling the logout endpoint.
    /// </summary>
    public async ValueTask DisposeAsync() {
        StopSecureVoice();
        if (_chat is not null) await _chat.DisposeAsync();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Only the Connected state passes, so calls made while reconnecting or after closing throw
    /// InvalidOperationException.
    /// </summary>
    private HubConnection RequireChat() => _chat is { State: HubConnectionState.Connected }
        ? _chat
        : throw new InvalidOperationException("Live chat is not connected.");

    /// <summary>
    /// Each call builds a new message that the caller disposes. The token is copied into the header
    /// when the message is created, so a later sign-out does not alter a request already built.
    /// </summary>
    private HttpRequestMessage AuthorizedRequest(HttpMethod method, string path) {
        if (_accessToken is null) {
            throw new InvalidOperationException("Sign in before requesting protected server information.");
        }

        return new HttpRequestMessage(method, path) {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken) }
        };
    }
}
