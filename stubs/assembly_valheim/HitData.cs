// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using UnityEngine;

/// <summary>One hit: its damage by type, where and how it landed, and who dealt it.</summary>
public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    /// <summary>Damage amounts by type.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Damage a character takes: the plain damage plus every physical and elemental type (chop and pickaxe only hurt trees and rocks).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        /// <summary>Armour takes off physical damage: half the armour when it is small against the damage, more of it when it is large.</summary>
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float after = ApplyArmor(total, armor);
            Modify(after / total);
        }

        public static float ApplyArmor(float damage, float armor)
        {
            // The game subtracts the full armour when the armour is under half the damage, and
            // otherwise gives damage squared over four times the armour; this stub takes off half
            // the armour once the damage reaches armor/2, and gives damage squared over twice the
            // armour below that. For example, 40 damage against 20 armour leaves 30 here (40 - 10)
            // but 20 in the game (1600 / 80).
            float result = damage < armor / 2f ? damage * damage / (armor * 2f) : damage - armor / 2f;
            return Mathf.Clamp(result, 0f, damage);
        }

        public void ApplyResistance(DamageModifiers modifiers)
        {
            m_blunt = Apply(m_blunt, modifiers.m_blunt); m_slash = Apply(m_slash, modifiers.m_slash);
            m_pierce = Apply(m_pierce, modifiers.m_pierce); m_chop = Apply(m_chop, modifiers.m_chop);
            m_pickaxe = Apply(m_pickaxe, modifiers.m_pickaxe); m_fire = Apply(m_fire, modifiers.m_fire);
            m_frost = Apply(m_frost, modifiers.m_frost); m_lightning = Apply(m_lightning, modifiers.m_lightning);
            m_poison = Apply(m_poison, modifiers.m_poison); m_spirit = Apply(m_spirit, modifiers.m_spirit);
        }

        static float Apply(float damage, DamageModifier modifier) => damage * DamageModifiers.Factor(modifier);
    }

    /// <summary>How a character takes each damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public float m_radius;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public Collider m_hitCollider;

    Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }

    /// <summary>Writes the hit for an RPC (the attacker as its network id).</summary>
    public void Serialize(ZPackage pkg)
    {
        foreach (float v in new[] { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe,
                                    m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit })
            pkg.Write(v);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_radius);
        pkg.Write((int)m_hitType); pkg.Write((int)m_skill); pkg.Write(m_skillLevel); pkg.Write((int)m_itemLevel); pkg.Write(m_itemWorldLevel);
        var view = m_attacker != null ? m_attacker.GetComponent<ZNetView>() : null;
        pkg.Write(view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool();
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_radius = pkg.ReadSingle();
        m_hitType = (HitType)pkg.ReadInt(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillLevel = pkg.ReadSingle();
        m_itemLevel = (short)pkg.ReadInt(); m_itemWorldLevel = pkg.ReadByte();
        var attacker = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(pkg.ReadZDOID()) : null;
        m_attacker = attacker != null ? attacker.GetComponent<Character>() : null;
    }

    public Character GetAttacker() => m_attacker != null ? m_attacker : null;
}
