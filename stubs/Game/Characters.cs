// Stand-in for the game's characters: Character (health, motion in the fixed step), Humanoid
// (attacks), Player (the local player, controls), their animation (ZSyncAnimation,
// CharacterAnimEvent) and HitData. Methods that the plug-in patches are real and non-inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IMonoUpdater { }

public class HitData
{
    public enum HitType { Undefined, Impact, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Tar, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public HitType m_hitType;
    public float m_staggerMultiplier = 1f;

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

public class Character : MonoBehaviour, IMonoUpdater
{
    public static readonly List<Character> Characters = new List<Character>();
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    /// <summary>The ship whose deck the character stands on, and where on it.</summary>
    internal Ship m_standingOnShip;
    internal Vector3 m_deckPoint;
    private bool onGround;
    private bool swimming;
    private WaterVolume water;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        Characters.Add(this);
    }

    protected virtual void OnDestroy() { Characters.Remove(this); }

    /// <summary>The fixed step's motion: carried by the deck it stands on, held at the surface in
    /// water, and falling otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion()
    {
        Vector3 position = transform.position;
        Vector3 velocity = m_body.linearVelocity;
        float surface = Floating.GetWaterLevel(position, ref water);
        onGround = swimming = false;
        if (m_standingOnShip)
        {
            Vector3 deck = m_standingOnShip.transform.TransformPoint(m_deckPoint);
            Vector3 offset = position - deck;
            bool aboard = offset.x * offset.x + offset.z * offset.z < 4f;
            if (aboard && offset.y <= 0.3f && velocity.y <= 0f)
            {
                Rigidbody hull = m_standingOnShip.GetComponent<Rigidbody>();
                transform.position = deck;
                m_body.linearVelocity = hull ? hull.linearVelocity : Vector3.zero;
                m_body.useGravity = false;
                onGround = true;
                return;
            }
        }
        if (position.y <= surface - 1.2f)
        {
            swimming = true;
            m_body.useGravity = false;
            m_body.linearVelocity = new Vector3(velocity.x * 0.9f, 0f, velocity.z * 0.9f);
            transform.position = new Vector3(position.x, surface - 1.2f, position.z);
            return;
        }
        m_body.useGravity = true;
    }

    public bool IsDead() { return m_health <= 0f; }
    public float GetHealth() { return m_health; }
    public virtual bool IsTeleporting() { return false; }
    public bool InInterior() { return transform.position.y > 3000f; }
    public virtual bool InIntro() { return false; }
    public virtual bool InCutscene() { return false; }
    public virtual bool IsDebugFlying() { return false; }
    public virtual bool IsAttached() { return false; }
    public virtual bool IsAttachedToShip() { return false; }
    public bool IsSwimming() { return swimming; }
    public bool IsOnGround() { return onGround; }
    public ZSyncAnimation GetZAnim() { return m_zanim; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * 0.9f; }
    public void SetVelocity(Vector3 velocity) { m_body.linearVelocity = velocity; }

    public Heightmap.Biome GetCurrentBiome()
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;
    }

    /// <summary>
    /// The hit is applied at once on this object. In the game, Damage goes to the owner by RPC,
    /// which handles resistances and blocking first.
    /// </summary>
    public void Damage(HitData hit) { ApplyDamage(hit, true, true, HitData.DamageModifier.Normal); }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) damage = 0f;
        // showDamageText and triggerEffects are ignored here, so no damage text or effects appear.
        m_health = Mathf.Max(0f, m_health - damage);
    }
}

public class Humanoid : Character
{
    protected bool m_currentAttackIsSecondary;
    private bool attackPending;
    /// <summary>Attacks started, and attack hits that landed.</summary>
    public int m_attacks;
    public int m_attackHits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_currentAttackIsSecondary = secondaryAttack;
        attackPending = true;
        m_attacks++;
        return true;
    }

    /// <summary>The moment of an attack's swing that hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { m_attackHits++; }

    protected virtual void Update()
    {
        // The hit fires one frame after the attack starts. In the game, an animation event passed
        // on by CharacterAnimEvent calls OnAttackTrigger.
        if (!attackPending) return;
        attackPending = false;
        OnAttackTrigger();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>The input of this frame, as the player presses it.</summary>
    public bool m_inputAttack;
    public bool m_inputSecondaryAttack;
    internal bool m_teleporting;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || m_nview.IsOwner()) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        // Input comes from the m_input fields, and each press also counts as a hold. In the game,
        // PlayerController calls SetControls.
        if (this == m_localPlayer) SetControls(Vector3.zero, m_inputAttack, m_inputAttack, m_inputSecondaryAttack, m_inputSecondaryAttack, false);
        base.Update();
    }

    public override bool IsTeleporting() { return m_teleporting; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool jump)
    {
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }
}

/// <summary>The character's synced animation parameters.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator animator;

    private void Awake() { animator = GetComponentInChildren<Animator>(); }

    /// <summary>
    /// These set the local Animator only. The game's ZSyncAnimation also syncs the values to other
    /// peers.
    /// </summary>
    public void SetSpeed(float speed) { animator.speed = speed; }
    public void SetBool(int hash, bool value) { animator.SetBool(hash, value); }
    public void SetFloat(int hash, float value) { animator.SetFloat(hash, value); }
}

/// <summary>Runs the character's animation in the fixed step.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        m_nview = m_character ? m_character.GetComponent<ZNetView>() : null;
    }

    /// <summary>Animation plays at normal speed unless an animation event changes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate()
    {
        if (m_animator) m_animator.speed = 1f;
    }

    /// <summary>Animation event: scales the animation's speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator) m_animator.speed = speedScale;
    }
}
