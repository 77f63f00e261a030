// Stand-in for Unity's UI and physics pieces that src/ touches: UnityEngine.UI (Graphic, Image,
// LayoutElement), TMPro.TMP_Text, Rigidbody and ConfigurableJoint. Plain state only.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }
    public class Image : Graphic { }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        /// <summary>Stand-in: ten units per character.</summary>
        public float preferredWidth => text.Length * 10f;
    }
}

namespace UnityEngine
{
    public sealed class Rigidbody : Component { }

    public sealed class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }
}
