// Stand-in for TextMesh Pro (TMPro): text components that hold their text; nothing is drawn.
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
