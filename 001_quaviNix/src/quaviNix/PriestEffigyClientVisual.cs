/*
 * Shows one client-side priest effigy model at a given position. The prefab is loaded from
 * Resources on first use and cached in a static field shared by every instance of this class. If
 * it is missing, the error is logged once per class through a static flag. Show creates the model
 * on its first call and only moves it after that, while Hide and OnDestroy remove it.
 */
using UnityEngine;

namespace quaviNix
{
    internal sealed class PriestEffigyClientVisual : MonoBehaviour
    {
        private const string PrefabResourcePath = "Models/Props/Effigy/WT_Priest_Effigy";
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

            // The first successful Show spawns the model; later calls only reposition it.
            if (instance == null)
            {
                instance = Instantiate(prefab, position, Quaternion.identity);
                return;
            }

            instance.transform.SetPositionAndRotation(position, Quaternion.identity);
        }

        public void Hide()
        {
            if (instance != null)
                Destroy(instance);
            // Cleared even when the model was already gone, so the next Show builds a fresh one.
            instance = null;
        }

        private void OnDestroy()
        {
            Hide();
        }
    }
}
