// Stand-in for the engine (Unity): UI graphics.
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A plain field here; setting Unity's Graphic.color also marks the graphic for redrawing.
        /// </summary>
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
    }

    public partial class Text : Graphic
    {
        public string text = "";
    }
}
