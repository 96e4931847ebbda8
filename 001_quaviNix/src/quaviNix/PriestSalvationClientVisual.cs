/*
 * Shows one client-side salvation visual built from the same effigy prefab, enlarged by a factor
 * of 1.45. The prefab cache and the missing-prefab flag are static fields of this class, separate
 * from the effigy visual's, so each class loads and reports on its own. Show creates on the first
 * call and moves on later calls, while Hide and OnDestroy remove the instance.
 */
using UnityEngine;

namespace quaviNix
{
    internal sealed class PriestSalvationClientVisual : MonoBehaviour
    {
        private const string PrefabResourcePath = "Models/Props/Effigy/WT_Priest_Effigy";
        private const float Scale = 1.45f;
        private static GameObject prefab;
        private static bool missingPrefabReported;
        private GameObject instance;

        public void Show(Vector3 position)
        {
            if (prefab == null)
                prefab = Resources.Load<GameObject>(PrefabResourcePath);

            if (prefab == null)
            {
                if (!missingPrefabReported)
                {
                    Debug.LogError("Missing Priest Effigy visual at " +
                        "Resources/Models/Props/Effigy/WT_Priest_Effigy.prefab");
                    missingPrefabReported = true;
                }
                return;
            }

            if (instance == null)
            {
                instance = Instantiate(prefab, position, Quaternion.identity);
                // Scale is set only at creation; later repositioning keeps it.
                instance.transform.localScale = Vector3.one * Scale;
                return;
            }

            instance.transform.SetPositionAndRotation(position, Quaternion.identity);
        }

        public void Hide()
        {
            if (instance != null)
                Destroy(instance);
            // Reset even when already destroyed, so Show can recreate the model.
            instance = null;
        }

        private void OnDestroy()
        {
            Hide();
        }
    }
}
