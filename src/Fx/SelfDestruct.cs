using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Removes an effect object after Life seconds: objects without a valid network view are destroyed locally, networked ones are destroyed by their owner through the net scene. Only attach to objects that are never meant to persist.</summary>
    internal class SelfDestruct : MonoBehaviour
    {
        public float Life = 3f;

        private ZNetView _nview;
        private float _age;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Without a usable network view, this is a one-shot local timer. Changing Life after
            // Start has no effect on that timer.
            if (_nview == null || !_nview.IsValid())
            {
                Destroy(gameObject, Life);
            }
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            _age += Time.deltaTime;
            // Only the owner destroys, and it does so through the net scene so the record is
            // removed for every peer. Non-owners keep ageing and wait for that removal.
            if (_age >= Life && _nview.IsOwner() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
