using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Builds SpellFx.BuildLocal(Key) under this object's own transform at start; Stop removes it again.</summary>
    internal class FxVisual : MonoBehaviour
    {
        public string Key;
        public float Scale = 1f;

        private GameObject _built;

        private void Start()
        {
            if (!string.IsNullOrEmpty(Key))
            {
                // The effect is built in Start, so Key and Scale must be set before the first
                // frame. An empty Key builds nothing.
                _built = SpellFx.BuildLocal(Key, transform, Scale);
            }
        }

        public void Stop()
        {
            // Safe to call repeatedly. After the first call there is nothing left to destroy.
            if (_built != null)
            {
                UnityEngine.Object.Destroy(_built);
            }
            _built = null;
        }
    }
}
