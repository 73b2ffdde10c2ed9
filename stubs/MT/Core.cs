// Stand-in for the magic add-on's MT.Core namespaces (MT.Core, .Mana, .Habilidades), written from
// CalvoDex's calls only: key bindings, focus, translations, status effects and aim, exhaustion,
// spell cooldowns, levitation and dash inertia.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MT.Core
{
    public static class MTKeys
    {
        /// <summary>The Toki Step key, bound by the plugin.</summary>
        public static ConfigEntry<KeyCode> Paso;
        /// <summary>The Wind Impulse cast key, read by the Caster while a staff is in hand.</summary>
        public static ConfigEntry<KeyCode> ImpulsoViento;
        /// <summary>True while the add-on's own UI holds the keyboard.</summary>
        public static bool Bloqueadas;
    }

    /// <summary>The add-on's focus mode is not rebuilt; no player is ever focusing.</summary>
    public static class Focus
    {
        public static bool HasFocus(Player player)
        {
            return false;
        }
    }

    public static class I18n
    {
        public static class Tr
        {
            private static readonly Dictionary<string, string> English = new Dictionary<string, string>
            {
                { "magia_are_exhausted_can_t_cast", "You are exhausted and can't cast." }
            };

            /// <summary>The English text of a key, or the key itself when it has none.</summary>
            public static string Get(string key)
            {
                return English.TryGetValue(key, out string text) ? text : key;
            }
        }
    }

    public static class Fx
    {
        /// <summary>Adds a registered status effect by name; a positive duration replaces its time to live.</summary>
        public static void AddSE(Player player, string name, float duration)
        {
            StatusEffect effect = player.GetSEMan()?.AddStatusEffect(name.GetStableHashCode(), true);
            if (effect != null && duration > 0f)
                effect.m_ttl = duration;
        }

        public static Vector3 AimDir(Player player)
        {
            return player.GetLookDir();
        }
    }
}

namespace MT.Core.Mana
{
    /// <summary>A caster with no eitr left is exhausted.</summary>
    public static class Agotamiento
    {
        public static bool IsExhausted(Player player)
        {
            return player.GetEitr() <= 0f;
        }
    }

    /// <summary>Records each cast, which starts the spell's cooldown.</summary>
    public static class UsoMagia
    {
        internal static readonly Dictionary<string, float> LastCast = new Dictionary<string, float>();

        public static void Lanzado(Player player, MT.Magia.Spell spell)
        {
            LastCast[Key(player, spell)] = Time.time;
        }

        internal static string Key(Player player, MT.Magia.Spell spell)
        {
            return player.GetInstanceID() + ":" + spell.Id;
        }
    }

    public static class Esperas
    {
        /// <summary>Seconds left of the spell's cooldown for that player, 0 when ready.</summary>
        public static float Restante(Player player, MT.Magia.Spell spell)
        {
            if (!UsoMagia.LastCast.TryGetValue(UsoMagia.Key(player, spell), out float cast))
                return 0f;
            return Mathf.Max(0f, cast + spell.Cooldown - Time.time);
        }
    }
}

namespace MT.Core.Habilidades
{
    public static class Levitacion
    {
        public static bool Active;

        /// <summary>While levitating, an impulse adds to the local player's velocity.</summary>
        public static void Impulsar(Vector3 impulse)
        {
            Rigidbody body = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Rigidbody>() : null;
            if (body != null)
                body.linearVelocity += impulse;
        }
    }

    public static class ImpulsoInercia
    {
        /// <summary>Adds horizontal carry-over to the local player's velocity.</summary>
        public static void Lanzar(Vector3 impulse)
        {
            Rigidbody body = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Rigidbody>() : null;
            if (body != null)
                body.linearVelocity += impulse;
        }
    }
}
