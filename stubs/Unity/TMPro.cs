// Stand-in for TextMesh Pro's UI text (TMPro.TextMeshProUGUI): it keeps its text; nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public bool richText = true;
    }
}
