// Stand-in for Unity's CanvasGroup (not the real engine): alpha and the interactable flag as plain data.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha
        {
            get => _alpha;
            set => _alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;
    }
}
