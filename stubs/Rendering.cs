// Stand-in for the Unity engine (cameras, audio listener, renderers). It draws nothing: a camera
// only projects points onto a fixed screen size, a renderer only keeps its state.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public const int screenWidth = 1920, screenHeight = 1080;

        [field: SerializeField] public float fieldOfView { get; set; } = 60;

        /// <summary>A plain perspective onto the fixed screen: pixels from the bottom left, z the
        /// distance along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            float scale = screenHeight / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Max(local.z, 1e-5f);
            return new Vector3(screenWidth / 2f + local.x * scale, screenHeight / 2f + local.y * scale, local.z);
        }
    }

    public class AudioListener : Behaviour { }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }
}
