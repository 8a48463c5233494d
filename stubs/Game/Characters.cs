// Stand-in for the game's characters (Character, Humanoid, Player) and their skills (Skills): one
// process, the local player owns itself; only the rules whose results the add-on reads.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";

    public virtual bool IsPlayer() => false;
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Skills m_skills;

    protected virtual void Awake()
    {
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_players.Remove(this);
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
