// Stand-in for Studio.CameraControl: an orbit camera (pivot, Euler angles, offset, field of view) placed on the main camera each frame.
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Studio
{
    public partial class CameraControl : MonoBehaviour
    {
        public partial class CameraData
        {
            /// <summary>Pivot the camera orbits.</summary>
            public Vector3 pos = new Vector3(0f, 1f, 0f);
            /// <summary>Orbit Euler angles in degrees.</summary>
            public Vector3 rotate = new Vector3(10f, 180f, 0f);
            /// <summary>Offset of the camera from the pivot in orbit space (z = -distance).</summary>
            public Vector3 distance = new Vector3(0f, 0f, -4f);
            /// <summary>Field of view in degrees.</summary>
            public float parse = 23f;

            public CameraData() { }
            public CameraData(CameraData src) { Copy(src); }

            public void Copy(CameraData src)
            {
                if (src == null) return;
                pos = src.pos; rotate = src.rotate; distance = src.distance; parse = src.parse;
            }

            public void Set(Vector3 _pos, Vector3 _rotate, Vector3 _distance, float _parse)
            {
                pos = _pos; rotate = _rotate; distance = _distance; parse = _parse;
            }

            public JObject ToJson()
            {
                return new JObject { ["pos"] = J.V3(pos), ["rotate"] = J.V3(rotate), ["distance"] = J.V3(distance), ["parse"] = parse };
            }

            public static CameraData FromJson(JObject o)
            {
                var d = new CameraData();
                if (o == null) return d;
                d.pos = J.ToV3(o["pos"], d.pos);
                d.rotate = J.ToV3(o["rotate"], d.rotate);
                d.distance = J.ToV3(o["distance"], d.distance);
                if (o["parse"] != null) d.parse = (float)o["parse"];
                return d;
            }
        }

        public CameraData cameraData = new CameraData();
        public Camera mainCamera;

        public float fieldOfView
        {
            get { return cameraData.parse; }
            set { cameraData.parse = value; Apply(); }
        }

        public CameraData Export() { return new CameraData(cameraData); }

        public void Import(CameraData _data)
        {
            if (_data == null) return;
            cameraData.Copy(_data);
            Apply();
        }

        public void Reset() { cameraData = new CameraData(); Apply(); }

        /// <summary>Places the camera: rotation from the orbit angles, position = pivot + rotation * offset.</summary>
        public void Apply()
        {
            Quaternion q = Quaternion.Euler(cameraData.rotate);
            transform.rotation = q;
            transform.position = cameraData.pos + q * cameraData.distance;
            if (mainCamera == null) mainCamera = GetComponent<Camera>();
            if (mainCamera != null) mainCamera.fieldOfView = cameraData.parse;
        }

        private void LateUpdate() { Apply(); }
    }
}
