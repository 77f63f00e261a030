/*
 * Renders an underwater tint on the camera it is attached to. UpdateWater feeds the state object
 * and enables the behaviour only while strength is above zero, so the image effect runs only then.
 * Each frame the image is copied through, then a blurred, down-sampled copy and a blue gradient
 * are blended over it at strength-scaled alpha.
 */
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal sealed class WaterScreen : MonoBehaviour
    {
        private readonly WaterScreenState _state = new WaterScreenState();
        private Material _blend;
        private Texture2D _haze;
        private bool _missingShader;

        private void Awake()
        {
            enabled = false;
        }

        internal void UpdateWater(bool firstPerson, float clearance, float margin)
        {
            _state.Update(firstPerson, clearance, margin, Time.frameCount, Time.unscaledDeltaTime);
            enabled = _state.Strength > 0f;
        }

        internal void Reset()
        {
            _state.Reset();
            enabled = false;
        }

        private bool EnsureResources()
        {
            if (_blend != null) return true;
            // A failed shader lookup is remembered so the warning is logged once.
            if (_missingShader) return false;
            Shader shader = Shader.Find("UI/Default");
            if (shader == null || !shader.isSupported)
            {
                _missingShader = true;
                Debug.LogWarning("First Person POV: UI/Default is unavailable; underwater screen cannot render.");
                return false;
            }
            _blend = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // A 2 by 32 vertical gradient, darker on the bottom row and lighter at the top,
            // stretched over the screen as haze.
            _haze = new Texture2D(2, 32, TextureFormat.RGBA32, false)
            {
                name = "First Person POV water haze",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color dark = new Color(3f / 255f, 59f / 255f, 73f / 255f, 1f);
            Color light = new Color(10f / 255f, 90f / 255f, 125f / 255f, 1f);
            for (int row = 0; row < 32; row++)
            {
                Color color = Color.Lerp(dark, light, row / 31f);
                _haze.SetPixel(0, row, color);
                _haze.SetPixel(1, row, color);
            }
            // Uploads the pixels and drops the CPU-side copy.
            _haze.Apply(false, true);
            return true;
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // If the camera is no longer allowed, the state resets, which leaves strength at zero
            // and skips the blend below.
            if (!FirstPersonPOVPlugin.WaterScreenAllowed(GetComponent<Camera>())) Reset();
            // The plain copy comes first so destination is always filled even when no tint is
            // drawn.
            Graphics.Blit(source, destination);
            if (_state.Strength <= 0f || !EnsureResources()) return;

            RenderTexture wide = null;
            RenderTexture softened = null;
            RenderTexture blurred = null;
            try
            {
                // Stepping down through 1/4, 1/12 and 1/24 with bilinear filtering blurs the
                // image, e.g. 1920×1080 gives 480×270, 160×90 and 80×45.
                wide = Buffer(source, 4);
                softened = Buffer(source, 12);
                blurred = Buffer(source, 24);
                Graphics.Blit(source, wide);
                Graphics.Blit(wide, softened);
                Graphics.Blit(softened, blurred);
                _blend.color = new Color(1f, 1f, 1f, _state.Strength);
                Graphics.Blit(blurred, destination, _blend);
                _blend.color = new Color(1f, 1f, 1f, 0.72f * _state.Strength);
                Graphics.Blit(_haze, destination, _blend);
            }
            finally
            {
                // Temporaries are released even if a blit throws.
                if (wide != null) RenderTexture.ReleaseTemporary(wide);
                if (softened != null) RenderTexture.ReleaseTemporary(softened);
                if (blurred != null) RenderTexture.ReleaseTemporary(blurred);
            }
        }

        private static RenderTexture Buffer(RenderTexture source, int divisor)
        {
            // Sizes never fall below 1 pixel, and no depth buffer is requested.
            RenderTexture buffer = RenderTexture.GetTemporary(
                Mathf.Max(1, source.width / divisor), Mathf.Max(1, source.height / divisor),
                0, source.format);
            buffer.filterMode = FilterMode.Bilinear;
            buffer.wrapMode = TextureWrapMode.Clamp;
            return buffer;
        }

        private void OnDestroy()
        {
            if (_blend != null) Destroy(_blend);
            if (_haze != null) Destroy(_haze);
        }
    }
}
