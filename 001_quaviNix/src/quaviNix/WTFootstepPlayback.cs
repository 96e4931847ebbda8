/*
 * Picks and plays footstep sounds for the local player. A downward ray finds the terrain under the
 * feet and reads its strongest alphamap layer. A fixed list of layer names then chooses between a
 * stone clip and a grass clip, loaded once from Resources. The clip plays as a non-spatial
 * one-shot through a child AudioSource, created on the owner the first time it plays. That
 * source's volume is its authored volume times the effects volume from WTAlphaAudioMix, applied
 * again before every play.
 */
using UnityEngine;

namespace quaviNix
{
    public sealed class WTFootstepClipSet : ScriptableObject
    {
        public AudioClip grass;
        public AudioClip stone;
    }

    // One-shots play through a child AudioSource, separate from the weapon swing source, with spatialBlend 0.
    [DisallowMultipleComponent]
    public sealed class WTLocalFootstepAudio : MonoBehaviour
    {
        public AudioSource Source { get { return flat; } }

        AudioSource flat;
        /// <summary>
        /// Defaults to LocalVolume, but Ensure replaces it with the clamped volume passed in.
        /// </summary>
        float authored = WTFootstepPlayback.LocalVolume;

        /// <summary>
        /// If the owner already has the component, it is returned unchanged and the volume argument
        /// is ignored. Otherwise the component is added and gets a new child object holding a 2D,
        /// non-looping AudioSource.
        /// </summary>
        public static WTLocalFootstepAudio Ensure(GameObject owner, float volume)
        {
            WTLocalFootstepAudio found = owner.GetComponent<WTLocalFootstepAudio>();
            if (found != null) { return found; }

            found = owner.AddComponent<WTLocalFootstepAudio>();
            GameObject flatGo = new GameObject("WT_LocalFootstepAudio");
            flatGo.transform.SetParent(owner.transform, false);
            found.flat = flatGo.AddComponent<AudioSource>();
            found.flat.spatialBlend = 0f;
            found.flat.playOnAwake = false;
            found.flat.loop = false;
            found.flat.dopplerLevel = 0f;
            found.authored = Mathf.Clamp01(volume);
            // Applying the mix here means the first one-shot already uses the current effects
            // volume.
            found.Apply(WTAlphaAudioMix.Effects);
            return found;
        }

        // Re-applies the saved effects volume to every footstep source, including inactive ones.
        public static void ApplySavedVolume()
        {
            WTLocalFootstepAudio[] all = Object.FindObjectsByType<WTLocalFootstepAudio>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            float effects = WTAlphaAudioMix.Effects;
            for (int i = 0; i < all.Length; i++) { all[i].Apply(effects); }
        }

        public void Apply(float effects)
        {
            // With authored 0.32 and effects 0.5 the source plays at 0.16. An effects value above
            // 1 is clamped to 1.
            if (flat != null) { flat.volume = authored * Mathf.Clamp01(effects); }
        }
    }

    public static class WTFootstepPlayback
    {
        // One local-only PlayOneShot volume.
        public const float LocalVolume = 0.32f;

        const string ClipResource = "Audio/WTFootstepClips";

        static WTFootstepClipSet clips;

        public static bool ShouldPlayForThisBody(bool localOwner, bool grounded)
        {
            return localOwner && grounded;
        }

        public static bool IsStoneLayer(string layerName)
        {
            // The names must match exactly, including case. Any other name, or null, counts as
            // grass.
            return layerName == "WT_Cobblestone01" || layerName == "WT_PatternedCobblestone02" ||
                   layerName == "PH_MedievalBlocks03" || layerName == "PH_MedievalBlocks05";
        }

        // Avoid immediate repeats while keeping a single clip stable. previous is stored by the caller.
        public static int IndexOfUsable(AudioClip[] clips, int usableRoll, ref int previous)
        {
            // Returns -1 when the array is null or holds no non-null clip. The roll is taken
            // modulo the number of non-null clips. For example, with [A, null, B, C] and roll 4,
            // there are 3 usable clips, so target 1 selects B at index 2. If previous was 2,
            // selection moves forward to C at index 3.
            if (clips == null) { return -1; }

            int usable = 0;
            for (int i = 0; i < clips.Length; i++) { if (clips[i] != null) { usable++; } }
            if (usable == 0) { return -1; }
            // A lone clip is returned even when it repeats the previous one.
            if (usable == 1) { for (int i = 0; i < clips.Length; i++) { if (clips[i] != null) { previous = i; return i; } } }

            // A negative roll is treated as 0.
            if (usableRoll < 0) { usableRoll = 0; }
            int target = usableRoll % usable;
            int seen = 0;
            int selected = -1;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] == null) { continue; }
                if (seen == target) { selected = i; break; }
                seen++;
            }
            if (selected >= 0 && selected == previous)
            {
                for (int step = 1; step < clips.Length; step++)
                {
                    // The search wraps past the end of the array and stops at the next non-null
                    // clip.
                    int checkIndex = (selected + step) % clips.Length;
                    if (clips[checkIndex] != null) { selected = checkIndex; break; }
                }
            }

            previous = selected;
            return selected;
        }

        // Single downward ray at the foot; returns the name of the strongest terrain layer under it.
        public static string DominantLayerName(Vector3 feet, Transform body)
        {
            // The ray starts 1.6 above the feet and runs 3 units, so it reaches 1.4 below them.
            // Trigger colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(feet + Vector3.up * 1.6f, Vector3.down, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Terrain terrain = null;
            Vector3 point = feet;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null) { continue; }
                // Colliders that share the body's root are skipped, so the character's own
                // colliders are ignored.
                if (body != null && c.transform.root == body.root) { continue; }
                Terrain candidate = c.GetComponent<Terrain>();
                // Of the non-body hits, only the nearest one carrying a Terrain is kept.
                if (candidate == null || hits[i].distance >= best) { continue; }
                best = hits[i].distance;
                terrain = candidate;
                point = hits[i].point;
            }
            if (terrain == null || terrain.terrainData == null || terrain.terrainData.alphamapLayers == 0) { return null; }

            TerrainData data = terrain.terrainData;
            Vector3 local = point - terrain.transform.position;
            float width = Mathf.Max(0.001f, data.size.x);
            float depth = Mathf.Max(0.001f, data.size.z);
            // The hit point is normalised across the terrain size and scaled to alphamap cells.
            // For example, local x 50 on a width of 100 with alphamapWidth 513 gives 0.5 × 512,
            // which is cell 256.
            int mapX = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(local.x / width) * (data.alphamapWidth - 1)), 0, data.alphamapWidth - 1);
            int mapZ = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(local.z / depth) * (data.alphamapHeight - 1)), 0, data.alphamapHeight - 1);
            float[,,] map = data.GetAlphamaps(mapX, mapZ, 1, 1);
            int dominant = 0;
            float strongest = -1f;
            int count = map.GetLength(2);
            for (int i = 0; i < count; i++)
            {
                // The comparison is strict, so a tie keeps the lower layer index.
                if (map[0, 0, i] <= strongest) { continue; }
                strongest = map[0, 0, i];
                dominant = i;
            }
            TerrainLayer[] layers = data.terrainLayers;
            // Returns null when there is no matching TerrainLayer. ClipFor(null) then falls back
            // to the grass clip.
            if (layers == null || dominant < 0 || dominant >= layers.Length || layers[dominant] == null) { return null; }
            return layers[dominant].name;
        }

        public static AudioClip ClipFor(string layerName)
        {
            // The clip set is cached after the first successful load. If the resource is missing,
            // the load is retried on every call.
            if (clips == null) { clips = Resources.Load<WTFootstepClipSet>(ClipResource); }
            if (clips == null) { return null; }
            return IsStoneLayer(layerName) ? clips.stone : clips.grass;
        }

        public static void PlayLocal(GameObject owner, AudioSource combatSource, AudioClip clip)
        {
            if (owner == null || clip == null) { return; }
            WTLocalFootstepAudio audio = WTLocalFootstepAudio.Ensure(owner, LocalVolume);
            // Playback is skipped if the footstep source is the combat source passed in.
            if (audio.Source == null || audio.Source == combatSource) { return; }
            // The volume is reapplied before each play, so changes to the effects mix take effect
            // without calling ApplySavedVolume.
            audio.Apply(WTAlphaAudioMix.Effects);
            audio.Source.PlayOneShot(clip);
        }
    }
}
