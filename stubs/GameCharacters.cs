// Stand-in for the game's characters (global namespace): Character and Player with health kept in
// their ZDO and the damage path (Damage -> RPC_Damage -> ApplyDamage -> OnDeath), HitData, Skills,
// the creature AIs, and status effects with burning and poison ticking through that damage path.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Spears, Axes, Bows, Unarmed, ElementalMagic, BloodMagic }
}

public partial class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning,
            m_poison, m_spirit, m_nonPlayer;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire
            + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    // The attacker's object when it is loaded here.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        ZNetView view = ZNetScene.instance.FindInstance(m_attacker);
        return view ? view.GetComponent<Character>() : null;
    }
}

// Health lives in the ZDO (default: m_health, the maximum); only the owner changes it.
public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public float m_health = 10f;
    public bool m_boss;
    public bool m_teleporting;
    protected ZNetView m_nview;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        if (!m_nview) return;
        s_characters.Add(this);
        m_nview.Register("RPC_Damage", (sender, args) => RPC_Damage(sender, (HitData)args[0]));
        m_nview.Register("RPC_Heal", (sender, args) => RPC_Heal(sender, (float)args[0], (bool)args[1]));
    }

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTeleporting() => m_teleporting;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public bool IsDead() => GetHealth() <= 0f;

    public void SetHealth(float health)
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    // A hit goes to the ZDO owner's game; on the owner it runs at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit);
    }

    // Fire and spirit feed burning, poison feeds poison; the other parts are dealt at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || IsTeleporting() || hit == null) return;
        Character attacker = hit.GetAttacker();
        BaseAI ai = GetBaseAI();
        if (ai && attacker) ai.SetTarget(attacker);
        HitData direct = hit.Clone();
        ref HitData.DamageTypes damage = ref direct.m_damage;
        if (damage.m_fire > 0f || damage.m_spirit > 0f)
        {
            SE_Burning burning = (SE_Burning)m_seman.AddStatusEffect(new SE_Burning());
            if (damage.m_fire > 0f) burning.AddFireDamage(damage.m_fire);
            if (damage.m_spirit > 0f) burning.AddSpiritDamage(damage.m_spirit);
        }
        if (damage.m_poison > 0f)
            ((SE_Poison)m_seman.AddStatusEffect(new SE_Poison())).AddDamage(damage.m_poison);
        damage.m_fire = damage.m_spirit = damage.m_poison = 0f;
        ApplyDamage(direct, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float health = Math.Max(0f, GetHealth() - total);
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // A creature's death removes it from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_nview.IsOwner()) ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
    }

    public void Heal(float hp, bool showText = true)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Heal", hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead() || hp <= 0f) return;
        SetHealth(Math.Min(GetHealth() + hp, GetMaxHealth()));
    }
}

// Id and name are kept in the player's ZDO, where the host and other games read them.
public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !Typing();

    // A window of a mod that blocks the game's input (the modding library's GUIManager.BlockInput) takes it as a typed-in window does.
    internal static bool Typing() => Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
        || Chat.instance && Chat.instance.HasFocus() || Jotunn.Managers.GUIManager.IsInputBlocked;

    // A player stays in the world when it dies; its effects end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() => GetSEMan().RemoveAllStatusEffects();

    protected override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }
}

public partial class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Player.Typing();
}

public partial class BaseAI : MonoBehaviour
{
    private bool m_alerted;
    protected Character m_targetCreature;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public Character GetTargetCreature() => m_targetCreature;

    // Who the creature goes after; being hit sets it to the attacker.
    public virtual void SetTarget(Character target)
    {
        m_targetCreature = target;
        if (target) SetAlerted(true);
    }
}

public partial class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;

    // Following a player also records that player's name on the ZDO, as taming does.
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        Player player = go ? go.GetComponent<Player>() : null;
        ZNetView view = GetComponent<ZNetView>();
        if (player && view && view.IsOwner()) view.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
    }
}

public partial class AnimalAI : BaseAI
{
    private Character m_target;

    public override void SetTarget(Character target)
    {
        m_target = target;
        if (target) SetAlerted(true);
    }
}

public partial class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
    public float m_ttl;
    public float m_tickInterval = 1f;
    protected float m_time;
    private float m_tickTimer;
    private Character m_character;

    internal void Setup(Character character) => m_character = character;
    public void ResetTime() => m_time = 0f;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        m_tickTimer += dt;
    }

    protected bool TickDue()
    {
        if (m_tickTimer < m_tickInterval || IsDone()) return false;
        m_tickTimer -= m_tickInterval;
        return true;
    }

    // The part of a pool one tick deals so that the pool empties when the time to live runs out.
    protected float Share(float pool) => pool / Math.Max(1, (int)((m_ttl - m_time) / m_tickInterval + 0.001f) + 1);

    // Deals a tick through the character's damage path; false when no damage can be dealt here.
    protected bool Deal(HitData hit)
    {
        Character character = m_character;
        if (!character || !character.IsOwner() || character.IsDead()) return false;
        character.ApplyDamage(hit, true, false);
        return true;
    }
}

public partial class SE_Burning : StatusEffect
{
    private float m_fireDamageLeft;
    private float m_spiritDamageLeft;

    public SE_Burning() { m_name = "Burning"; m_ttl = 5f; }

    public override bool IsDone() => m_fireDamageLeft <= 0.001f && m_spiritDamageLeft <= 0.001f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_fireDamageLeft += damage;
        ResetTime();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_spiritDamageLeft += damage;
        ResetTime();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        while (TickDue())
        {
            HitData hit = new();
            hit.m_damage.m_fire = Share(m_fireDamageLeft);
            hit.m_damage.m_spirit = Share(m_spiritDamageLeft);
            m_fireDamageLeft -= hit.m_damage.m_fire;
            m_spiritDamageLeft -= hit.m_damage.m_spirit;
            if (!Deal(hit)) m_fireDamageLeft = m_spiritDamageLeft = 0f;
        }
    }
}

public partial class SE_Poison : StatusEffect
{
    private float m_damageLeft;

    public SE_Poison() { m_name = "Poison"; m_ttl = 10f; }

    public override bool IsDone() => m_damageLeft <= 0.001f;

    // A stronger dose replaces what is left; a weaker one is ignored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        ResetTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        while (TickDue())
        {
            HitData hit = new();
            hit.m_damage.m_poison = Share(m_damageLeft);
            m_damageLeft -= hit.m_damage.m_poison;
            if (!Deal(hit)) m_damageLeft = 0f;
        }
    }
}

// A character's status effects, one per name.
public partial class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    public StatusEffect GetStatusEffect(string name) => m_statusEffects.Find(se => se.m_name == name);

    // Adds the effect, or returns the one already running under its name.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.m_name);
        if (existing) return existing;
        statusEffect.Setup(m_character);
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se && m_statusEffects.Remove(se);

    public void RemoveAllStatusEffects()
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, true);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se)) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se, false);
        }
    }
}
