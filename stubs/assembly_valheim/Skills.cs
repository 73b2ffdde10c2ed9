// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A character's skill levels: raised by use, read by the attacks that scale with them.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Clubs, Blocking, ElementalMagic, Unarmed, Pickaxes }

    /// <summary>One skill: its level (0-100) and the progress towards the next.</summary>
    public partial class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillType type) { m_type = type; }

        /// <summary>Adds progress; every full level costs a little more than the last.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            float next = Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill(type);
        return skill;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;

    /// <summary>The skill as a 0-1 factor.</summary>
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        var skill = GetSkill(type);
        if (skill.Raise(factor) && GetComponent<Player>() is Player player)
            player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + type + " (" + (int)skill.m_level + ")");
    }

    public void Save(BinaryWriter writer)
    {
        writer.Write(m_skillData.Count);
        foreach (var skill in m_skillData.Values) { writer.Write((int)skill.m_type); writer.Write(skill.m_level); writer.Write(skill.m_accumulator); }
    }

    public void Load(BinaryReader reader)
    {
        m_skillData.Clear();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var skill = GetSkill((SkillType)reader.ReadInt32());
            skill.m_level = reader.ReadSingle();
            skill.m_accumulator = reader.ReadSingle();
        }
    }
}
