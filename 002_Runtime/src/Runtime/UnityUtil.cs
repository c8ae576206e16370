using System.Linq;
using UnityEngine;

namespace DorlaLix.Runtime {

    public static class UnityUtil {
        static Camera _camera;
        static int _frame = -1;

        /// <summary>
        /// The camera the player looks through: the main camera, else the deepest enabled one
        /// drawing to the screen (the game's UI cameras render into textures). Looked up once a
        /// frame, since every sprite fish asks.
        /// </summary>
        public static Camera ViewCamera() {
            // Unity's null check also catches a destroyed camera and forces a fresh lookup
            // mid-frame. A null result is looked up again on every call.
            if (_frame == Time.frameCount && _camera != null) return _camera;
            _frame = Time.frameCount;
            _camera = Camera.main;
            if (_camera == null || !_camera.isActiveAndEnabled)
                _camera = Camera.allCameras.Where(c => c.targetTexture == null).OrderByDescending(c => c.depth).FirstOrDefault();
            return _camera;
        }
    }
}
