// Stand-in for the game's characters (Character, Humanoid, Player) and their skills (Skills): one
// process, the local player owns itself; only the rules whose results the add-on reads.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";

    public virtual bool IsPlayer() => false;
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long s_nextPlayerID = 1000;
    public Skills m_skills;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_maxCarryWeight = 300f;
    public float m_carryWeight;
    public IDoodadController m_doodadController;
    public bool m_attached;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public bool m_attack, m_secondaryAttack, m_block, m_jump, m_crouch;
    private long m_playerID;

    public virtual void Awake()
    {
        m_skills = GetComponent<Skills>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_playerID = s_nextPlayerID++;
    }

    protected virtual void LateUpdate()
    {
        // An attached player stays on its attach point, which may move with a ship.
        if (m_attached && m_attachPoint != null)
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public long GetPlayerID() => m_playerID;
    public bool IsEncumbered() => m_carryWeight > m_maxCarryWeight;

    /// <summary>What the player's controller hands on each step; the player keeps what it receives.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Only direction, attack, secondary attack, block, jump and crouch are kept; unlike the
        // game's Player, this stub ignores the hold flags, run, autoRun and dodge.
        m_moveDir = movedir;
        m_attack = attack;
        m_secondaryAttack = secondaryAttack;
        m_block = block;
        m_jump = jump;
        m_crouch = crouch;
    }

    /// <summary>Uses what the object (or a parent) offers to be used.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
        (controller as ShipControlls)?.OnUseStart(this);
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
        AttachStop();
    }

    public Ship GetControlledShip() => m_doodadController != null && m_doodadController.IsValid() ? m_doodadController.GetControlledComponent() as Ship : null;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // Unlike the game, the collider root, weapon hiding, bed, ship and camera arguments are
        // ignored here; only the attach state is stored and the player is moved.
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public void ResetAttachCameraPoint() { }

    /// <summary>A near teleport moves the player at once and reports success.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // This moves the player at once and always succeeds; the game's Player starts a timed
        // teleport instead, refuses one during another teleport or its cooldown, and moves later.
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    public Ship GetStandingOnShip()
    {
        // Unlike the game, which uses the collider the character stands on, this stub picks the
        // first ship with an enabled solid collider whose closest point to a spot 0.1 below the
        // feet lies within about 0.22 of them (squared distance under 0.05).
        foreach (Ship ship in Object.FindObjectsOfType<Ship>())
            foreach (Collider c in ship.GetComponentsInChildren<Collider>())
                if (!c.isTrigger && c.enabled && (c.ClosestPoint(transform.position + Vector3.down * 0.1f) - transform.position).sqrMagnitude < 0.05f) return ship;
        return null;
    }

    protected virtual void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills == null ? 0f : m_skills.GetSkillFactor(skill);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer == this && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

/// <summary>A player's skill levels: each raise adds to an accumulator, and a level is gained when it
/// reaches the next level's requirement; the factor is level / 100.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Run = 102, Jump = 100, Swim = 103, All = 999 }

    [System.Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.None;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_accumulator = 0f;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            return true;
        }

        /// <summary>
        /// The requirement is linear here: level 0 needs 1 and level 10 needs 6. In the game it
        /// rises with the level to the power 1.5.
        /// </summary>
        public float GetNextLevelRequirement() => 1f + m_level * 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        return m_skillData[type] = new Skill(def);
    }

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill skill = GetSkill(type);
        if (skill != null && skill.Raise(factor))
            GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + ((int)type) + ": " + (int)skill.m_level);
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;
}
