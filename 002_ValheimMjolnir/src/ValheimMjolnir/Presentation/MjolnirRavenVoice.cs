using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Reaches the game's Tutorial type by reflection. Every handle may be null, and each use
    /// checks for that.
    /// </summary>
    internal static class MjolnirRavenVoice
    {
        private static readonly Type TutorialType = AccessTools.TypeByName("Tutorial");
        /// <summary>
        /// The singleton is looked up both as a property and as a field. ResolveInstance tries the
        /// property first.
        /// </summary>
        private static readonly PropertyInfo TutorialInstance =
            TutorialType != null ? AccessTools.Property(TutorialType, "instance") : null;
        private static readonly FieldInfo TutorialInstanceField =
            TutorialType != null ? AccessTools.Field(TutorialType, "m_instance") : null;
        private static readonly MethodInfo ShowTextMethod = TutorialType != null
            ? AccessTools.Method(TutorialType, "ShowText", new[] { typeof(string), typeof(bool) })
            : null;
        private static readonly FieldInfo TextsField =
            TutorialType != null ? AccessTools.Field(TutorialType, "m_texts") : null;
        /// <summary>
        /// This handle is optional. When it is null, ForgetSeenName does nothing and the game's
        /// per-character record still applies.
        /// </summary>
        private static readonly FieldInfo ShownTutorialsField =
            AccessTools.Field(typeof(Player), "m_shownTutorials");

        /// <summary>
        /// Only the show method and the text list are required. The singleton itself can still be
        /// missing at call time.
        /// </summary>
        internal static bool IsAvailable => ShowTextMethod != null && TextsField != null;

        /// <summary>
        /// Whether the game itself will ever show a tutorial box. When it is off,
        /// Speak and SpeakCustom show nothing and return false, so no cue is spent.
        /// </summary>
        internal static bool AreTutorialsEnabled => Raven.m_tutorialsEnabled;

        internal static void LogAvailability(ManualLogSource logger)
        {
            if (IsAvailable)
            {
                logger.LogInfo("Mjolnir raven commentary is available" + (ShownTutorialsField == null
                    ? ", but Player.m_shownTutorials could not be resolved: a cue this character has "
                      + "already heard in another world will stay silent."
                    : "."));
                if (!AreTutorialsEnabled)
                {
                    logger.LogWarning(
                        "Valheim's Tutorials setting is off, so no raven will appear for Mjolnir "
                        + "or for the game itself. Enable Settings > Gameplay > Tutorials to hear Hugin.");
                }
                return;
            }

            logger.LogWarning("Mjolnir raven commentary is disabled: Valheim's tutorial text list "
                              + "or its show method could not be resolved. See MjolnirRavenVoice.");
        }

        /// <summary>
        /// The localization key for a cue's voiced line.
        /// </summary>
        internal static string TokenFor(MjolnirRavenCue cue)
        {
            // For a policy key k, this gives "$jalledex_mjolnir_k". LabelTokenFor adds "_label";
            // TutorialNameFor and WorldKeyFor drop the '$'.
            return "$" + Namespace + RavenCuePolicy.KeyFor(cue);
        }

        /// <summary>
        /// The short label Valheim puts in its tutorial list. It appears in the
        /// tutorial panel only; our speech bubble is what the player reads.
        /// </summary>
        internal static string LabelTokenFor(MjolnirRavenCue cue)
        {
            return "$" + Namespace + RavenCuePolicy.KeyFor(cue) + "_label";
        }

        /// <summary>
        /// The per-character record of which tutorials have been seen. Distinct per
        /// cue, so the game's own "show a tutorial once" behaviour works for us for free.
        /// </summary>
        internal static string TutorialNameFor(MjolnirRavenCue cue)
        {
            return Namespace + RavenCuePolicy.KeyFor(cue);
        }

        /// <summary>
        /// The per-world record of a cue that has been spent.
        /// </summary>
        internal static string WorldKeyFor(MjolnirRavenCue cue)
        {
            // This is the same string as the tutorial name. Changing Namespace or KeyFor makes
            // existing worlds forget which cues were spent.
            return Namespace + RavenCuePolicy.KeyFor(cue);
        }

        /// <summary>
        /// Ensure every cue's tutorial entry exists on the game's singleton, so that
        /// <c>Tutorial.ShowText</c> can be trusted to find it. Idempotent and cheap.
        /// </summary>
        private static bool EnsureRegistered()
        {
            // The cached flag skips the list scan until Reset clears it.
            if (registered)
            {
                return true;
            }

            if (!IsAvailable)
            {
                return false;
            }

            object tutorial = ResolveInstance();
            if (tutorial == null)
            {
                return false;
            }

            if (!(TextsField.GetValue(tutorial) is IList texts))
            {
                return false;
            }

            // The entry type comes from the list's generic argument. A non-generic field makes
            // registration fail.
            Type entryType = TextsField.FieldType.IsGenericType
                ? TextsField.FieldType.GetGenericArguments()[0]
                : null;
            if (entryType == null)
            {
                return false;
            }

            FieldInfo nameField = AccessTools.Field(entryType, "m_name");
            FieldInfo topicField = AccessTools.Field(entryType, "m_topic");
            FieldInfo textField = AccessTools.Field(entryType, "m_text");
            FieldInfo labelField = AccessTools.Field(entryType, "m_label");
            // Topic and label are optional on the entry type; name and text are required.
            if (nameField == null || textField == null)
            {
                return false;
            }

            foreach (MjolnirRavenCue cue in RavenCuePolicy.All)
            {
                string name = TutorialNameFor(cue);
                // Names already in the list are skipped, so registering again after Reset never
                // adds duplicates.
                if (Contains(texts, nameField, name))
                {
                    continue;
                }

                object entry = Activator.CreateInstance(entryType);
                if (entry == null)
                {
                    continue;
                }

                nameField.SetValue(entry, name);
                textField.SetValue(entry, TokenFor(cue));
                topicField?.SetValue(entry, LabelTokenFor(cue));
                labelField?.SetValue(entry, LabelTokenFor(cue));
                texts.Add(entry);
            }

            // Sentry entries are added to the same list, but no policy or world key tracks them.
            foreach (CustomTutorialEntry custom in CustomTutorials)
            {
                if (Contains(texts, nameField, custom.Name))
                {
                    continue;
                }

                object entry = Activator.CreateInstance(entryType);
                if (entry == null)
                {
                    continue;
                }

                nameField.SetValue(entry, custom.Name);
                textField.SetValue(entry, custom.TextToken);
                topicField?.SetValue(entry, custom.LabelToken);
                labelField?.SetValue(entry, custom.LabelToken);
                texts.Add(entry);
            }

            // Set even if some entries were skipped because they could not be created.
            registered = true;
            return true;
        }

        /// <summary>
        /// Show one of the sentry tutorials. These are real tutorial entries on the
        /// game's singleton, but they are deliberately NOT members of
        /// <see cref="RavenCuePolicy.All"/>.
        /// </summary>
        internal static bool SpeakCustom(string tutorialName)
        {
            if (string.IsNullOrEmpty(tutorialName))
            {
                return false;
            }

            try
            {
                if (!EnsureRegistered())
                {
                    return false;
                }

                object custom = ResolveInstance();
                // The game's ShowText shows nothing with tutorials off or no local player.
                if (custom == null || !AreTutorialsEnabled || Player.m_localPlayer == null)
                {
                    return false;
                }

                // Forgetting first means the game's seen record never blocks a sentry tutorial. It
                // can therefore be shown every time this is called.
                ForgetSeenName(tutorialName);
                ShowTextMethod.Invoke(custom, new object[] { tutorialName, false });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool Speak(MjolnirRavenCue cue)
        {
            if (cue == MjolnirRavenCue.None)
            {
                return false;
            }

            try
            {
                if (!EnsureRegistered())
                {
                    return false;
                }

                object tutorial = ResolveInstance();
                // The game's ShowText shows nothing with tutorials off or no local player.
                if (tutorial == null || !AreTutorialsEnabled || Player.m_localPlayer == null)
                {
                    return false;
                }

                // The game records every tutorial it has shown. Forget ours before
                // asking, because the once-per-character-lifetime behaviour must
                // belong to this mod's own, separately durable record rather than to
                // a character's. Without this, a second world on the same character
                // would silently swallow cues the policy has already decided to give.
                ForgetSeen(cue);
                ShowTextMethod.Invoke(tutorial, new object[] { TutorialNameFor(cue), false });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove a cue from this character's record of shown tutorials, so the game
        /// will show it again the next time <c>Tutorial.ShowText</c> is called.
        /// </summary>
        private static void ForgetSeen(MjolnirRavenCue cue)
        {
            ForgetSeenName(TutorialNameFor(cue));
        }

        private static void ForgetSeenName(string name)
        {
            Player player = Player.m_localPlayer;
            // The implicit bool check also rejects a destroyed player whose reference is not yet
            // null.
            if (player == null || !player || ShownTutorialsField == null)
            {
                return;
            }

            try
            {
                HashSet<string> shown = ShownTutorialsField.GetValue(player) as HashSet<string>;
                // Only a HashSet<string> is edited. Any other type leaves the record untouched.
                shown?.Remove(name);
            }
            catch (Exception)
            {
                // Leave the record alone. Worst case is the character's own
                // once-per-lifetime behaviour applies.
            }
        }

        /// <summary>
        /// Drop the cached registration, so a new character or world re-registers.
        /// Harmless to call repeatedly: registration is idempotent anyway.
        /// </summary>
        internal static void Reset()
        {
            registered = false;
        }

        private static object ResolveInstance()
        {
            try
            {
                object fromProperty = TutorialInstance?.GetValue(null);
                return fromProperty != null ? fromProperty : TutorialInstanceField?.GetValue(null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool Contains(IList texts, FieldInfo nameField, string name)
        {
            for (int i = 0; i < texts.Count; i++)
            {
                object entry = texts[i];
                if (entry == null)
                {
                    continue;
                }

                // Ordinal match. An entry whose name is not a string compares as null and never
                // matches a real name.
                if (string.Equals(nameField.GetValue(entry) as string, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool registered;

        /// <summary>
        /// This prefix is shared by tutorial names, tokens and world keys.
        /// </summary>
        private const string Namespace = "jalledex_mjolnir_";

        /// <summary>
        /// These names share the cue prefix. If one equalled a cue's name, only the entry
        /// registered first would exist.
        /// </summary>
        private static readonly CustomTutorialEntry[] CustomTutorials =
        {
            new CustomTutorialEntry(
                "jalledex_mjolnir_raven_sentry_tier1",
                "$jalledex_mjolnir_raven_sentry_tier1",
                "$jalledex_mjolnir_raven_sentry_tier1_label"),
            new CustomTutorialEntry(
                "jalledex_mjolnir_raven_sentry_tier2",
                "$jalledex_mjolnir_raven_sentry_tier2",
                "$jalledex_mjolnir_raven_sentry_tier2_label"),
            new CustomTutorialEntry(
                "jalledex_mjolnir_raven_sentry_tier3",
                "$jalledex_mjolnir_raven_sentry_tier3",
                "$jalledex_mjolnir_raven_sentry_tier3_label")
        };

        /// <summary>
        /// A sentry tutorial entry. Kept separate from <see cref="MjolnirRavenCue"/>
        /// so the cue policy never has a case for it.
        /// </summary>
        private sealed class CustomTutorialEntry
        {
            internal CustomTutorialEntry(string name, string textToken, string labelToken)
            {
                Name = name;
                TextToken = textToken;
                LabelToken = labelToken;
            }

            internal string Name { get; }
            internal string TextToken { get; }
            internal string LabelToken { get; }
        }
    }
}
