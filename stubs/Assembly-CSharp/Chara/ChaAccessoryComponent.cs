// Stand-in for the game's per-accessory component: the accessory's renderers and its move anchors.
using UnityEngine;

public partial class ChaAccessoryComponent : MonoBehaviour
{
    public Renderer[] rendNormal = new Renderer[0];
    public Transform trfMove01;
    public Transform trfMove02;
}
