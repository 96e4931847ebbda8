/*
 * Supplies an NPC's display name and writes it into a child TextMeshPro label named NameOverlay,
 * both at startup and whenever inspector values change.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class WTNpcDisplayName : MonoBehaviour, IEntityDisplayName
    {
        [SerializeField] string displayName;

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(displayName)) return displayName;
                // Falls back to the object name, so "Gate_Guard(Clone)" becomes "Gate Guard".
                return gameObject.name.Replace("_", " ").Replace("(Clone)", "").Trim();
            }
        }

        void Awake()
        {
            ApplyNameplate();
        }

        void OnValidate()
        {
            ApplyNameplate();
        }

        void ApplyNameplate()
        {
            // Searches inactive children as well and uses the first match.
            var overlay = GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(candidate => candidate.gameObject.name == "NameOverlay");
            if (overlay != null)
                overlay.text = DisplayName;
        }
    }
}
