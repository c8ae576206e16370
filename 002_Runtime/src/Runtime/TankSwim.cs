/*
 * Moves one fish inside a TankView's water, keeping a current target point and heading for it at a
 * speed set by the fish's size. Init must run first: until it has set the tank, Update does
 * nothing. TankView writes Hungry and Scared on every Sync, and these change both pace and how
 * targets are picked. When calm, the fish pauses at each reached target. When scared, it goes
 * straight to a new target, picking the candidate farthest from the tank's threat. Sprite fish are
 * mirrored to face their travel; 3D models are turned toward it.
 */
using UnityEngine;

namespace DorlaLix.Runtime
{
    // Fish behaviour inside the tank: random targets at a calm pace,
    // sprinting away from the threat during an attack.
    public sealed class TankSwim : MonoBehaviour
    {
        public bool Hungry;
        public bool Scared;
        public bool Model3D;
        private TankView _tank;
        private float _halfLen, _halfHeight;
        private Vector3 _target;
        private System.Random _rng;
        private float _speed;
        private float _wait;
        private float _baseScale;

        public void Init(TankView tank, float halfLen, float halfHeight, int seed)
        {
            _tank = tank;
            _halfLen = halfLen;
            _halfHeight = halfHeight;
            _rng = new System.Random(seed);
            // Smaller fish swim faster. For halfLen 0.3 the result is 0.25 + 0.15 / 0.3 = 0.75.
            // For halfLen 1 it is 0.4, and for halfLen 0.1 it is 1.75, which clamps to 0.9.
            _speed = Mathf.Clamp(0.25f + 0.15f / Mathf.Max(0.1f, halfLen), 0.2f, 0.9f);
            _baseScale = transform.localScale.x;
            transform.position = _tank.RandomInside(_halfLen, _halfHeight, _rng);
            _target = _tank.RandomInside(_halfLen, _halfHeight, _rng);
        }

        private Vector3 NextTarget()
        {
            if (!Scared)
                return _tank.RandomInside(_halfLen, _halfHeight, _rng);
            // Of a few random candidates, take the one farthest from the threat.
            Vector3 best = transform.position;
            float bestSq = -1f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 c = _tank.RandomInside(_halfLen, _halfHeight, _rng);
                float sq = (c - _tank.ThreatPosition).sqrMagnitude;
                if (sq > bestSq) { bestSq = sq; best = c; }
            }
            return best;
        }

        private void Update()
        {
            if (_tank == null) return;
            // Pauses end at once when the fish is scared, so it never sits still during an attack.
            if (_wait > 0f && !Scared) { _wait -= Time.deltaTime; return; }

            Vector3 to = _target - transform.position;
            float rate = Scared ? _speed * 2.2f : (Hungry ? _speed * 0.3f : _speed);
            if (to.magnitude < 0.05f)
            {
                _target = NextTarget();
                // A calm fish idles for up to 1.5 seconds before heading for the next target.
                _wait = Scared ? 0f : (float)_rng.NextDouble() * 1.5f;
                return;
            }
            // The step is capped at the remaining distance so the fish never overshoots the
            // target.
            Vector3 step = to.normalized * Mathf.Min(to.magnitude, rate * Time.deltaTime);
            transform.position += step;
            if (!Model3D)
            {
                TankView.FaceTravel(transform, step, _baseScale);
                return;
            }
            // Point the model along its travel on the horizontal plane.
            var flat = new Vector3(step.x, 0f, step.z);
            // A purely vertical step has no horizontal heading, so LookRotation would be undefined
            // and the rotation is kept.
            if (flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, Quaternion.LookRotation(flat, Vector3.up),
                    Mathf.Min(1f, Time.deltaTime * 6f));
        }
    }
}
