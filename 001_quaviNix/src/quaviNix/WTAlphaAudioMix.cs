/*
 * Persists master, music and effects volume in PlayerPrefs as floats clamped to 0..1, defaulting
 * to 1 when a key is unset, and pushes changes out to live audio. The master level goes straight
 * to the global AudioListener volume. A new effects level makes the combat and footstep audio
 * classes reapply the saved value. The music level is only stored here. WTLocalCombatAudio gives
 * an object a flat child AudioSource whose volume is its authored level times the saved effects
 * level, and it recomputes that product before each sound it plays.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>Local-only W6c audio settings. It never routes through network quest/reward code.</summary>
    public static class WTAlphaAudioMix
    {
        public const string MasterKey = "WT_AudioMaster";
        public const string MusicKey = "WT_AudioMusic";
        public const string EffectsKey = "WT_AudioEffects";
        public static float Master => Read(MasterKey);
        public static float Music => Read(MusicKey);
        public static float Effects => Read(EffectsKey);

        /// <summary>
        /// Runs before the first scene loads, so the saved master level is in effect from startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            AudioListener.volume = Master;
        }

        public static void SetMaster(float value)
        {
            Store(MasterKey, value);
            // The listener reads back the clamped stored value rather than the argument, so
            // SetMaster(1.4) both saves and applies 1.
            AudioListener.volume = Master;
        }

        public static void SetMusic(float value)
        {
            Store(MusicKey, value);
        }

        public static void SetEffects(float value)
        {
            Store(EffectsKey, value);
            // Sources that already exist are rescaled right away; sources created later take the
            // level in Ensure.
            WTLocalCombatAudio.ApplySavedVolume();
            WTLocalFootstepAudio.ApplySavedVolume();
        }

        /// <summary>
        /// Clamps before rounding, so 0.456 gives "46%" and -0.2 gives "0%".
        /// </summary>
        public static string Percent(float value) => Mathf.RoundToInt(Clamp(value) * 100f) + "%";

        /// <summary>0 is never, 1 is when targeted, and 2 is always; cycles in that order.</summary>
        public static int NextOverheadHp(int mode) => mode == 0 ? 1 : (mode == 1 ? 2 : 0);

        /// <summary>
        /// Any mode other than 0 or 2, including out-of-range values, gets the when-targeted label.
        /// </summary>
        public static string OverheadHpKey(int mode) => mode == 0 ? "ui.hp_never" : (mode == 2 ? "ui.hp_always" : "ui.hp_when_targeted");

        static float Read(string key) => Clamp(PlayerPrefs.GetFloat(key, 1f));
        static void Store(string key, float value)
        {
            PlayerPrefs.SetFloat(key, Clamp(value));
            // Writes the preferences to disk now instead of leaving them until the application
            // quits.
            PlayerPrefs.Save();
        }
        static float Clamp(float value) => Mathf.Clamp01(value);
    }

    /// <summary>Local player combat SFX through a flat (non-positional) AudioSource scaled by the effects volume.</summary>
    [DisallowMultipleComponent]
    public sealed class WTLocalCombatAudio : MonoBehaviour
    {
        public AudioSource Flat => flat;
        AudioSource flat;
        /// <summary>
        /// Volume level given at creation and already clamped; the effects setting multiplies it
        /// rather than replacing it.
        /// </summary>
        float authored = 1f;

        public static WTLocalCombatAudio Ensure(GameObject owner, float volume)
        {
            WTLocalCombatAudio audio = owner.GetComponent<WTLocalCombatAudio>();
            // An existing component is returned as it is, so the volume argument only counts on
            // the first call for an object.
            if (audio != null)
                return audio;
            audio = owner.AddComponent<WTLocalCombatAudio>();
            // The flat source lives on its own child object, which leaves any AudioSource on the
            // owner untouched.
            GameObject child = new GameObject("WT_LocalCombatAudio");
            child.transform.SetParent(owner.transform, false);
            audio.flat = child.AddComponent<AudioSource>();
            // A spatial blend of 0 makes the source 2D, so the listener's position does not change
            // loudness; Doppler is switched off as well.
            audio.flat.spatialBlend = 0f;
            audio.flat.playOnAwake = false;
            audio.flat.loop = false;
            audio.flat.dopplerLevel = 0f;
            audio.authored = Mathf.Clamp01(volume);
            audio.Apply(WTAlphaAudioMix.Effects);
            return audio;
        }

        public static void ApplySavedVolume()
        {
            // Includes inactive objects, so disabled sources already hold the new level when they
            // are re-enabled.
            WTLocalCombatAudio[] all = UnityEngine.Object.FindObjectsByType<WTLocalCombatAudio>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            float effects = WTAlphaAudioMix.Effects;
            for (int i = 0; i < all.Length; ++i)
                all[i].Apply(effects);
        }

        public void Apply(float effects)
        {
            if (flat != null)
                flat.volume = authored * Mathf.Clamp01(effects);
        }

        public void Play(AudioClip clip)
        {
            if (flat == null || clip == null)
                return;
            Apply(WTAlphaAudioMix.Effects);
            flat.PlayOneShot(clip);
        }
    }
}
