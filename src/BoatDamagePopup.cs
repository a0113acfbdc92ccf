/*
 * Animates a floating damage text: after Initialize stores the TextMesh and its start time, each
 * LateUpdate drifts it upward, points its forward axis away from the main camera, fades alpha to
 * zero over one second and applies a short scale pulse.
 */
using UnityEngine;

namespace Syrolor.Boats
{
    internal sealed class BoatDamagePopup : MonoBehaviour
    {
        private TextMesh _text;
        private float _bornAt;

        internal void Initialize(TextMesh text)
        {
            _text = text;
            _bornAt = Time.unscaledTime;
        }

        private void LateUpdate()
        {
            if (_text == null) return;
            float age = Time.unscaledTime - _bornAt;
            transform.position += Vector3.up * (0.72f * Time.unscaledDeltaTime);
            Camera camera = Camera.main;
            if (camera != null)
            {
                Vector3 toCamera = transform.position - camera.transform.position;
                if (toCamera.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
                }
            }
            Color color = _text.color;
            color.a = 1f - Mathf.Clamp01(age / 1.0f);
            _text.color = color;
            // Example: at age 0.09 s the sine reaches π/2 and scale peaks at 1.22; from 0.18 s on
            // it stays 1.0.
            float scale = 1.0f + Mathf.Sin(Mathf.Clamp01(age / 0.18f) * Mathf.PI) * 0.22f;
            transform.localScale = Vector3.one * scale;
        }
    }
}
