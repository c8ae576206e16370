using UnityEngine;

namespace DorlaLix.Runtime
{
    // A fish that died in the tank: belly up and darkened, it floats to the water surface,
    // lingers there a moment and then removes itself (the tank no longer tracks the body).
    public sealed class DeadFloat : MonoBehaviour
    {
        private const float Rise = 0.15f;    // metres per second
        private TankView _tank;
        private float _linger = 2f;

        public void Init(TankView tank)
        {
            _tank = tank;
            BellyUp(this);
        }

        /// <summary>Belly up and darkened; also a defeated TankThreat.</summary>
        internal static void BellyUp(Component fish)
        {
            var sprite = fish.GetComponent<SpriteFish>();
            if (sprite == null)
            {
                // A 3D model faces its travel: roll it over.
                fish.transform.Rotate(0f, 0f, 180f);
                return;
            }
            // A sprite's rotation is its billboard, so it is flipped by its scale.
            Vector3 s = fish.transform.localScale;
            // Abs makes the flip idempotent, so calling BellyUp again keeps the sprite upside
            // down.
            s.y = -Mathf.Abs(s.y);
            fish.transform.localScale = s;
            sprite.Blend(Color.black, 0.5f);
        }

        private void Update()
        {
            // Without a tank the body neither rises nor is ever destroyed.
            if (_tank == null) return;
            Vector3 local = _tank.transform.InverseTransformPoint(transform.position);
            // The target sits 0.05 below the water top and is measured in the tank's local space,
            // so the body stops just under the surface even if the tank is moved or scaled.
            float top = _tank.WaterTop - 0.05f;
            if (local.y < top)
            {
                // Min keeps the body from overshooting the target. At Rise 0.15, a fish 0.6 below
                // the target takes 4 seconds to get there.
                local.y = Mathf.Min(top, local.y + Rise * Time.deltaTime);
                transform.position = _tank.transform.TransformPoint(local);
            }
            else if ((_linger -= Time.deltaTime) <= 0f)
                Destroy(gameObject);
        }
    }
}
