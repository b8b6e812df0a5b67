// Stand-in for the game's title screen: its buttons enter the Character Maker.
using UnityEngine;

public partial class TitleScene : MonoBehaviour
{
    public void OnCustomFemale() { GameScenes.LoadMaker(1); }

    public void OnCustomMale() { GameScenes.LoadMaker(0); }
}
