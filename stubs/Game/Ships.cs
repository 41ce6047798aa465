// Stand-in for the game's ships and fish, and what breaks: Ship (floats on the water level and
// sails), Fish, WearNTear and Destructible (health, damage, destruction), EffectList, Gibber,
// TimedDestruction and ItemDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public BoxCollider m_floatCollider;
    public GameObject m_mastObject;
    public GameObject m_sailObject;
    public Transform m_sailFurledPosition;
    public Transform m_sailUnfurledPosition;
    /// <summary>Sailing speed and turn rate the crew holds, in m/s and degrees per second.</summary>
    public float m_sailSpeed;
    public float m_turnRate;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private WaterVolume water;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    private void OnDestroy() { Instances.Remove(this); }

    /// <summary>Floats at the water level under it and drives toward its sailing speed.</summary>
    private void FixedUpdate()
    {
        if (!m_body || m_body.isKinematic) return;
        Vector3 position = transform.position;
        float surface = Floating.GetWaterLevel(position, ref water);
        if (surface > -1000f)
            m_body.AddForce(Vector3.up * ((surface - position.y) * 9f - m_body.linearVelocity.y * 3f), ForceMode.Acceleration);
        Vector3 heading = transform.forward;
        heading.y = 0f;
        Vector3 flat = m_body.linearVelocity;
        flat.y = 0f;
        m_body.AddForce((heading.normalized * m_sailSpeed - flat) * 0.5f, ForceMode.Acceleration);
        Vector3 spin = m_body.angularVelocity;
        m_body.AddTorque(Vector3.up * ((m_turnRate * Mathf.Deg2Rad - spin.y) * 0.5f), ForceMode.Acceleration);
    }

    public bool IsOwner() { return m_nview && m_nview.IsOwner(); }

    /// <summary>The ship the local player stands on, if any.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        return player && player.m_standingOnShip ? player.m_standingOnShip : null;
    }
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private Rigidbody m_body;
    private WaterVolume water;
    internal bool m_hooked;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    private void OnDestroy() { Instances.Remove(this); }

    /// <summary>Swims weightless in water; falls out of it.</summary>
    private void FixedUpdate()
    {
        if (!m_body) return;
        float surface = Floating.GetWaterLevel(transform.position, ref water);
        m_body.useGravity = transform.position.y > surface;
        if (!m_body.useGravity) m_body.linearVelocity *= 0.98f;
    }

    public bool IsHooked() { return m_hooked; }
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
            if (data.m_prefab)
            {
                GameObject item = UnityEngine.Object.Instantiate(data.m_prefab, position, rotation);
                item.SetActive(true);
                created.Add(item);
            }
        return created.ToArray();
    }
}

/// <summary>Health, damage and destruction, shared by WearNTear and Destructible.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 1000f;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    private float healthLeft = float.NaN;

    public float GetHealth() { return float.IsNaN(healthLeft) ? m_health : healthLeft; }

    public void Damage(HitData hit)
    {
        healthLeft = GetHealth() - hit.GetTotalDamage();
        if (healthLeft > 0f) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

/// <summary>A building piece or ship hull.</summary>
public class WearNTear : Breakable
{
    public GameObject[] m_fragmentRoots;
}

/// <summary>A destructible object.</summary>
public class Destructible : Breakable { }

/// <summary>Flying fragments of a destroyed piece, removed together.</summary>
public class Gibber : MonoBehaviour
{
    private void Awake() { Invoke(nameof(DestroyAll), 5f); }

    private void DestroyAll() { Destroy(gameObject); }
}

/// <summary>Destroys its object after a timeout.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Awake() { Trigger(m_timeout); }

    public void Trigger(float timeout) { Invoke(nameof(DestroyNow), timeout); }

    private void DestroyNow() { Destroy(gameObject); }
}

public class ItemDrop : MonoBehaviour { }
