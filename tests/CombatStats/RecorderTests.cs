using System.Linq;
using CombatStats.Model;
using CombatStats.Stats;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.CombatStats;

public class RecorderTests
{
    long sequence;

    Observation Hit(ObservationKind kind, double time, long actor = 7, string target = "1:5", float amount = 30, float x = 0)
    {
        var hit = new Observation { Kind = kind, Time = time, Sequence = ++sequence, Actor = actor, ActorName = actor == 0 ? "" : "Ann",
            Target = target, TargetName = "Boar", X = x, Skill = "Swords" };
        hit.Amounts[1] = kind == ObservationKind.Damage ? amount : 0;
        return hit;
    }

    Observation PlayerHurt(ObservationKind kind, double time, long victim = 7)
    {
        var hit = Hit(kind, time, actor: 0, target: "2:1", amount: 20);
        hit.Victim = victim;
        hit.TargetName = "Ann";
        hit.Enemy = "1:9";
        hit.EnemyName = "Troll";
        return hit;
    }

    [Fact]
    public void HitsFoundAFightThatClosesAsKilledAfterTheGraceTime()
    {
        var recorder = new EncounterRecorder();
        recorder.Receive(1, [Hit(ObservationKind.Damage, 100), Hit(ObservationKind.Damage, 100.5, amount: 12)], 100.5);
        var fight = Assert.Single(recorder.Fights);
        Assert.Equal("Boar", fight.Name);
        Assert.Equal(42, fight.Damage[7].Total);
        Assert.Equal(2, fight.Damage[7].Hits);

        recorder.Receive(1, [Hit(ObservationKind.Death, 101, actor: 0)], 101);
        recorder.Tick(110);
        Assert.True(fight.Active);
        recorder.Tick(111.5);
        Assert.Equal("Killed", fight.Result);
        Assert.Equal(101, fight.End);
        Assert.Null(fight.ExitReason);
    }

    [Fact]
    public void AHitThatDoesNoDamageStillFoundsAFight()
    {
        var recorder = new EncounterRecorder();
        recorder.Receive(1, [Hit(ObservationKind.Activity, 100)], 100);
        Assert.Equal(7, Assert.Single(Assert.Single(recorder.Fights).Participants).Key);
    }

    [Fact]
    public void SilenceClosesAFightAsDisengagedOrInterrupted()
    {
        var quiet = new EncounterRecorder();
        quiet.Receive(1, [Hit(ObservationKind.Damage, 100)], 100);
        quiet.Tick(109.9);
        Assert.True(quiet.Fights[0].Active);
        quiet.Tick(110);
        Assert.Equal("Disengaged", quiet.Fights[0].Result);
        Assert.Equal((100.0, 110.0), (quiet.Fights[0].End, quiet.Fights[0].ClosedAt));

        var stale = new EncounterRecorder();
        var engaged = Hit(ObservationKind.Engagement, 101);
        engaged.Engaged = true;
        stale.Receive(1, [Hit(ObservationKind.Damage, 100), engaged], 101);
        stale.Tick(111);
        Assert.Equal("Interrupted", stale.Fights[0].Result);
    }

    [Fact]
    public void EveryPlayerDeadWithoutRespawnIsAWipeAndALateRespawnIsNot()
    {
        var recorder = new EncounterRecorder();
        recorder.Receive(1, [PlayerHurt(ObservationKind.Damage, 100), PlayerHurt(ObservationKind.Death, 101)], 101);
        var fight = Assert.Single(recorder.Fights);
        Assert.Equal(20, fight.Taken[7].Targets["Troll"]);
        recorder.Tick(111);
        Assert.Equal("Wipe", fight.Result);

        var spawn = new Observation { Kind = ObservationKind.Spawn, Sequence = ++sequence, Time = 105, Victim = 7, Target = "2:1" };
        recorder.Receive(1, [spawn], 111);
        Assert.Equal("Disengaged", fight.Result);
    }

    [Fact]
    public void AHitBetweenTwoFightsMergesThemIntoTheOlder()
    {
        var recorder = new EncounterRecorder();
        recorder.Receive(1, [Hit(ObservationKind.Damage, 100, target: "1:5")], 100);
        recorder.Receive(1, [Hit(ObservationKind.Damage, 101, actor: 8, target: "1:6", x: 150)], 101);
        Assert.Equal(2, recorder.Fights.Count);
        var (older, newer) = (recorder.Fights[0].Id, recorder.Fights[1].Id);

        recorder.Receive(1, [Hit(ObservationKind.Damage, 102, target: "1:7", x: 75)], 102);
        var fight = Assert.Single(recorder.Fights);
        Assert.Equal(older, fight.Id);
        Assert.Equal(older, recorder.Redirects[newer]);
        Assert.Equal(new long[] { 7, 8 }, fight.Damage.Keys.OrderBy(x => x));
        Assert.Equal(60, fight.Damage[7].Total);
    }

    [Fact]
    public void StaleFutureAndRepeatedReportsAreRefused()
    {
        var recorder = new EncounterRecorder();
        var first = Hit(ObservationKind.Damage, 100);
        var again = Hit(ObservationKind.Damage, 100);
        again.Sequence = first.Sequence;
        var invalid = Hit(ObservationKind.Damage, 100);
        invalid.Amounts[0] = float.NaN;
        Assert.Equal(1, recorder.Receive(1, [first, again, Hit(ObservationKind.Damage, 39), Hit(ObservationKind.Damage, 102.5), invalid], 100));
        Assert.Equal(30, recorder.Fights[0].Damage[7].Total);
        // Another peer's sequence numbers are its own.
        Assert.Equal(1, recorder.Receive(2, [again], 100));
    }

    [Fact]
    public void BurningTicksAreSplitBetweenThePlayersWhoSetTheFire()
    {
        var recorder = new EncounterRecorder();
        Observation Dot(long actor, float amount, float before)
        {
            var dot = Hit(ObservationKind.DotAdded, 100, actor);
            (dot.DotKind, dot.DotAmount, dot.DotBefore) = (DamageKinds.Fire, amount, before);
            return dot;
        }
        var tick = Hit(ObservationKind.Damage, 101, actor: 0, amount: 0);
        tick.Periodic = true;
        tick.Amounts[DamageKinds.Fire] = tick.Consumed[DamageKinds.Fire] = 8;
        recorder.Receive(1, [Dot(7, 30, 0), Dot(8, 10, 30), tick], 101);

        var rows = Assert.Single(recorder.Fights).Damage;
        Assert.Equal(6, rows[7].ByKind[DamageKinds.Fire], 3);
        Assert.Equal(2, rows[8].ByKind[DamageKinds.Fire], 3);
        Assert.Equal(1, rows[8].Ticks);
        Assert.Equal(2, rows[8].Skills["Damage over time"], 3);
    }
}
