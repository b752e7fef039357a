using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Sync;
using MelraNo.Core.Hands;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class SyncTests(StandIn server)
{
    /// <summary>The local database side of the sync, in memory.</summary>
    private sealed class Local : ISyncSnapshotSource, ISyncSnapshotSink
    {
        public List<SyncContextSnapshot> Contexts = [], External = [];
        public List<SyncPlayer> Opponents = [];
        public List<CloudNote> Notes = [];
        public List<BankrollMovementRow> Movements = [];

        public IReadOnlyList<SyncContextSnapshot> ReadCounterContexts() => Contexts;
        public IReadOnlySet<string> ReadHeroPlayerKeys() => new HashSet<string>();
        public IReadOnlyList<CloudNote> ReadLocalNotes() => Notes;
        public IReadOnlyList<BankrollMovementRow> ReadBankrollMovements() => Movements;
        public IReadOnlyList<BankrollSnapshotRow> ReadBankrollSnapshots() => [];
        public void ReplaceExternal(IReadOnlyList<SyncContextSnapshot> external) => External = external.ToList();
        public void UpsertCloudOpponents(IReadOnlyList<SyncPlayer> opponents) => Opponents.AddRange(opponents);
        public void ApplyCloudNotes(IReadOnlyList<CloudNote> cloudNotes) => Notes.AddRange(cloudNotes);
        public void ApplyCloudBankroll(IReadOnlyList<BankrollMovementRow> movements, IReadOnlyList<BankrollSnapshotRow> snapshots) => Movements.AddRange(movements);
    }

    private ServiceProvider Device(Local local) => server.Services(more: s => s
        .AddSingleton<ISyncSnapshotSource>(local).AddSingleton<ISyncSnapshotSink>(local).AddSingleton(new StatsRebuildStatus()));

    private static SyncContextSnapshot Villain(long num, long den)
    {
        HandFormat.TryParse("cash.nlhe.6", out var format);
        return new(ContextKey.ForOpponents(format!), [new SyncPlayer("pokerstars.it", "Villain", "villain", false, null,
            new Dictionary<string, SyncCounter> { ["VPIP"] = new(num, den) })]);
    }

    [Fact]
    public async Task Push_then_pull_brings_one_devices_counters_notes_and_bankroll_to_the_other_until_it_claims()
    {
        var a = new Local { Contexts = [Villain(3, 10)] };
        a.Notes.Add(new CloudNote("pokerstars.it", "villain", "Villain", "calls too much", "2026-12-01T10:00:00Z"));
        a.Movements.Add(new BankrollMovementRow("m-1", "pokerstars.it", "deposit", 5000, "EUR", "2026-12-01T10:00:00Z",
            null, "2026-12-01T10:00:00Z", "2026-12-01T10:00:00Z", null));
        using var deviceA = Device(a);
        var email = (await server.SignedInAsync(deviceA)).Current!.Email;
        var first = await deviceA.GetRequiredService<SyncOrchestrator>().LoginSyncAsync("device-a");
        Assert.Equal(new SyncRunResult.Ok(1, 1), first.Push);
        Assert.IsType<SyncRunResult.Ok>(first.Pull);

        var b = new Local();
        using var deviceB = Device(b);
        await deviceB.GetRequiredService<AuthService>().LoginAsync(email, StandIn.Password);
        var second = await deviceB.GetRequiredService<SyncOrchestrator>().LoginSyncAsync("device-b");
        Assert.IsType<SyncRunResult.Ok>(second.Pull);
        Assert.Equal(new SyncCounter(3, 10), b.External.Single().Players.Single().Counters["VPIP"]);
        Assert.Equal("villain", b.Opponents.Single().NicknameNorm);
        Assert.Equal("calls too much", b.Notes.Single().Note);
        Assert.Equal(5000, b.Movements.Single().AmountCents);

        // Device B claimed the account: device A can no longer push.
        a.Contexts = [Villain(4, 12)];
        var third = await deviceA.GetRequiredService<SyncOrchestrator>().ForceSyncAsync("device-a");
        Assert.IsType<SyncRunResult.DeviceNotActive>(third.Push);
        Assert.Null(third.Pull);
    }
}
