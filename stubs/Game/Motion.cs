// Stand-in for the game's character motion (Character.UpdateMotion run from the physics step, gravity,
// ground, falls, stamina, pushback, Player.TakeInput) and effects (EffectList): only the rules whose
// results the add-on reads. The ground is ZoneSystem's flat terrain.
using UnityEngine;

public partial class Character
{
    public Vector3 m_moveDir;
    public float m_speed = 4f;
    public float m_health = 100f;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude = -10000f;
    public float m_fallTimer;
    public Vector3 m_pushForce;

    protected virtual void FixedUpdate()
    {
        if (GetComponent<Rigidbody>() != null) UpdateMotion(Time.fixedDeltaTime);
    }

    /// <summary>One physics step of the character's own motion: walking on the ground, gravity in the air, and
    /// the damage of a fall higher than 4 m when the ground is reached.</summary>
    public void UpdateMotion(float dt)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if ((this as Player)?.IsAttached() == true) return;
        Vector3 velocity = body.linearVelocity;
        float y = transform.position.y;
        if (IsOnGround())
        {
            transform.position = new Vector3(transform.position.x, GroundHeight(), transform.position.z);
            if (m_maxAirAltitude - y > 4f) m_health -= (m_maxAirAltitude - y - 4f) * 8f;
            m_maxAirAltitude = y;
            m_lastGroundTouch = 0f;
            m_fallTimer = 0f;
            velocity = new Vector3(m_moveDir.x * m_speed, Mathf.Max(0f, velocity.y), m_moveDir.z * m_speed);
        }
        else
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            m_lastGroundTouch += dt;
            if (velocity.y < 0f) m_fallTimer += dt;
            if (body.useGravity) velocity.y -= 9.81f * dt;
        }
        AddPushbackForce(ref velocity);
        body.linearVelocity = velocity;
    }

    private float GroundHeight()
    {
        float height = 0f;
        if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(transform.position, out height);
        return height;
    }

    public bool IsOnGround() => transform.position.y <= GroundHeight() + 0.05f;

    /// <summary>Adds the knockback of hits taken to that velocity, once.</summary>
    public void AddPushbackForce(ref Vector3 velocity)
    {
        velocity += m_pushForce;
        m_pushForce = Vector3.zero;
    }
}

public partial class Player
{
    public float m_stamina = 100f;

    public void UseStamina(float value) => m_stamina = Mathf.Max(0f, m_stamina - value);

    /// <summary>Whether the player's keys move it: not while the inventory screen is open.</summary>
    public bool TakeInput() => !InventoryGui.IsVisible();
}

/// <summary>A list of effect prefabs that are spawned together.</summary>
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        System.Collections.Generic.List<GameObject> created = new System.Collections.Generic.List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}
