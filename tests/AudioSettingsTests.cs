/*
 * Checks the client's local audio settings: range checks on per-member preferences, and three JSON
 * stores that write to a path and are read back by a new instance. It also covers the helpers that
 * serialize device changes and that decide when a microphone failure falls back. Stores get paths
 * in nested folders under a TempFolder, so saving must create missing directories.
 * AudioSettingsTransition runs a stop step and then an apply step for each change, one change at a
 * time. MicrophoneStartup hands device failures to a fallback and rethrows everything else.
 */
using System.Runtime.InteropServices;
using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

public sealed class AudioSettingsTests
{
    [Fact]
    public void MemberPreferenceRangesAreEnforcedAndTheIdTrimmed()
    {
        var edge = new MemberAudioPreference { MemberId = " alice ", VolumePercent = 200, BalancePercent = -100 };

        // Validate returns a trimmed copy, and the record it was called on keeps its spaces.
        Assert.Equal("alice", edge.Validate().MemberId);
        Assert.Equal(" alice ", edge.MemberId);
        // Both ends of each range pass: volume 0 and 200, balance -100 and 100.
        Assert.Equal(0, (edge with { VolumePercent = 0, BalancePercent = 100 }).Validate().VolumePercent);
        // One step past any end, such as volume 201 or balance -101, throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => (edge with { VolumePercent = -1 }).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => (edge with { VolumePercent = 201 }).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => (edge with { BalancePercent = -101 }).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => (edge with { BalancePercent = 101 }).Validate());
        Assert.Throws<ArgumentException>(() => (edge with { MemberId = " " }).Validate());
    }

    [Fact]
    public async Task MemberPreferencesAreSavedPerMemberAndReadBack()
    {
        using var folder = new TempFolder();
        var path = folder.File("nested", "members.json");
        var store = new JsonMemberAudioPreferenceStore(path);
        // The first save creates the nested folder, and the ID is stored trimmed, as the read-back
        // under alice shows.
        await store.SaveAsync(new() { MemberId = " alice ", VolumePercent = 150, BalancePercent = -20, NormalizeVolume = true });
        await store.SaveAsync(new() { MemberId = "bob", IsPersonallyMuted = true });

        // A second store on the same path shows the values come from the file, not from memory.
        var reopened = new JsonMemberAudioPreferenceStore(path);
        Assert.Equal(new() { MemberId = "alice", VolumePercent = 150, BalancePercent = -20, NormalizeVolume = true }, await reopened.GetAsync(" alice"));
        Assert.True((await reopened.GetAsync("bob")).IsPersonallyMuted);
        // IDs are case-sensitive; an unknown member gets the defaults under its trimmed ID.
        Assert.Equal(new MemberAudioPreference { MemberId = "Bob" }, await reopened.GetAsync(" Bob "));
        await Assert.ThrowsAsync<ArgumentException>(() => reopened.GetAsync(" "));
        // A failed validation writes nothing, so carol still reads back the default volume of 100.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => reopened.SaveAsync(new() { MemberId = "carol", VolumePercent = 201 }));
        Assert.Equal(100, (await reopened.GetAsync("carol")).VolumePercent);
    }

    [Fact]
    public async Task DeviceSettingsDefaultWhenMissingAndRoundTrip()
    {
        using var folder = new TempFolder();
        var path = folder.File("nested", "audio-devices.json");
        var store = new JsonAudioDevicePreferenceStore(path);
        // A missing file yields defaults with both device IDs null rather than an error.
        Assert.Equal(new AudioDevicePreference(null, null), await store.GetAsync());

        var chosen = new AudioDevicePreference("mic-1", "speaker-2", 80, 30, true, 5, true, false, 150, 2, false, true, 20, false);
        await store.SaveAsync(chosen);

        Assert.Equal(chosen, await new JsonAudioDevicePreferenceStore(path).GetAsync());
        // A file holding the JSON literal null also falls back to defaults instead of returning
        // null.
        File.WriteAllText(path, "null");
        Assert.Equal(new AudioDevicePreference(null, null), await store.GetAsync());
    }

    [Fact]
    public async Task ProfilesNeedAValidNameAndReplaceTheSameNameInAnyCase()
    {
        using var folder = new TempFolder();
        var store = new AudioProfileStore(folder.File("profiles", "audio-profiles.json"));
        var quiet = new AudioDevicePreference(null, null, VoiceVolume: 40);
        var loud = new AudioDevicePreference(null, null, VoiceVolume: 180);
        Assert.Empty(await store.GetAsync());

        // Names are trimmed and compared without case, so Night replaces night and takes its newer
        // casing and loud volume. The list comes back Day before Night, although Night was saved
        // first.
        await store.SaveAsync(new(" night ", quiet));
        await store.SaveAsync(new("Night", loud));
        await store.SaveAsync(new("Day", loud));

        Assert.Equal([new("Day", loud), new("Night", loud)], await store.GetAsync());
        // Blank names, 61-character names and names with a line break throw. A 60-character name
        // is accepted, which makes three profiles.
        foreach (var name in new[] { " ", new string('x', 61), "bad\nname" })
            await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new(name, quiet)));
        await store.SaveAsync(new(new string('x', 60), quiet));
        Assert.Equal(3, (await store.GetAsync()).Count);
    }

    [Fact]
    public async Task ASettingsChangeStopsBeforeApplyingAndRunsOneAtATime()
    {
        var transition = new AudioSettingsTransition();
        List<string> steps = [];
        var release = new TaskCompletionSource();

        // The first stop records IsChanging and then blocks on release, holding the gate.
        var first = transition.ApplyAsync(async () => { steps.Add($"stop 1 {transition.IsChanging}"); await release.Task; },
            () => { steps.Add("apply 1"); return Task.CompletedTask; });
        var second = transition.ApplyAsync(() => { steps.Add("stop 2"); return Task.CompletedTask; },
            () => { steps.Add($"apply 2 {transition.IsChanging}"); return Task.CompletedTask; });
        // Only the first stop has run, because the second change waits until the first finishes
        // both of its steps.
        Assert.Equal(["stop 1 True"], steps);
        release.SetResult();
        // WaitAsync bounds the wait, so a stuck gate fails the test instead of hanging it.
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10));

        // Each change runs stop then apply without interleaving. The flag reads true inside the
        // callbacks and false once both changes finish.
        Assert.Equal(["stop 1 True", "apply 1", "stop 2", "apply 2 True"], steps);
        Assert.False(transition.IsChanging);
    }

    [Fact]
    public async Task AFailedSettingsChangeClearsTheFlagAndSkipsApply()
    {
        var transition = new AudioSettingsTransition();
        var applied = false;

        // A throwing stop propagates its exception, and apply never runs.
        await Assert.ThrowsAsync<IOException>(() => transition.ApplyAsync(
            () => throw new IOException("device gone"), () => { applied = true; return Task.CompletedTask; }));

        Assert.False(applied);
        Assert.False(transition.IsChanging);
        // The gate was released, so the next change runs.
        await transition.ApplyAsync(() => Task.CompletedTask, () => { applied = true; return Task.CompletedTask; })
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(applied);
    }

    [Fact]
    public async Task OnlyDeviceFailuresFallBack()
    {
        List<Exception> handled = [];
        Task Fallback(Exception error) { handled.Add(error); return Task.CompletedTask; }

        // A start that does not throw returns false and calls no fallback.
        Assert.False(await MicrophoneStartup.StartAsync(() => { }, Fallback));
        Exception[] deviceFailures = [new InvalidOperationException(), new COMException(), new NotSupportedException(),
            new ArgumentException(), new IOException(), new UnauthorizedAccessException()];
        // Each of these six exception types is handed to the fallback and reported as true.
        foreach (var failure in deviceFailures)
            Assert.True(await MicrophoneStartup.StartAsync(() => throw failure, Fallback));
        // A null reference and a cancellation are not device failures, so they propagate. With a
        // null fallback, the IOException itself surfaces.
        await Assert.ThrowsAsync<NullReferenceException>(() => MicrophoneStartup.StartAsync(() => throw new NullReferenceException(), Fallback));
        await Assert.ThrowsAsync<OperationCanceledException>(() => MicrophoneStartup.StartAsync(() => throw new OperationCanceledException(), Fallback));
        await Assert.ThrowsAsync<IOException>(() => MicrophoneStartup.StartAsync(() => throw new IOException(), null!));
        // Only the six device failures reached the fallback, in the order they were thrown.
        Assert.Equal(deviceFailures, handled);
    }
}
