using UnityEngine;

namespace DorlaLix.Runtime
{
    // The stand-in attacker: circles the tank outside the glass and rams it every few
    // seconds. Leave sends it off (sinking belly up when defeated, swimming away when the
    // attack timed out); then it removes itself, so the next attack can bring a new one.
    public sealed class TankThreat : MonoBehaviour
    {
        private const float Gap = 0.6f;          // circling distance from the glass
        private const float LeaveSeconds = 3f;
        private TankView _tank;
        private float _baseScale;
        private float _angle;
        private float _nextRam;
        private bool _ramming;
        private bool _defeated;
        private float _goneAt;

        public bool Leaving { get; private set; }

        public void Init(TankView tank)
        {
            _tank = tank;
            // FaceTravel only flips the sign of this X scale.
            _baseScale = transform.localScale.x;
            _angle = UnityEngine.Random.value * 360f;
            // The first ram comes 2 s after the fish appears.
            _nextRam = Time.time + 2f;
            transform.position = Circle(_angle);
        }

        public void Leave(bool defeated)
        {
            // Only the first call counts; a later Leave cannot change defeated into fled.
            if (Leaving) return;
            Leaving = true;
            _defeated = defeated;
            _goneAt = Time.time + LeaveSeconds;
            if (defeated) DeadFloat.BellyUp(this);
        }

        // A point at mid-water height on the ellipse around the tank that passes Gap off the
        // corners, so it never comes closer to the glass.
        private Vector3 Circle(float degrees)
        {
            // An ellipse with semi-axes √2·a and √2·b passes through (a, b). With OuterSize.x 3.12
            // and Gap 0.6, half.x = (1.56 + 0.6) * 1.414 ≈ 3.05.
            Vector3 half = (_tank.OuterSize / 2f + Vector3.one * Gap) * 1.414f;
            float a = degrees * Mathf.Deg2Rad;
            return _tank.transform.TransformPoint(Mathf.Cos(a) * half.x,
                (TankView.SandTop + _tank.WaterTop) / 2f, Mathf.Sin(a) * half.z);
        }

        private static Vector3 Toward(Vector3 from, Vector3 to, float speed)
        {
            Vector3 d = to - from;
            return from + d.normalized * Mathf.Min(d.magnitude, speed * Time.deltaTime);
        }

        private void Update()
        {
            if (_tank == null) return;
            Vector3 from = transform.position;
            Vector3 local = _tank.transform.InverseTransformPoint(from);
            if (Leaving)
            {
                if (Time.time >= _goneAt) { Destroy(gameObject); return; }
                // Direction straight out from the tank's vertical axis, in the horizontal plane.
                // At the centre it is zero.
                Vector3 away = _tank.transform.rotation * new Vector3(local.x, 0f, local.z).normalized;
                transform.position += (_defeated ? Vector3.down * 0.5f : away * 3f) * Time.deltaTime;
            }
            else if (_ramming)
            {
                Vector3 half = _tank.OuterSize / 2f;
                // A hit counts within 0.1 of the outer frame on both horizontal axes. Until then
                // it heads for the tank axis at its current height.
                if (Mathf.Abs(local.x) <= half.x + 0.1f && Mathf.Abs(local.z) <= half.z + 0.1f)
                {
                    _tank.Rammed();
                    _ramming = false;
                    _nextRam = Time.time + UnityEngine.Random.Range(2f, 4f);
                }
                else
                    transform.position = Toward(from, _tank.transform.TransformPoint(0f, local.y, 0f), 3f);
            }
            else
            {
                _angle += 20f * Time.deltaTime;
                transform.position = Toward(from, Circle(_angle), 1.5f);
                // Ramming starts on the frame after the circling step that reaches the ram time.
                _ramming = Time.time >= _nextRam;
            }
            TankView.FaceTravel(transform, transform.position - from, _baseScale);
        }
    }
}
