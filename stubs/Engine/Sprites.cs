// Stand-in for the Unity engine's sprite rendering: a SpriteRenderer is a renderer holding its sprite
// and tint; nothing is drawn.
namespace UnityEngine
{
    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }
    }

}
