// Stand-in for the magic add-on's MT.Magia namespace (plugin "mushokutensei.magia"), written from
// CalvoDex's calls only: its plugin with the charge settings and Toki Step key, the per-frame
// Caster with its plain staff cast of Wind Impulse, the spell book, scroll knowledge, schools and
// the Wind Impulse VFX hook. The add-on's sounds and effects are not rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using MT.Core;
using MT.Core.Mana;
using UnityEngine;

namespace MT.Magia
{
    [BepInPlugin(Guid, "MT Magia (stand-in)", "1.0.0")]
    public class MTMagiaPlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.magia";

        /// <summary>Charge multiplier gained per second of holding.</summary>
        public static ConfigEntry<float> CargaVelocidad;
        /// <summary>Multiple of the spell's mana paid per charge multiplier step.</summary>
        public static ConfigEntry<float> CargaMana;

        private void Awake()
        {
            CargaVelocidad = Config.Bind("Carga", "CargaVelocidad", 0.4f, "Charge multiplier gained per second of holding.");
            CargaMana = Config.Bind("Carga", "CargaMana", 6f, "Multiple of the spell's mana paid per charge step.");
            MTKeys.Paso = Config.Bind("Teclas", "Paso", KeyCode.F, "Toki Step key.");
            MTKeys.ImpulsoViento = Config.Bind("Teclas", "ImpulsoViento", KeyCode.Z, "Wind Impulse cast key, with a staff in hand.");
            gameObject.AddComponent<Caster>();
        }
    }

    /// <summary>The local caster, ticked every frame; other add-ons hook its Update.</summary>
    public class Caster : MonoBehaviour
    {
        public static Caster Instance;
        public static bool IsActiveCasting;
        public static bool SegundoActivo;
        public static bool MenuOpen;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (this == Instance && CanTakeInput() && !MTKeys.Bloqueadas && MTKeys.ImpulsoViento != null && Input.GetKeyDown(MTKeys.ImpulsoViento.Value))
                Cast(Player.m_localPlayer, SpellBook.All.Find(s => s.Id == "impulso_viento"));
        }

        /// <summary>A known spell cast from a staff in hand: eitr, cooldown and skill, then its dash and VFX.</summary>
        private static void Cast(Player player, Spell spell)
        {
            ItemDrop.ItemData staff = player.GetCurrentWeapon();
            if (staff == null || staff.m_shared.m_skillType != Skills.SkillType.ElementalMagic || !Pergaminos.Knows(player, spell.Id)
                || !Pergaminos.CanCast(player, spell) || Esperas.Restante(player, spell) > 0f)
                return;
            string reason = Agotamiento.IsExhausted(player) ? I18n.Tr.Get("magia_are_exhausted_can_t_cast") : null;
            if (reason != null || !spell.Alcanza(player, ref reason) || !spell.Pagar(player, out bool _))
            {
                if (reason != null)
                    player.Message(MessageHud.MessageType.TopLeft, reason);
                return;
            }
            UsoMagia.Lanzado(player, spell);
            PlayLaunchSound(player, spell);
            player.RaiseSkill(Escuelas.Skill(spell.School), spell.Mana / 10f);
            player.ForceJump(Fx.AimDir(player) * 26f + Vector3.up * 4f);
            WindImpulseVfx.Spawn(player);
        }

        public static bool CanTakeInput()
        {
            return Player.m_localPlayer != null && !MenuOpen;
        }

        public static float ManaCost(Player player, Spell spell)
        {
            return spell.Mana;
        }

        public static void PlayLaunchSound(Player player, Spell spell)
        {
        }
    }

    public class Spell
    {
        public string Id;
        public string Name;
        public string School;
        public float Mana;
        public float Cooldown;

        public Spell(string id, string name, string school, float mana, float cooldown)
        {
            Id = id;
            Name = name;
            School = school;
            Mana = mana;
            Cooldown = cooldown;
        }

        /// <summary>Whether the player has the eitr for the cast; the reason says why not.</summary>
        public bool Alcanza(Player player, ref string reason)
        {
            if (player.GetEitr() >= Caster.ManaCost(player, this))
                return true;
            reason = Name + ": not enough eitr";
            return false;
        }

        /// <summary>Takes the spell's eitr. The stand-in has no scrolls to consume.</summary>
        public bool Pagar(Player player, out bool consumedScroll)
        {
            consumedScroll = false;
            float cost = Caster.ManaCost(player, this);
            if (player.GetEitr() < cost)
                return false;
            player.UseEitr(cost);
            return true;
        }
    }

    public static class SpellBook
    {
        public static readonly List<Spell> All = new List<Spell>
        {
            new Spell("impulso_viento", "Wind Impulse", "Viento", 10f, 2f)
        };
    }

    /// <summary>Spell knowledge. The stand-in has no scroll items: every spell in the book is known.</summary>
    public static class Pergaminos
    {
        public static bool Knows(Player player, string spellId)
        {
            return player != null && SpellBook.All.Exists(s => s.Id == spellId);
        }

        public static bool CanCast(Player player, Spell spell)
        {
            return player != null && spell != null && !player.IsDead();
        }
    }

    public static class Escuelas
    {
        /// <summary>The stand-in has no school skills of its own; every school trains elemental magic.</summary>
        public static Skills.SkillType Skill(string school)
        {
            return Skills.SkillType.ElementalMagic;
        }
    }

    /// <summary>The Wind Impulse / Wind Boost dash VFX, which the add-on calls on each cast.</summary>
    public static class WindImpulseVfx
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spawn(Player player)
        {
        }
    }
}
