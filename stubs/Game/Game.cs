// Stand-in for the game's classes that the plug-in uses, with plain rules so that each patched
// method really runs: a swing lands a hit on the target in front, damage lowers the health kept in
// the target's ZDO, the chain level follows the previous swing, and root motion moves a character.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_chop;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;
    private Character? m_attacker;

    public void SetAttacker(Character? attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker!;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Clubs,
        Axes
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedAxe,
            DualAxes
        }

        public class SharedData
        {
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
    }
}

public class Character : MonoBehaviour
{
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion(Vector3 vel) => transform.position += vel;
}

public class Humanoid : Character
{
    public Attack? m_currentAttack;
    public ItemDrop.ItemData? m_rightItem;

    public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer = null!;
}

/// <summary>
/// This class and the next two are empty in this stub, while the game's classes of these names have
/// members; Attack.Start here reads none of them.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
}

public class StaticPhysics : MonoBehaviour
{
}

public class Attack
{
    public float m_attackRange = 2f;
    public int m_attackChainLevels = 3;
    public DestructibleType m_resetChainIfHit;
    public float m_speedFactor = 1f;
    public int m_currentAttackCainLevel;
    public int m_nextAttackChainLevel;
    // The last hit this swing landed, after the target's patches changed it.
    public HitData? m_lastHit;
    private Humanoid m_character = null!;
    private ItemDrop.ItemData m_weapon = null!;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    // A swing within two seconds of the previous one with the same weapon goes on to that swing's
    // next chain level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = previousAttack != null && previousAttack.m_weapon == weapon && timeSinceLastAttack < 2f ? previousAttack.m_nextAttackChainLevel : 0;
        m_nextAttackChainLevel = (m_currentAttackCainLevel + 1) % m_attackChainLevels;
        character.m_currentAttack = this;
        return true;
    }

    // Hits the nearest target within range in front of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform self = m_character.transform;
        MonoBehaviour? target = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
            .Where(candidate => candidate is IDestructible && Vector3.Dot(candidate.transform.position - self.position, self.forward) > 0f)
            .OrderBy(candidate => (candidate.transform.position - self.position).sqrMagnitude)
            .FirstOrDefault(candidate => (candidate.transform.position - self.position).sqrMagnitude <= m_attackRange * m_attackRange);
        if (target is not IDestructible destructible)
        {
            return;
        }

        m_lastHit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = target.transform.position, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        m_lastHit.SetAttacker(m_character);
        if ((destructible.GetDestructibleType() & m_resetChainIfHit) != DestructibleType.None)
        {
            m_nextAttackChainLevel = 0;
        }

        destructible.Damage(m_lastHit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        if (m_character.m_currentAttack == this)
        {
            m_character.m_currentAttack = null;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;

    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode is randomized per process on .NET, so this key holds only within one run;
    /// the game keys its ZDO values with a stable hash of the name.
    /// </summary>
    public static readonly int s_health = "health".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    /// <summary>
    /// Only tests that the component still exists, whereas the game's ZNetView also requires a
    /// valid ZDO.
    /// </summary>
    public bool IsValid() => this != null;

    public ZDO GetZDO() => m_zdo;
}

public class Game : MonoBehaviour
{
    public static Game instance = null!;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier;
    public float m_worldLevelPieceHPMultiplier;
}

// The rule the four targets share: a hit lowers the health in the ZDO, and at 0 the target is gone.
public abstract class DamageTarget : MonoBehaviour, IDestructible
{
    public ZNetView m_nview = null!;
    public float m_health = 100f;

    protected void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();

    public virtual DestructibleType GetDestructibleType() => DestructibleType.Default;

    public abstract void Damage(HitData hit);

    protected void ApplyDamage(HitData hit)
    {
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop - hit.m_damage.m_slash - hit.m_damage.m_blunt;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

public class TreeBase : DamageTarget
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class TreeLog : DamageTarget
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class Destructible : DamageTarget
{
    public DestructibleType m_destructibleType = DestructibleType.Default;

    public override DestructibleType GetDestructibleType() => m_destructibleType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class WearNTear : DamageTarget
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}
