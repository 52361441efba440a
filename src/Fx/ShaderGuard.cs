using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Re-resolves the shaders of every renderer under this object each time it is enabled.</summary>
    internal class ShaderGuard : MonoBehaviour
    {
        /// <summary>
        /// Runs on every enable, not only the first, so the shaders are resolved again each time a
        /// pooled or toggled object is shown.
        /// </summary>
        private void OnEnable()
        {
            Bundles.FixShaders(gameObject, null);
        }
    }
}
