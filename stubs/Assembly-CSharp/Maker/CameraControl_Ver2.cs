// Stand-in for the Maker camera controller: orbits the camera around a pivot from angle, offset and field of view.
using UnityEngine;

public partial class CameraControl_Ver2 : MonoBehaviour
{
    public Vector3 targetPos = new Vector3(0f, 0.9f, 0f);
    public Vector3 cameraAngle = new Vector3(0f, 180f, 0f);
    public Vector3 cameraDir = new Vector3(0f, 0f, -3f);
    public float fieldOfView = 23f;

    private void Start() { Apply(); }

    private void LateUpdate() { Apply(); }

    /// <summary>Places the transform from the orbit state and sets the camera's field of view.</summary>
    public void Apply()
    {
        Quaternion rot = Quaternion.Euler(cameraAngle);
        transform.rotation = rot;
        transform.position = targetPos + rot * cameraDir;
        var cam = GetComponent<Camera>();
        if (cam != null) cam.fieldOfView = fieldOfView;
    }
}
