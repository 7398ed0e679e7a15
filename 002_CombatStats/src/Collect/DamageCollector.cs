/*
 * Records combat on this client for fight statistics and turns each event into an Observation
 * queued with Plugin.Sync. The Harmony patches at the end feed one shared DamageCollector: contact
 * hits, health writes inside ApplyDamage, deaths, heals, and burning or poison stacks each call
 * one of its methods. The patches keep three static fields set while a game call is running, the
 * hit being received and the status effect ticking, so that later calls in the same frame can
 * attribute damage. Engagement is called from elsewhere to report which creatures are fighting
 * whom. It relies on the tracked table that hits and deaths keep up to date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using CombatStats.Model;
using CombatStats.Net;
using HarmonyLib;
using UnityEngine;

namespace CombatStats.Collect
{
    internal sealed partial class DamageCollector
    {
        /// <summary>
        /// Set by ObserveContact for the length of an RPC_Damage call, so that a damage-over-time
        /// effect added during that call can be credited to this hit's attacker.
        /// </summary>
        internal static Character CurrentTarget;
        internal static HitData CurrentHit;
        /// <summary>
        /// Set by ObserveTick while a burning or poison effect updates, so that ApplyDamage can
        /// tell periodic damage from direct hits.
        /// </summary>
        internal static StatusEffect CurrentEffect;

        /// <summary>
        /// Remembers which damage-over-time kinds were reported for each effect, so that RemovedDot
        /// can clear exactly those. Weak keys let entries vanish with the effect.
        /// </summary>
        private readonly ConditionalWeakTable<StatusEffect, EffectKinds> effectKinds = new();
        /// <summary>
        /// Caches the owner resolved for each tamed creature. ConditionalWeakTable.Add throws on an
        /// existing key, so every Add below is preceded by a Remove or a failed lookup.
        /// </summary>
        private readonly ConditionalWeakTable<Character, Source> petOwners = new();
        /// <summary>
        /// Creatures in or near a fight, keyed by ZDOID string. Engagement reports and prunes them.
        /// </summary>
        private readonly Dictionary<string, Tracked> tracked = new();
        /// <summary>
        /// Reusable snapshot list, so that Engagement can remove entries from tracked while walking
        /// it without modifying the dictionary it iterates.
        /// </summary>
        private readonly List<KeyValuePair<string, Tracked>> passing = new();
        private static readonly Dictionary<Skills.SkillType, string> SkillNames = new();
        /// <summary>
        /// Reads private game fields by name: the effect's character, remaining burn, spirit and
        /// poison damage, and an animal's current target.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, Character> EffectCharacter =
            AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
        private static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonLeft =
            AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget =
            AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");

        /// <summary>
        /// Who an event is credited to. Id 0 means nobody, and many callers use that to drop or
        /// blank an event.
        /// </summary>
        internal sealed class Source
        {
            internal long Id;
            internal string Name = "";
            internal string Pet = "";
        }

        /// <summary>
        /// Remaining damage-over-time captured in a prefix before an Add call, compared in the
        /// postfix.
        /// </summary>
        internal sealed class DotState
        {
            internal float Before;
            internal float Amount;
            internal int Kind;
        }

        private sealed class EffectKinds
        {
            internal readonly HashSet<int> Values = new();
        }

        /// <summary>
        /// Per-creature state that throttles Engagement: whether it was reported, the actor id
        /// sent, and when it was sent on the FightSync.Now clock.
        /// </summary>
        private sealed class Tracked
        {
            internal Character Character;
            internal bool Reported;
            internal long Actor;
            internal double Sent;
        }

        /// <summary>
        /// Returns 0 when no local player exists yet.
        /// </summary>
        internal static long LocalId() =>
            Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// The ZDOID string identifies a character across clients and is the key for tracked and
        /// the Target and Enemy fields.
        /// </summary>
        internal static string Key(Character character) => character.GetZDOID().ToString();

        /// <summary>
        /// Players use their player name and ordinary creatures their raw m_name. Bosses use the
        /// hover name only when it differs from the localized m_name, capped at 160 characters.
        /// </summary>
        internal static string Name(Character character)
        {
            if (character is Player player) return player.GetPlayerName();

            if (!character.IsBoss()) return character.m_name;

            string name = character.GetHoverName();
            if (string.IsNullOrEmpty(name) ||
                Localization.instance == null ||
                name == Localization.instance.Localize(character.m_name)) return character.m_name;

            return name.Length <= 160
                ? name : name.Substring(0, 160);
        }

        internal static bool Owns(Character character) =>
            character && character.IsOwner();

        /// <summary>
        /// Resolves credit in this order: nobody, a player, nobody for wild creatures, then for
        /// pets a following owner, the cached owner, the owner looked up by the follow name stored
        /// on the ZDO, and finally a synthetic unowned-pet id.
        /// </summary>
        private Source Actor(Character actor)
        {
            if (!actor) return new Source();
            if (actor is Player player) return new Source { Id = player.GetPlayerID(), Name = player.GetPlayerName() };
            if (!actor.IsTamed()) return new Source();

            MonsterAI ai = actor.GetBaseAI() as MonsterAI;
            GameObject target = ai ? ai.GetFollowTarget() : null;
            Player owner = target ? target.GetComponent<Player>() : null;
            ZNetView view = actor.GetComponent<ZNetView>();
            string assigned = view && view.IsValid()
                ? view.GetZDO().GetString(ZDOVars.s_follow, "") : "";

            // A follow target only counts if this client owns the pet or the name stored on the
            // ZDO matches that player, so a pet briefly following someone else is not credited to
            // them.
            if (owner && (actor.IsOwner() || assigned.Length > 0 && assigned == owner.GetPlayerName()))
            {
                Source current = new() { Id = owner.GetPlayerID(), Name = owner.GetPlayerName(), Pet = Name(actor) };
                petOwners.Remove(actor);
                petOwners.Add(actor, current);
                return current;
            }

            // The cached owner stays valid while the ZDO names no one or still names the same
            // player.
            if (petOwners.TryGetValue(actor, out Source cached)
                && (assigned.Length == 0 || assigned == cached.Name))
                return cached;
            petOwners.Remove(actor);

            // Covers an owner who is not the pet's current follow target, for example one out of
            // range, found by the name stored on the ZDO.
            Source stable = Plugin.Sync.FindPlayer(assigned);
            if (stable != null)
            {
                stable.Pet = Name(actor);
                petOwners.Add(actor, stable);
                return stable;
            }

            // Unclaimed pets get an id hashed from their ZDOID, so the same pet keeps the same id
            // between calls.
            return new Source
            {
                Id = Combatant.UnownedPetId((uint)Key(actor).GetStableHashCode()),
                Name = Name(actor),
                Pet = Name(actor)
            };
        }

        /// <summary>
        /// Builds the common fields of every event, or returns null when this client should not
        /// report the target.
        /// </summary>
        private Observation Create(Character target, HitData hit)
        {
            // Only the owning client reports a character, so each event is queued once. Tamed
            // creatures are never reported as targets.
            if (!Owns(target) || (!target.IsPlayer() && target.IsTamed())) return null;
            Character attacker = hit?.GetAttacker();
            // Player-versus-player hits are ignored.
            if (attacker && attacker.IsPlayer() && target.IsPlayer()) return null;

            Source actor = Actor(attacker);
            // When the attacker's object is not loaded here but the hit still carries its ZDOID,
            // Plugin.Sync may know who that was.
            if (!attacker && hit != null && !hit.m_attacker.IsNone()
                && Plugin.Sync.FindCharacter(hit.m_attacker.ToString()) is { } decoded) actor = decoded;

            Vector3 position = target.transform.position;
            Observation observation = new Observation
            {
                Time = FightSync.Now,
                Target = Key(target),
                TargetName = Name(target),
                Actor = actor.Id,
                ActorName = actor.Name,
                Pet = actor.Pet,
                Skill = SkillOf(hit, attacker),
                Victim = target is Player victim ? victim.GetPlayerID() : 0,
                X = position.x,
                Y = position.y,
                Z = position.z,
                Boss = target.IsBoss()
            };

            // Non-player targets are tracked for engagement. For a player hit by a wild creature,
            // the creature becomes the Enemy, and Boss then describes the attacker instead of the
            // player.
            if (!target.IsPlayer())
            {
                Track(observation.Target, target);
            }
            else if (attacker && !attacker.IsPlayer() && !attacker.IsTamed())
            {
                observation.Enemy = Key(attacker);
                observation.EnemyName = Name(attacker);
                observation.Boss = attacker.IsBoss();
                if (attacker.IsOwner()) Track(observation.Enemy, attacker);
            }
            return observation;
        }

        /// <summary>
        /// Enum names are cached so that each skill's string is built once. Hits without a skill
        /// count as "Creature attack" when a non-player dealt them, and "Other" otherwise.
        /// </summary>
        private static string SkillOf(HitData hit, Character attacker)
        {
            if (hit == null) return "Other";
            if (hit.m_skill != Skills.SkillType.None)
            {
                if (!SkillNames.TryGetValue(hit.m_skill, out string name))
                    SkillNames[hit.m_skill] = name = hit.m_skill.ToString();
                return name;
            }
            return attacker && !attacker.IsPlayer() ? "Creature attack" : "Other";
        }

        /// <summary>
        /// A new Tracked is made only when the key is new or now belongs to a different Character
        /// object, so throttling state survives repeated hits on the same creature.
        /// </summary>
        private void Track(string key, Character character)
        {
            if (!tracked.TryGetValue(key, out Tracked state) || state.Character != character)
                tracked[key] = new Tracked { Character = character };
        }

        /// <summary>
        /// Reports that a hit arrived, before any damage is applied, so that a fight is noted even
        /// when the hit does nothing.
        /// </summary>
        internal void Activity(Character target, HitData hit)
        {
            if (!target || target.IsDead() || target.IsTeleporting() || hit == null) return;
            Observation observation = Create(target, hit);
            // An event with neither a credited actor nor a hostile creature says nothing useful.
            if (observation == null || observation.Actor == 0 && observation.Enemy.Length == 0) return;
            observation.Kind = ObservationKind.Activity;
            Plugin.Sync.Queue(observation);
        }

        /// <summary>
        /// Runs on every Damage call, including on clients that do not own the target, so that an
        /// owned wild creature attacking a player or pet is tracked here.
        /// </summary>
        internal void TrackAttacker(Character target, HitData hit)
        {
            if (!target || hit == null || !target.IsPlayer() && !target.IsTamed()) return;
            Character attacker = hit.GetAttacker();
            if (attacker && !attacker.IsPlayer() && !attacker.IsTamed() && attacker.IsOwner())
                Track(Key(attacker), attacker);
        }

        /// <summary>
        /// Called from inside ApplyDamage with the health before and after the single health write.
        /// Raw holds the periodic damage captured at entry, or null.
        /// </summary>
        internal void Applied(Character target, HitData hit, float healthBefore, float healthAfter, float[] raw)
        {
            float result = healthBefore - healthAfter;
            if (result <= 0f) return;
            Observation observation = Create(target, hit);
            if (observation == null) return;

            // Per-type amounts are scaled so they add up to the real health lost. Example: 30
            // slash plus 10 fire totalling 40 against a 20-point drop gives a scale of 0.5, so 15
            // slash and 5 fire.
            float[] amounts = Values(hit);
            float rawTotal = DamageKinds.Total(amounts);
            if (rawTotal <= 0.1f) return;

            float changed = Math.Min(rawTotal, result);
            float scale = changed / rawTotal;
            for (int index = 0; index < amounts.Length; index++) amounts[index] *= scale;
            observation.Kind = ObservationKind.Damage;
            observation.Amounts = amounts;
            // Overkill is the part of the raw total beyond the health left: 40 raw against 25
            // health that ends at 0 gives 15.
            observation.Overkill = healthAfter <= 0f ? Math.Max(0f, rawTotal - healthBefore) : 0f;
            observation.Periodic = CurrentEffect is SE_Burning or SE_Poison;
            // Non-periodic damage from nobody to a non-player has no one to credit and is dropped.
            // Ticks are kept so their consumed amount reaches the stack accounting.
            if (observation.Actor == 0 && observation.Victim == 0 && !observation.Periodic) return;
            if (observation.Periodic) observation.Consumed = raw;
            Plugin.Sync.Queue(observation);
        }

        internal void Death(Character target)
        {
            Observation observation = Create(target, null);
            if (observation == null) return;
            observation.Kind = ObservationKind.Death;
            Plugin.Sync.Queue(observation);
            // Removing the creature stops Engagement from reporting it again. Engagement also
            // calls this for tracked creatures found dead.
            tracked.Remove(observation.Target);
        }

        /// <summary>
        /// Create cannot return null here because the target is an owned player. The heal goes in
        /// slot 10, the slot Values uses for untyped damage.
        /// </summary>
        internal void Healed(Character target, float before)
        {
            if (!Owns(target) || target is not Player player) return;
            float change = target.GetHealth() - before;
            if (change <= 0f) return;
            Observation observation = Create(target, null);
            observation.Kind = ObservationKind.Healing;
            observation.ActorName = player.GetPlayerName();
            observation.Amounts[10] = change;
            Plugin.Sync.Queue(observation);
        }

        /// <summary>
        /// Returns who an alerted creature is after, or null when that target is nobody or has id
        /// 0. AnimalAI keeps its target in a private field, so it is read by reflection.
        /// </summary>
        private Source EngagedActor(Character target)
        {
            BaseAI ai = target.GetBaseAI();
            if (!ai || !ai.IsAlerted()) return null;
            Character aggressor = ai is AnimalAI animal
                ? AnimalTarget(animal) : ai.GetTargetCreature();
            if (!aggressor || aggressor.IsDead()) return null;
            Source actor = Actor(aggressor);
            return actor.Id == 0 ? null : actor;
        }

        /// <summary>
        /// First adds owned, alerted wild creatures that have a credited target. Then reports each
        /// tracked creature, and resends only when its actor changed or at least 1 has passed on
        /// FightSync.Now since the last send.
        /// </summary>
        internal void Engagement()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!Owns(character) || character.IsPlayer() || character.IsTamed() || character.IsDead()) continue;
                BaseAI ai = character.GetBaseAI();
                if (!ai || !ai.IsAlerted()) continue;
                string key = Key(character);
                if (!tracked.ContainsKey(key) && EngagedActor(character) != null) Track(key, character);
            }
            double now = FightSync.Now;
            passing.Clear();
            foreach (KeyValuePair<string, Tracked> pair in tracked) passing.Add(pair);
            foreach (KeyValuePair<string, Tracked> pair in passing)
            {
                Character character = pair.Value.Character;
                // Creatures no longer owned here, or since tamed, are dropped without an event,
                // because another client or nobody now reports them.
                if (!Owns(character) || character.IsTamed()) { tracked.Remove(pair.Key); continue; }
                // Death queues the death event and removes the entry.
                if (character.IsDead()) { Death(character); continue; }
                Source actor = EngagedActor(character);
                long actorId = actor?.Id ?? 0;
                if (pair.Value.Reported && actorId == pair.Value.Actor && now - pair.Value.Sent < Stats.EncounterRecorder.EngagementKeepAlive)
                    continue;
                pair.Value.Reported = true;
                pair.Value.Actor = actorId;
                pair.Value.Sent = now;
                Observation observation = Create(character, null);
                observation.Kind = ObservationKind.Engagement;
                observation.Actor = actorId;
                observation.ActorName = actor?.Name ?? "";
                observation.Engaged = actor != null;
                Plugin.Sync.Queue(observation);
                // A disengaged report is sent once, then the creature is forgotten until it is
                // tracked again.
                if (!observation.Engaged) tracked.Remove(pair.Key);
            }
            passing.Clear();
        }

        internal DotState BeforeDot(StatusEffect effect, float amount, int kind) =>
            new DotState { Before = Remaining(effect, kind), Amount = amount, Kind = kind };

        /// <summary>
        /// Poison has one pool. Burning has separate fire and spirit pools, chosen by kind, and any
        /// kind other than Fire reads the spirit pool.
        /// </summary>
        private static float Remaining(StatusEffect effect, int kind) =>
            effect is SE_Poison poison ? PoisonLeft(poison)
                : kind == DamageKinds.Fire ? FireLeft((SE_Burning)effect)
                : SpiritLeft((SE_Burning)effect);

        /// <summary>
        /// Burning adds to what is left, so the increase is reported. Poison replaces its pool, so
        /// the full new remainder is reported.
        /// </summary>
        internal void AddedDot(StatusEffect effect, DotState state, bool accepted)
        {
            Character character = EffectCharacter(effect);
            if (!accepted || !Owns(character)) return;
            // The stored hit is used only when this effect lands on the character currently
            // receiving it, which credits the DoT to that hit's attacker.
            HitData hit = CurrentTarget == character ? CurrentHit : null;
            Observation observation = Create(character, hit);
            if (observation == null) return;
            observation.Kind = ObservationKind.DotAdded;
            observation.DotKind = state.Kind;
            observation.DotBefore = state.Before;
            observation.ReplaceDot = effect is SE_Poison;
            observation.DotAmount = observation.ReplaceDot
                ? Remaining(effect, state.Kind) : Math.Max(0f, Remaining(effect, state.Kind) - state.Before);
            // Recording the kind lets RemovedDot send one clear per kind this effect carried.
            effectKinds.GetOrCreateValue(effect).Values.Add(state.Kind);
            Plugin.Sync.Queue(observation);
        }

        /// <summary>
        /// Effects that never had an accepted stack are ignored. After clearing, the effect is
        /// forgotten.
        /// </summary>
        internal void RemovedDot(StatusEffect effect)
        {
            if (!effect || !effectKinds.TryGetValue(effect, out EffectKinds kinds)) return;
            Character character = EffectCharacter(effect);
            foreach (int kind in kinds.Values)
            {
                Observation observation = Create(character, null);
                if (observation == null) continue;
                observation.Kind = ObservationKind.DotCleared;
                observation.DotKind = kind;
                Plugin.Sync.Queue(observation);
            }
            effectKinds.Remove(effect);
        }

        internal void Clear() => tracked.Clear();

        /// <summary>
        /// Slot order: blunt, slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit,
        /// then untyped plus non-player damage. Negative values become 0.
        /// </summary>
        internal static float[] Values(HitData hit)
        {
            HitData.DamageTypes damage = hit.m_damage;
            float[] values =
            {
                damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_chop, damage.m_pickaxe,
                damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit,
                Math.Max(0f, damage.m_damage) + Math.Max(0f, damage.m_nonPlayer)
            };
            for (int index = 0; index < values.Length; index++) values[index] = Math.Max(0f, values[index]);
            return values;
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

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class ObserveContact
    {
        /// <summary>
        /// The previous context is saved before the ownership check, so the Finalizer always
        /// restores it, even for unowned targets or when the call throws.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit,
            out (Character Target, HitData Hit) __state)
        {
            __state = (DamageCollector.CurrentTarget, DamageCollector.CurrentHit);
            if (!DamageCollector.Owns(__instance)) return;
            DamageCollector.CurrentTarget = __instance;
            DamageCollector.CurrentHit = hit;
            Plugin.Collector.Activity(__instance, hit);
        }

        private static void Finalizer((Character Target, HitData Hit) __state)
        {
            DamageCollector.CurrentTarget = __state.Target;
            DamageCollector.CurrentHit = __state.Hit;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class ObserveDamage
    {
        /// <summary>
        /// Values are taken at method entry and only while a burning or poison effect is ticking.
        /// </summary>
        private static float[] TickDamage(HitData hit) =>
            DamageCollector.CurrentEffect is SE_Burning or SE_Poison
                ? DamageCollector.Values(hit) : null;

        /// <summary>
        /// Replaces the SetHealth call: the stack already holds the character and the new health,
        /// and the hit and raw values are added after them.
        /// </summary>
        private static void SetHitHealth(Character target, float health, HitData hit, float[] raw)
        {
            float before = target.GetHealth();
            target.SetHealth(health);
            Plugin.Collector.Applied(target, hit, before, target.GetHealth(), raw);
        }

        /// <summary>
        /// Prepends code that stores TickDamage(hit) in a new local. Then replaces every SetHealth
        /// call with SetHitHealth, and moves its labels so that jumps still land on the new
        /// sequence.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            LocalBuilder raw = generator.DeclareLocal(typeof(float[]));
            yield return new CodeInstruction(OpCodes.Ldarg_1);
            yield return CodeInstruction.Call(typeof(ObserveDamage), nameof(TickDamage));
            yield return new CodeInstruction(OpCodes.Stloc, raw);
            System.Reflection.MethodInfo setHealth = AccessTools.Method(typeof(Character), nameof(Character.SetHealth));
            int writes = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(setHealth)) { yield return instruction; continue; }
                writes++;
                yield return new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldloc, raw);
                yield return CodeInstruction.Call(typeof(ObserveDamage), nameof(SetHitHealth));
            }
            // Any other count means the game method changed shape, so patching fails instead of
            // missing or doubling damage.
            if (writes != 1) throw new InvalidOperationException("Expected one health write in Character.ApplyDamage.");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class ObserveDeath
    {
        private static void Prefix(Character __instance) => Plugin.Collector.Death(__instance);
    }

    /// <summary>
    /// Player.OnDeath is patched separately from Character.OnDeath so that player deaths are
    /// recorded too.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class ObservePlayerDeath
    {
        private static void Prefix(Player __instance) => Plugin.Collector.Death(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
    internal static class ObserveHealing
    {
        /// <summary>
        /// Health is captured before the heal so that the Postfix can compute the gain.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        { __state = __instance.GetHealth(); }

        private static void Postfix(Character __instance, float __state) =>
            Plugin.Collector.Healed(__instance, __state);
    }

    /// <summary>
    /// Marks burning and poison updates by setting CurrentEffect, and the Finalizer restores the
    /// previous value.
    /// </summary>
    [HarmonyPatch]
    internal static class ObserveTick
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect));
            yield return AccessTools.Method(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect));
        }

        private static void Prefix(StatusEffect __instance, out StatusEffect __state)
        {
            __state = DamageCollector.CurrentEffect;
            DamageCollector.CurrentEffect = __instance;
        }

        private static void Finalizer(StatusEffect __state) => DamageCollector.CurrentEffect = __state;
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
    internal static class ObserveFire
    {
        private static void Prefix(SE_Burning __instance, float __0, out DamageCollector.DotState __state)
        { __state = Plugin.Collector.BeforeDot(__instance, __0, DamageKinds.Fire); }

        private static void Postfix(SE_Burning __instance, bool __result,
            DamageCollector.DotState __state) => Plugin.Collector.AddedDot(__instance, __state, __result);
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage))]
    internal static class ObserveSpirit
    {
        private static void Prefix(SE_Burning __instance, float __0, out DamageCollector.DotState __state)
        { __state = Plugin.Collector.BeforeDot(__instance, __0, DamageKinds.Spirit); }

        private static void Postfix(SE_Burning __instance, bool __result,
            DamageCollector.DotState __state) => Plugin.Collector.AddedDot(__instance, __state, __result);
    }

    [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
    internal static class ObservePoison
    {
        private static void Prefix(SE_Poison __instance, float __0, out DamageCollector.DotState __state)
        { __state = Plugin.Collector.BeforeDot(__instance, __0, DamageKinds.Poison); }

        /// <summary>
        /// The accept flag is derived by comparing the added amount with the pool captured before
        /// the call: adding 30 to 20 remaining counts, adding 10 does not.
        /// </summary>
        private static void Postfix(SE_Poison __instance, DamageCollector.DotState __state)
        { Plugin.Collector.AddedDot(__instance, __state, __state.Amount >= __state.Before); }
    }

    /// <summary>
    /// Clears are sent only when the removal succeeded.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect),
        typeof(StatusEffect), typeof(bool))]
    internal static class ObserveEffectRemoval
    {
        private static void Postfix(StatusEffect __0, bool __result)
        {
            if (__result) Plugin.Collector.RemovedDot(__0);
        }
    }
}
