/*
 * Shows a pink 1/2 or 2/2 text above its owner for donation progress. The text is built at runtime
 * in Awake and turned toward the main camera every frame.
 */
using UnityEngine;

namespace MuffetMod
{
    // Visual-only local object; it is not serialized by Unity Netcode.
    public sealed class MuffetProgressLabel : MonoBehaviour
    {
        TextMesh label;

        void Awake()
        {
            var textObject = new GameObject("Donation_Progress_1_of_2");
            textObject.transform.SetParent(transform, false);
            textObject.transform.localPosition = new Vector3(0.68f, 2.05f, 0f);
            label = textObject.AddComponent<TextMesh>();
            label.text = "";
            // If the built-in font cannot be loaded, the exception is swallowed and the TextMesh
            // keeps its default font.
            try
            {
                var builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (builtin != null)
                {
                    label.font = builtin;
                    var renderer = textObject.GetComponent<MeshRenderer>();
                    if (renderer != null) renderer.sharedMaterial = builtin.material;
                }
            }
            catch (System.Exception) { }
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.characterSize = 0.045f;
            label.fontSize = 44;
            label.color = new Color(1f, 0.68f, 0.86f, 1f);
        }

        public void SetProgress(int completed)
        {
            if (label == null) return;
            // Zero or negative counts blank the label, and anything above two still shows 2/2.
            label.text = completed >= 2 ? "2/2" : completed == 1 ? "1/2" : "";
        }

        void LateUpdate()
        {
            if (label == null || Camera.main == null) return;
            var t = label.transform;
            // LateUpdate runs after Update, so the label's forward axis is set from the camera
            // toward the label using the frame's final positions.
            t.rotation = Quaternion.LookRotation(t.position - Camera.main.transform.position, Vector3.up);
        }
    }
}
