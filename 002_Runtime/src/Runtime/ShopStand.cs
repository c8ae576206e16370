using UnityEngine;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// A free-standing cosmetic display stand.
    /// </summary>
    public sealed class ShopStand : MonoBehaviour
    {
        /// <summary>The transform of the item currently on display.</summary>
        public Transform Display { get; private set; }
        /// <summary>
        /// Size is a fixed nominal value, not measured from the meshes. Outline holds only the post
        /// and top, never the display.
        /// </summary>
        public Vector3 Size    { get; private set; }
        public GameObject[] Outline { get; private set; }

        /// <summary>
        /// Factory: creates a stand at <paramref name="groundPos"/> with the given
        /// GameObject as its display slab. displayHeight is the world-space resting height.
        /// </summary>
        public static ShopStand Create(string name, Vector3 groundPos, Quaternion rot,
                                       GameObject display, float displayHeight = 1.05f)
        {
            var root = new GameObject(name);
            root.transform.SetPositionAndRotation(groundPos, rot);
            var stand = root.AddComponent<ShopStand>();

            // Plinth post; keeps its collider
            var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Local values are kept, so a unit cube scaled to 0.9 tall and raised 0.45 rests its
            // base on the ground point.
            post.name = "Post"; post.transform.SetParent(root.transform, false);
            post.transform.localScale = new Vector3(0.45f, 0.9f, 0.45f);
            post.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            post.GetComponent<MeshRenderer>().sharedMaterial =
                SpriteMaterial.CreatePlain(new Color(0.42f, 0.30f, 0.20f), PlainBlend.Opaque);

            var top = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed at once so only the post collides. The slab spans 0.90 to
            // 0.96 and sits flush on the post.
            top.name = "Top"; Object.DestroyImmediate(top.GetComponent<Collider>());
            top.transform.SetParent(root.transform, false);
            top.transform.localScale = new Vector3(0.6f, 0.06f, 0.6f);
            top.transform.localPosition = new Vector3(0f, 0.93f, 0f);
            top.GetComponent<MeshRenderer>().sharedMaterial =
                SpriteMaterial.CreatePlain(new Color(0.30f, 0.21f, 0.14f), PlainBlend.Opaque);

            if (display != null)
            {
                // The display's prior world pose is discarded. The default 1.05 is a local height,
                // 0.09 above the slab.
                display.transform.SetParent(root.transform, false);
                display.transform.localPosition = new Vector3(0f, displayHeight, 0f);
                stand.Display = display.transform;
            }

            // Nominal size for outline fit
            stand.Size    = new Vector3(0.7f, 1.5f, 0.7f);
            stand.Outline = new[] { post, top };

            return stand;
        }

        /// <summary>
        /// The item turns 35 degrees per second about its own Y axis, one full turn in about 10.3
        /// s.
        /// </summary>
        void Update()
        {
            // Gentle revolve so the item reads from every angle, like a shop counter display
            if (Display != null)
                Display.Rotate(0f, 35f * Time.deltaTime, 0f);
        }
    }
}
