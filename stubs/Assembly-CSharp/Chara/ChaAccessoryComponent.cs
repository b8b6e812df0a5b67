// Stand-in for the game's per-accessory component: the accessory's renderers and its move anchors.
using UnityEngine;

public partial class ChaAccessoryComponent : MonoBehaviour
{
    public Renderer[] rendNormal = new Renderer[0];
    public Transform trfMove01;
    public Transform trfMove02;
    public Color defColor01 = Color.white, defColor02 = Color.white, defColor03 = Color.white, defColor04 = Color.white;
    public bool useColor01 = true, useColor02 = true, useColor03, useColor04;
}
