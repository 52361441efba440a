/*
 * Bobs the object along Axis by up to Amplitude either side of its starting local position once
 * every Period seconds, while spinning it Spin degrees per second about the same axis. The random
 * phase of 0 to 10 seconds keeps several copies out of step.
 */
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Gentle bob and turn around Axis, starting at a random phase.</summary>
    internal class Hover : MonoBehaviour
    {
        public float Amplitude = 0.012f;
        public float Period = 2.6f;
        public float Spin = 25f;
        public Vector3 Axis = Vector3.forward;
        private Vector3 _home;
        private Quaternion _rot;
        private float _phase;

        private void Awake()
        {
            _home = transform.localPosition;
            _rot = transform.localRotation;
            _phase = UnityEngine.Random.value * 10f;
        }

        private void Update()
        {
            float t = Time.time + _phase;
            transform.localPosition = _home + Axis * (Mathf.Sin(t * Mathf.PI * 2f / Period) * Amplitude);
            transform.localRotation = _rot * Quaternion.AngleAxis(t * Spin, Axis);
        }
    }
}
