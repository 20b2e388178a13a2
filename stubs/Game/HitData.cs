// Stand-in for the game: a hit: its damage by kind, its knockback, who made it, and how resistances change it.
using UnityEngine;

public partial class HitData
{
    // The order is relied on (src/ElementGlow.cs numbers them).
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    // How a body takes each kind of damage.
    public partial struct DamageModifiers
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

        // How much of a damage gets through: Resistant half, Very resistant a quarter, Immune and Ignore none.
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

    // Damage by kind (m_damage is damage of no kind).
    public partial struct DamageTypes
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

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Apply(DamageModifiers modifiers)
        {
            m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
            m_slash *= DamageModifiers.Factor(modifiers.m_slash);
            m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
            m_chop *= DamageModifiers.Factor(modifiers.m_chop);
            m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
            m_fire *= DamageModifiers.Factor(modifiers.m_fire);
            m_frost *= DamageModifiers.Factor(modifiers.m_frost);
            m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
            m_poison *= DamageModifiers.Factor(modifiers.m_poison);
            m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>
    /// In the game, ApplyResistance also hands back, through an out parameter, the modifier that
    /// mattered most; this stub only scales the damage types.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers) => m_damage.Apply(modifiers);
}
