/*
 * Fades a TextMeshPro's alpha linearly from its starting value toward zero over duration seconds,
 * starting delay seconds after Start.
 */
using TMPro;
using UnityEngine;

namespace quaviNix
{
    [RequireComponent(typeof(TextMeshPro))]
    public class TextMeshFadeAlpha : MonoBehaviour
    {
        public TextMeshPro textMesh;
        public float duration = 1;
        public float delay;

        private float perSecond;
        private float startTime;

        void Start()
        {
            // Rate is starting alpha over duration: alpha 1 and duration 2 give 0.5 per second.
            perSecond = textMesh.color.a / duration;
            startTime = Time.time + delay;
        }

        void Update()
        {
            if (Time.time >= startTime)
            {
                Color c = textMesh.color;
                c.a -= perSecond * Time.deltaTime;
                textMesh.color = c;
            }
        }
    }
}
