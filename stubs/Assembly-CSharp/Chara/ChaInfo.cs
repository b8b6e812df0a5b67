// Stand-in for the game's ChaInfo: the character's file blocks and part objects (base of ChaControl).
using UnityEngine;

public partial class ChaInfo : MonoBehaviour
{
    public ChaFileControl chaFile;
    public ChaFileFace fileFace;
    public ChaFileBody fileBody;
    public ChaFileHair fileHair;
    public ChaFileStatus fileStatus;
    public ChaFileParameter fileParam;
    public ChaFileCoordinate nowCoordinate;
    public ChaListControl lstCtrl;
    public byte sex;
    public int chaID;
    public GameObject[] objClothes = new GameObject[ChaFileDefine.ClothesKindCount];
    public GameObject[] objAccessory = new GameObject[ChaFileDefine.AccessorySlotCount];
    public GameObject[] objHair = new GameObject[ChaFileDefine.HairKindCount];
    public GameObject objBody;
    public GameObject objHead;
    public Animator animBody;
    public Material customMatBody;
    public Material customMatFace;
}
