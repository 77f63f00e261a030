/*
 * Draws an underwater screen effect on a camera. UpdateWater feeds WaterScreenState each frame and
 * enables the component only while strength is above zero, so the image hook runs only then. When
 * it runs, the frame is copied and shrunk to a quarter, a twelfth and then a twenty-fourth of its
 * size with bilinear filtering. That soft copy and a vertical haze gradient are then blended over
 * the frame with strength as alpha. The material and texture are built on first use and destroyed
 * with the component.
 */
using UnityEngine;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal enum BodyFadeTestMode { Off, Native, Manual, Early, Visible }

    internal sealed class WaterScreen : MonoBehaviour
    {
        private Material _blend;
        private Texture2D _haze;
        private readonly WaterScreenState _state = new WaterScreenState();
        private bool _missingShader;

        private void Awake() => enabled = false;

        internal void UpdateWater(bool firstPerson, float clearance, float margin)
        {
            _state.Update(firstPerson, clearance, margin, Time.frameCount, Time.unscaledDeltaTime);
            enabled = _state.Strength > 0;
        }

        internal void Reset()
        {
            _state.Reset();
            enabled = false;
        }

        private bool EnsureResources()
        {
            if (_blend) return true;
            // Set after a failed shader lookup, so the warning is logged once and the lookup is
            // not retried every frame.
            if (_missingShader) return false;
            Shader shader = Shader.Find("UI/Default");
            if (!shader || !shader.isSupported)
            {
                _missingShader = true;
                Debug.LogWarning("First Person POV: UI/Default is unavailable; underwater screen cannot render.");
                return false;
            }
            _blend = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _haze = new Texture2D(2, 32, TextureFormat.RGBA32, false)
            {
                name = "First Person POV water haze",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color top = new Color(.011764706f, .23137255f, .28627452f);
            Color bottom = new Color(.039215688f, .3529412f, .49019608f);
            for (int y = 0; y < 32; y++)
            {
                Color color = Color.Lerp(top, bottom, y / 31f);
                _haze.SetPixel(0, y, color); _haze.SetPixel(1, y, color);
            }
            // Builds no mipmaps and drops the CPU-side copy, since the pixels never change again.
            _haze.Apply(false, true);
            return true;
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // When the plugin disallows this camera, the state is cleared and the component
            // disabled, but this frame is still passed through unchanged.
            if (!FirstPersonPOVPlugin.WaterScreenAllowed(GetComponent<Camera>())) Reset();
            Graphics.Blit(source, destination);
            if (_state.Strength <= 0 || !EnsureResources()) return;
            RenderTexture mask = null, blur = null, refraction = null;
            try
            {
                mask = Buffer(source, 4);
                blur = Buffer(source, 12);
                refraction = Buffer(source, 24);
                Graphics.Blit(source, mask);
                Graphics.Blit(mask, blur);
                Graphics.Blit(blur, refraction);
                _blend.color = new Color(1, 1, 1, _state.Strength);
                // UI/Default blends by alpha, so the tint alpha sets how much of the blurred image
                // covers the frame. The haze then goes on at 72% of that.
                Graphics.Blit(refraction, destination, _blend);
                _blend.color = new Color(1, 1, 1, 0.72f * _state.Strength);
                Graphics.Blit(_haze, destination, _blend);
            }
            finally
            {
                // Temporary buffers go back to the pool even if a blit throws.
                if (mask) RenderTexture.ReleaseTemporary(mask);
                if (blur) RenderTexture.ReleaseTemporary(blur);
                if (refraction) RenderTexture.ReleaseTemporary(refraction);
            }
        }

        private static RenderTexture Buffer(RenderTexture source, int divisor)
        {
            RenderTexture buffer = RenderTexture.GetTemporary(Mathf.Max(1, source.width / divisor),
                Mathf.Max(1, source.height / divisor), 0, source.format);
            buffer.filterMode = FilterMode.Bilinear; buffer.wrapMode = TextureWrapMode.Clamp;
            return buffer;
        }

        private void OnDestroy()
        {
            // HideAndDontSave objects are not unloaded with scenes, so they are destroyed here.
            if (_blend) Destroy(_blend);
            if (_haze) Destroy(_haze);
        }
    }
}
