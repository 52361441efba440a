/*
 * The owner writes the holder's id under "fxf" and the local offset under "fxo" once. After that,
 * at most every 0.5 seconds, it pushes the record's position when the object has moved more than
 * 0.5 units (0.25 squared). Other peers look the holder up through ZNetScene and then copy its
 * position and rotation every LateUpdate.
 */
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Keeps a networked VFX object attached to a character: the owning peer records the holder and the object's offset in the holder's local space on the record, and every other peer follows that holder with the stored offset.</summary>
    internal class NetAttach : MonoBehaviour
    {
        private ZNetView _nview;
        private Transform _target;
        private Vector3 _offset;
        private bool _sent;
        private float _sync;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            if (_nview.IsOwner())
            {
                if (!_sent && transform.parent != null)
                {
                    Character holder = GetComponentInParent<Character>();
                    ZNetView holderView = holder != null ? holder.GetComponent<ZNetView>() : null;
                    if (holderView != null && holderView.IsValid())
                    {
                        zdo.Set("fxf", holderView.GetZDO().m_uid);
                        zdo.Set("fxo", holder.transform.InverseTransformPoint(transform.position));
                    }
                    // This is set even when no valid holder is found, so the owner makes only one
                    // attempt and never writes "fxf" later.
                    _sent = true;
                }
                _sync -= Time.deltaTime;
                if (_sync <= 0f)
                {
                    _sync = 0.5f;
                    if ((zdo.GetPosition() - transform.position).sqrMagnitude > 0.25f)
                    {
                        zdo.SetPosition(transform.position);
                    }
                }
                return;
            }
            // This lookup is retried every frame until the holder's instance is loaded. If the
            // followed object is destroyed, Unity's null check sends the code back here.
            if (_target == null)
            {
                if (ZNetScene.instance == null)
                {
                    return;
                }
                ZDOID id = zdo.GetZDOID("fxf");
                if (id == ZDOID.None)
                {
                    return;
                }
                GameObject holder = ZNetScene.instance.FindInstance(id);
                if (holder == null)
                {
                    return;
                }
                _target = holder.transform;
                _offset = zdo.GetVec3("fxo", Vector3.zero);
            }
            // Running in LateUpdate places the object after the holder has moved this frame; the
            // stored offset turns with the holder's rotation.
            transform.position = _target.TransformPoint(_offset);
            transform.rotation = _target.rotation;
        }
    }
}
