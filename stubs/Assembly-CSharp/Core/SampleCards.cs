// Stand-in for the sample cards an install ships: writes a female and a male card and a coordinate card under UserData.
using System.IO;
using UnityEngine;

public static partial class SampleCards
{
    public static void Write(string gameRoot)
    {
        string chara = Path.Combine(Path.Combine(gameRoot, "UserData"), "chara");
        string female = Path.Combine(chara, "female"), male = Path.Combine(chara, "male");
        string coord = Path.Combine(Path.Combine(gameRoot, "UserData"), "coordinate");
        Directory.CreateDirectory(female);
        Directory.CreateDirectory(male);
        Directory.CreateDirectory(coord);

        ChaFileControl f = ChaFileControl.NewDefault(1);
        f.parameter.fullname = "Sample Female";
        f.custom.face.shapeValueFace[0] = 0.4f;
        f.custom.hair.parts[0].id = 1;
        f.pngData = CardIO.BlankPng(252, 352, new Color(0.95f, 0.75f, 0.8f, 1f));
        f.SaveCharaFile(Path.Combine(female, "sample_female.png"), 1, true);

        ChaFileControl m = ChaFileControl.NewDefault(0);
        m.parameter.fullname = "Sample Male";
        m.pngData = CardIO.BlankPng(252, 352, new Color(0.7f, 0.8f, 0.95f, 1f));
        m.SaveCharaFile(Path.Combine(male, "sample_male.png"), 0, true);

        ChaFileCoordinate c = new ChaFileCoordinate();
        c.CopyFrom(f.coordinate[1]);
        c.pngData = CardIO.BlankPng(252, 352, new Color(0.8f, 0.95f, 0.8f, 1f));
        c.SaveFile(Path.Combine(coord, "sample_coordinate.png"));
    }
}
