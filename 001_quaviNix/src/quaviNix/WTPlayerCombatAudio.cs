/*
 * Plays player combat sounds on clients. Route chooses between a flat 2D source for the local
 * player and the caster's own positional source for other players. Play carries out that choice.
 * IsWarriorMeleeSwingWeapon decides when a swing sound applies, and MeleeSwingClip loads its clip
 * from Resources.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>Client-only player combat SFX: one melee assignment, local flat vs remote positional.</summary>
    public static class WTPlayerCombatAudio
    {
        const string ClipResource = "Audio/WTPlayerCombatClips";

        public static WTCombatAudioRoute Route(bool localPlayer, bool hasClip, bool hasPositionalSource)
        {
            // No clip means no sound at all, and a remote caster with no positional source is
            // silent rather than played flat.
            if (!hasClip)
                return WTCombatAudioRoute.None;
            if (localPlayer)
                return WTCombatAudioRoute.LocalFlat;
            if (!hasPositionalSource)
                return WTCombatAudioRoute.None;
            return WTCombatAudioRoute.RemotePositional;
        }

        public static bool IsWarriorMeleeSwingWeapon(PlayerBaseClass baseClass, string category)
        {
            if (baseClass != PlayerBaseClass.Warrior || string.IsNullOrEmpty(category))
                return false;
            // Matching is case-insensitive substring, and the excluded words are tested first, so
            // a category containing both, such as "Hammer Axe", is rejected.
            if (Contains(category, "Bow") || Contains(category, "Claw") || Contains(category, "Staff")
                || Contains(category, "Scepter") || Contains(category, "Dagger") || Contains(category, "Hammer")
                || Contains(category, "Estoc"))
                return false;
            // Only Warrior categories containing Sword or Axe qualify.
            return Contains(category, "Sword") || Contains(category, "Axe");
        }

        public static AudioClip MeleeSwingClip()
        {
            // Loads on each call; a missing asset gives null, which Play ignores.
            WTPlayerCombatClipSet set = Resources.Load<WTPlayerCombatClipSet>(ClipResource);
            return set != null ? set.meleeSwing : null;
        }

        public static void Play(Entity caster, AudioClip clip)
        {
            if (caster == null || clip == null)
                return;
            Player player = caster as Player;
            bool localPlayer = player != null && player.isLocalPlayer;
            bool hasClip = true;
            bool hasPositionalSource = caster.audioSource != null;
            switch (Route(localPlayer, hasClip, hasPositionalSource))
            {
                case WTCombatAudioRoute.LocalFlat:
                    // The caster's own source volume, or 0.5 when it has none, seeds the flat
                    // source's authored level, and only on the first call for that object.
                    float authored = caster.audioSource != null ? caster.audioSource.volume : 0.5f;
                    WTLocalCombatAudio.Ensure(caster.gameObject, authored).Play(clip);
                    break;
                case WTCombatAudioRoute.RemotePositional:
                    // The effects level is passed as the one-shot volume scale, on top of the
                    // source's own volume.
                    caster.audioSource.PlayOneShot(clip, WTAlphaAudioMix.Effects);
                    break;
                default:
                    break;
            }
        }

        static bool Contains(string category, string token)
        {
            return category.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>Combat clip set loaded from Resources; holds the warrior melee swing clip.</summary>
    public sealed class WTPlayerCombatClipSet : ScriptableObject
    {
        public AudioClip meleeSwing;
    }
}
