namespace CombatStats.Collect;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CombatStats.Model;
using CombatStats.Net;

/// <summary>Translate live damage and status hooks into normalized combat observations.</summary>
internal sealed class DamageCollector
{
    internal sealed class Source
    {
        internal long Id;
        internal string Name = "";
        internal string Pet = "";
    }

    internal sealed class DamageState
    {
        internal float Health;
        internal bool Valid;
        internal float[] Raw;
    }

    internal sealed class DotState
    {
        internal float Before;
        internal float Amount;
        internal int Kind;
    }

    internal sealed class RpcContext
    {
        internal Character Target;
        internal HitData Hit;
    }

    private sealed class EffectKinds
    {
        internal readonly HashSet<int> Values = [];
    }

    private sealed class Tracked
    {
        internal Character Character;
        internal bool Reported;
        internal long Actor;
        internal double Sent;
    }

    private static readonly AccessTools.FieldRef<StatusEffect, Character> EffectCharacter =
        AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
    private static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
    private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
    private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonLeft = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
    private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
    private readonly Dictionary<string, Tracked> tracked = [];
    private readonly ConditionalWeakTable<Character, Source> petOwners = new();
    private readonly ConditionalWeakTable<StatusEffect, EffectKinds> effectKinds = new();
    internal static RpcContext CurrentHit;
    internal static StatusEffect CurrentEffect;

    /// <summary>The local player's ID, or zero without a local player.</summary>
    internal static long LocalId()
    {
        return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
    }

    /// <summary>The stable identity shared by all clients.</summary>
    internal static string Key(Character character)
    {
        return character.GetZDOID().ToString();
    }

    /// <summary>The display name, which does not have to be unique in Valheim.</summary>
    internal static string Name(Character character)
    {
        return character is Player player ? player.GetPlayerName() : character.m_name;
    }

    /// <summary>Synthetic hits run on one or more peers; only the authority may record and broadcast them.</summary>
    internal static bool Owns(Character character)
    {
        return character && character.IsOwner();
    }

    private Source Actor(Character actor)
    {
        if (!actor) return new();
        if (actor is Player player) return new() { Id = player.GetPlayerID(), Name = player.GetPlayerName() };
        if (!actor.IsTamed()) return new();
        var monster = actor.GetBaseAI() as MonsterAI;
        var target = monster ? monster.GetFollowTarget() : null;
        var owner = target ? target.GetComponent<Player>() : null;
        if (owner)
        {
            var value = new Source { Id = owner.GetPlayerID(), Name = owner.GetPlayerName(), Pet = Name(actor) };
            petOwners.Remove(actor);
            petOwners.Add(actor, value);
            return value;
        }
        if (petOwners.TryGetValue(actor, out var known)) return known;
        var view = actor.GetComponent<ZNetView>();
        var name = view && view.IsValid() ? view.GetZDO().GetString("follow") : "";
        if (Plugin.Sync.FindPlayer(name) is { } named)
        {
            named.Pet = Name(actor);
            petOwners.Add(actor, named);
            return named;
        }
        return new Source { Id = Combatant.UnownedPetId((uint)Key(actor).GetStableHashCode()), Name = Name(actor), Pet = Name(actor) };
    }

    private Observation Create(Character target, HitData hit)
    {
        if (!Owns(target) || !target.IsPlayer() && target.IsTamed()) return null;
        var attacker = hit?.GetAttacker();
        if (attacker && attacker.IsPlayer() && target.IsPlayer()) return null;
        var actor = Actor(attacker);
        if (!attacker && hit != null && !hit.m_attacker.IsNone() && Plugin.Sync.FindCharacter(hit.m_attacker.ToString()) is { } recipient) actor = recipient;
        var location = target.transform.position;
        var report = new Observation { Time = FightSync.Now, Target = Key(target), TargetName = Name(target),
            Actor = actor.Id, ActorName = actor.Name, Pet = actor.Pet, Skill = SkillOf(hit, attacker), Victim = target is Player recipientPlayer ? recipientPlayer.GetPlayerID() : 0,
            X = location.x, Y = location.y, Z = location.z, Boss = target.IsBoss() };
        if (!target.IsPlayer()) Track(report.Target, target);
        else if (attacker && !attacker.IsPlayer() && !attacker.IsTamed())
        {
            report.Enemy = Key(attacker);
            report.EnemyName = Name(attacker);
            report.Boss = attacker.IsBoss();
            if (attacker.IsOwner()) Track(report.Enemy, attacker);
        }
        return report;
    }

    private static string SkillOf(HitData hit, Character attacker)
    {
        if (hit == null) return "Other";
        if (hit.m_skill != Skills.SkillType.None) return hit.m_skill.ToString();
        return attacker && !attacker.IsPlayer() ? "Creature attack" : "Other";
    }

    private void Track(string key, Character character)
    {
        if (!tracked.TryGetValue(key, out var value) || value.Character != character) tracked[key] = new() { Character = character };
    }

    internal void Activity(Character target, HitData hit)
    {
        if (!target || target.IsDead() || target.IsTeleporting() || hit == null) return;
        var report = Create(target, hit);
        if (report == null || report.Actor == 0 && report.Enemy.Length == 0) return;
        report.Kind = ObservationKind.Activity;
        Plugin.Sync.Queue(report);
    }

    internal void TrackAttacker(Character target, HitData hit)
    {
        if (!target || hit == null || !target.IsPlayer() && !target.IsTamed()) return;
        var attacker = hit.GetAttacker();
        if (attacker && !attacker.IsPlayer() && !attacker.IsTamed() && attacker.IsOwner()) Track(Key(attacker), attacker);
    }

    internal void Applied(Character target, HitData hit, DamageState state)
    {
        if (!state.Valid || hit == null) return;
        var report = Create(target, hit);
        if (report == null) return;
        var values = Values(hit);
        var requested = values.Sum();
        if (requested <= 0.1f) return;
        var actual = Math.Min(requested, Math.Max(0, state.Health));
        var scale = actual / requested;
        for (var i = 0; i < values.Length; i++) values[i] *= scale;
        report.Kind = ObservationKind.Damage;
        report.Amounts = values;
        report.Overkill = requested - actual;
        report.Periodic = CurrentEffect is SE_Burning or SE_Poison;
        if (report.Actor == 0 && report.Victim == 0 && !report.Periodic) return;
        if (report.Periodic) report.Consumed = state.Raw;
        Plugin.Sync.Queue(report);
    }

    internal void Death(Character target)
    {
        var report = Create(target, null);
        if (report == null) return;
        report.Kind = ObservationKind.Death;
        Plugin.Sync.Queue(report);
        tracked.Remove(report.Target);
    }

    /// <summary>Report healing received by the locally owned player.</summary>
    internal void Healed(Character target, float before)
    {
        if (!Owns(target) || target is not Player player) return;
        var health = target.GetHealth() - before;
        if (health <= 0) return;
        var report = Create(target, null);
        report.Kind = ObservationKind.Healing;
        report.ActorName = player.GetPlayerName();
        report.Amounts[10] = health;
        Plugin.Sync.Queue(report);
    }

    private Source EngagedActor(Character target)
    {
        var ai = target.GetBaseAI();
        if (!ai || !ai.IsAlerted()) return null;
        var line = ai is AnimalAI animal ? AnimalTarget(animal) : ai.GetTargetCreature();
        if (!line || line.IsDead()) return null;
        var actor = Actor(line);
        return actor.Id != 0 ? actor : null;
    }

    /// <summary>Hostiles initiate most fights without damaging the party first.</summary>
    internal void Engagement()
    {
        foreach (var target in Character.GetAllCharacters())
        {
            if (!Owns(target) || target.IsPlayer() || target.IsTamed() || target.IsDead()) continue;
            var key = Key(target);
            if (!tracked.ContainsKey(key) && EngagedActor(target) != null) Track(key, target);
        }
        var now = FightSync.Now;
        foreach (var entry in tracked.ToList())
        {
            var target = entry.Value.Character;
            if (!Owns(target) || target.IsTamed()) tracked.Remove(entry.Key);
            else if (target.IsDead()) Death(target);
            else
            {
                var actor = EngagedActor(target);
                var actorId = actor?.Id ?? 0;
                if (!entry.Value.Reported || actorId != entry.Value.Actor || now - entry.Value.Sent >= 1)
                {
                    entry.Value.Reported = true;
                    entry.Value.Actor = actorId;
                    entry.Value.Sent = now;
                    var report = Create(target, null);
                    report.Kind = ObservationKind.Engagement;
                    report.Actor = actorId;
                    report.ActorName = actor?.Name ?? "";
                    report.Engaged = actor != null;
                    Plugin.Sync.Queue(report);
                    if (!report.Engaged) tracked.Remove(entry.Key);
                }
            }
        }
    }

    internal DotState BeforeDot(StatusEffect effect, float amount, int kind)
    {
        return new DotState { Before = Remaining(effect, kind), Amount = amount, Kind = kind };
    }

    private static float Remaining(StatusEffect effect, int kind)
    {
        return effect is SE_Poison poison ? PoisonLeft(poison) : kind == 5 ? FireLeft((SE_Burning)effect) : SpiritLeft((SE_Burning)effect);
    }

    internal void AddedDot(StatusEffect effect, DotState state, bool accepted)
    {
        var character = EffectCharacter(effect);
        if (!accepted || !Owns(character)) return;
        var hit = CurrentHit is { } current && current.Target == character ? current.Hit : null;
        var report = Create(character, hit);
        if (report == null) return;
        report.Kind = ObservationKind.DotAdded;
        report.DotKind = state.Kind;
        report.DotBefore = state.Before;
        report.ReplaceDot = effect is SE_Poison;
        report.DotAmount = report.ReplaceDot ? Remaining(effect, state.Kind) : Math.Max(0, Remaining(effect, state.Kind) - state.Before);
        effectKinds.GetOrCreateValue(effect).Values.Add(state.Kind);
        Plugin.Sync.Queue(report);
    }

    internal void RemovedDot(StatusEffect effect)
    {
        if (!effect || !effectKinds.TryGetValue(effect, out var kinds)) return;
        var character = EffectCharacter(effect);
        foreach (var kind in kinds.Values)
        {
            var report = Create(character, null);
            if (report == null) continue;
            report.Kind = ObservationKind.DotCleared;
            report.DotKind = kind;
            Plugin.Sync.Queue(report);
        }
        effectKinds.Remove(effect);
    }

    internal void Clear() => tracked.Clear();

    internal static float[] Values(HitData hit)
    {
        var d = hit.m_damage;
        float[] values =
        [
            d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost,
            d.m_lightning, d.m_poison, d.m_spirit, Math.Max(0, d.m_damage) + Math.Max(0, d.m_nonPlayer)
        ];
        return values.Select(x => Math.Max(0, x)).ToArray();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class ObserveOutgoing
{
    private static void Prefix(Character __instance, HitData hit)
    {
        Plugin.Collector.TrackAttacker(__instance, hit);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class ObserveContact
{
    private static void Prefix(Character __instance, HitData hit, out DamageCollector.RpcContext __state)
    {
        __state = DamageCollector.CurrentHit;
        if (!DamageCollector.Owns(__instance)) return;
        DamageCollector.CurrentHit = new() { Target = __instance, Hit = hit };
        Plugin.Collector.Activity(__instance, hit);
    }

    private static void Finalizer(DamageCollector.RpcContext __state)
    {
        DamageCollector.CurrentHit = __state;
    }
}
