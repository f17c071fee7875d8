// Stand-in for the Unity engine's UI and TextMeshPro packages (UnityEngine.UI, TMPro). It draws
// nothing: graphics only keep their colour, alpha and text.
namespace UnityEngine.UI
{
    public class CanvasRenderer
    {
        float alpha = 1;
        public float GetAlpha() { return alpha; }
        public void SetAlpha(float alpha) { this.alpha = alpha; }
    }

    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        public CanvasRenderer canvasRenderer { get; } = new CanvasRenderer();

        /// <summary>Nothing is drawn, so the fade ends at once at the alpha it was sent to.</summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        [field: UnityEngine.SerializeField] public string text { get; set; } = "";

        public float alpha
        {
            get { return color.a; }
            set { var c = color; c.a = value; color = c; }
        }
    }
}
