// Stand-in for the SkillManager library: a custom skill gets a game skill type from its id, its icon from
// the calling assembly's embedded "icons" folder, its names in the game's localisation, and it levels up
// through the player's Skills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SkillManager
{
    public class LocalizeKey
    {
        public readonly string Key;
        public LocalizeKey(string key) { Key = key; }

        public LocalizeKey English(string text) => Add("English", text);
        public LocalizeKey Spanish(string text) => Add("Spanish", text);

        private LocalizeKey Add(string language, string text)
        {
            Localization.instance.AddWord(language, Key, text);
            return this;
        }
    }

    public class Skill
    {
        internal static readonly Dictionary<Skills.SkillType, Skill> s_skills = new Dictionary<Skills.SkillType, Skill>();

        public readonly string Id;
        public readonly Skills.SkillType SkillType;
        public readonly Skills.SkillDef SkillDef;
        public readonly LocalizeKey Name;
        public readonly LocalizeKey Description;
        /// <summary>
        /// Configurable binds no settings in this stub; in SkillManager it adds the skill's gain
        /// and loss factors to the config.
        /// </summary>
        public bool Configurable = true;

        public Skill(string englishName, string icon) : this(englishName, LoadIcon(icon, Assembly.GetCallingAssembly())) { }

        public Skill(string englishName, Sprite icon)
        {
            Id = englishName;
            SkillType = FromName(englishName);
            string key = "skill_" + (int)SkillType;
            Name = new LocalizeKey(key);
            Description = new LocalizeKey(key + "_description");
            SkillDef = new Skills.SkillDef { m_skill = SkillType, m_icon = icon, m_description = "$" + key + "_description", m_increseStep = 1f };
            s_skills[SkillType] = this;
        }

        public static Skills.SkillType FromName(string englishName) => (Skills.SkillType)Math.Abs(englishName.GetStableHashCode());

        /// <summary>The icon embedded as "&lt;assembly&gt;.icons.&lt;file&gt;"; null when it is not there.</summary>
        private static Sprite LoadIcon(string file, Assembly assembly)
        {
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".icons." + file, StringComparison.Ordinal));
            if (resource == null) return null;
            using Stream stream = assembly.GetManifestResourceStream(resource);
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            Texture2D texture = new Texture2D(0, 0) { name = file };
            if (!texture.LoadImage(buffer.ToArray())) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }

        /// <summary>Makes the skill known to that character's Skills, as the game knows its own skills.</summary>
        internal static Skills.SkillType Register(Character character, string name)
        {
            Skills.SkillType type = FromName(name);
            Skills skills = character.GetSkills();
            // A character's Skills learn the definition only when an extension method names the
            // skill; SkillManager instead patches the game's skill lookup so the skill is always
            // known.
            if (skills != null && s_skills.TryGetValue(type, out Skill skill) && skills.GetSkillDef(type) == null)
                skills.m_skills.Add(skill.SkillDef);
            return type;
        }
    }

    public static class SkillExtensions
    {
        public static float GetSkillFactor(this Character character, string name)
            => character.GetSkillFactor(Skill.Register(character, name));

        public static void RaiseSkill(this Character character, string name, float value = 1f)
            => character.RaiseSkill(Skill.Register(character, name), value);
    }
}
