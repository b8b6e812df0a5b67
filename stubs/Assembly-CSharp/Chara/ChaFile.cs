// Stand-in for the game's character/coordinate card files: a real PNG thumbnail, a marker, then a JSON payload.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class ChaFile
{
    [JsonIgnore] public byte[] pngData;
    public ChaFileCustom custom = new ChaFileCustom();
    public ChaFileCoordinate[] coordinate = NewCoordinates();
    public ChaFileParameter parameter = new ChaFileParameter();
    public ChaFileStatus status = new ChaFileStatus();

    /// <summary>Bumped each time the whole file is replaced by a load (ChaControl uses it to know its copy is stale).</summary>
    [JsonIgnore] public int loadVersion;
    /// <summary>Run before the file is written (ChaControl persists its live coordinate through it).</summary>
    [JsonIgnore] public Action beforeSave;

    private static ChaFileCoordinate[] NewCoordinates()
    {
        var c = new ChaFileCoordinate[ChaFileDefine.CoordinateCount];
        for (int i = 0; i < c.Length; i++) c[i] = new ChaFileCoordinate();
        return c;
    }
}

public partial class ChaFileControl : ChaFile
{
    public const string CardMarker = "KKMCP-STANDIN-CHARA";

    [JsonIgnore] public string charaFileName { get; set; }

    /// <summary>
    /// Cards in this stub are a PNG, a newline-wrapped marker line and UTF-8 JSON, which CardIO
    /// reads, whereas the game's cards carry MessagePack-serialized blocks after the PNG, so a card
    /// written by one cannot be read by the other.
    /// </summary>
    public bool LoadCharaFile(string path, byte sex, bool noLoadPng = false, bool noLoadStatus = true)
    {
        byte[] data;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            data = File.ReadAllBytes(path);
        }
        catch { return false; }
        var loaded = CardIO.ReadChara(data);
        if (loaded == null) return false;
        if (sex != 255 && loaded.parameter != null && loaded.parameter.sex != sex) return false;
        CopyFrom(loaded, noLoadPng, noLoadStatus);
        charaFileName = Path.GetFileName(path);
        return true;
    }

    public bool SaveCharaFile(string path, byte sex, bool newFile = true)
    {
        try
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return false;
            if (sex == 0 || sex == 1) parameter.sex = sex;
            File.WriteAllBytes(path, SaveToBytes());
            charaFileName = Path.GetFileName(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Stand-in helper: the whole card (PNG + marker + JSON) as bytes.</summary>
    public byte[] SaveToBytes()
    {
        if (beforeSave != null) beforeSave();
        if (pngData == null || pngData.Length == 0) pngData = CardIO.BlankPng(252, 352, new Color(0.85f, 0.8f, 0.9f, 1f));
        return CardIO.Compose(pngData, CardMarker, JsonConvert.SerializeObject(this, CardIO.Settings));
    }

    /// <summary>Stand-in helper: replace this file's contents with a card produced by SaveToBytes.</summary>
    public bool LoadFromBytes(byte[] data)
    {
        var loaded = CardIO.ReadChara(data);
        if (loaded == null) return false;
        CopyFrom(loaded, false, false);
        return true;
    }

    /// <summary>Copies another file into this one, keeping this file's block objects (so references to them stay live).</summary>
    public void CopyFrom(ChaFile src, bool noLoadPng, bool noLoadStatus)
    {
        CardIO.CopyFields(src.custom.face, custom.face);
        CardIO.CopyFields(src.custom.body, custom.body);
        CardIO.CopyFields(src.custom.hair, custom.hair);
        CardIO.CopyFields(src.parameter, parameter);
        if (!noLoadStatus) CardIO.CopyFields(src.status, status);
        for (int i = 0; i < coordinate.Length && i < src.coordinate.Length; i++)
        {
            if (coordinate[i] == null) coordinate[i] = new ChaFileCoordinate();
            if (src.coordinate[i] != null) coordinate[i].CopyFrom(src.coordinate[i]);
        }
        if (!noLoadPng) pngData = src.pngData;
        loadVersion++;
    }
}

public partial class ChaFileCoordinate
{
    public const string CardMarker = "KKMCP-STANDIN-COORD";

    public ChaFileClothes clothes = new ChaFileClothes();
    public ChaFileAccessory accessory = new ChaFileAccessory();
    [JsonIgnore] public byte[] pngData;
    private int lastErrorCode;

    public int GetLastErrorCode() { return lastErrorCode; }

    public bool LoadFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { lastErrorCode = -1; return false; }
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch { lastErrorCode = -1; return false; }
        byte[] png;
        string json = CardIO.Split(data, CardMarker, out png);
        if (json == null) { lastErrorCode = -2; return false; }
        if (!LoadJson(json)) return false;
        pngData = png;
        return true;
    }

    public void SaveFile(string path)
    {
        if (pngData == null || pngData.Length == 0) pngData = CardIO.BlankPng(252, 352, new Color(0.8f, 0.85f, 0.9f, 1f));
        File.WriteAllBytes(path, CardIO.Compose(pngData, CardMarker, JsonConvert.SerializeObject(this, CardIO.Settings)));
    }

    /// <summary>The coordinate data alone (no thumbnail).</summary>
    public byte[] SaveBytes() { return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, CardIO.Settings)); }

    /// <summary>
    /// The ver argument is never read here: the bytes are parsed as UTF-8 JSON whatever version is
    /// passed, unlike the game's coordinate data, which is MessagePack.
    /// </summary>
    public bool LoadBytes(byte[] data, Version ver)
    {
        if (data == null || data.Length == 0) { lastErrorCode = -2; return false; }
        return LoadJson(Encoding.UTF8.GetString(data));
    }

    public void CopyFrom(ChaFileCoordinate src)
    {
        LoadBytes(src.SaveBytes(), ChaFileDefine.ChaFileCoordinateVersion);
        pngData = src.pngData;
    }

    private bool LoadJson(string json)
    {
        ChaFileCoordinate c;
        try { c = JsonConvert.DeserializeObject<ChaFileCoordinate>(json, CardIO.Settings); }
        catch { lastErrorCode = -3; return false; }
        if (c == null || c.clothes == null || c.accessory == null) { lastErrorCode = -3; return false; }
        CardIO.CopyFields(c.clothes, clothes);
        CardIO.CopyFields(c.accessory, accessory);
        lastErrorCode = 0;
        return true;
    }
}

/// <summary>Stand-in card format helpers: PNG + "\n&lt;marker&gt;\n" + UTF-8 JSON.</summary>
public static partial class CardIO
{
    public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = { new ColorJsonConverter(), new Vector3JsonConverter(), new Vector4JsonConverter() },
    };

    public static byte[] Compose(byte[] png, string marker, string json)
    {
        var ms = new MemoryStream();
        ms.Write(png, 0, png.Length);
        byte[] m = Encoding.ASCII.GetBytes("\n" + marker + "\n");
        ms.Write(m, 0, m.Length);
        byte[] j = Encoding.UTF8.GetBytes(json);
        ms.Write(j, 0, j.Length);
        return ms.ToArray();
    }

    /// <summary>Returns the JSON after the marker (null when absent); png gets the bytes before it.</summary>
    public static string Split(byte[] data, string marker, out byte[] png)
    {
        png = null;
        if (data == null) return null;
        byte[] m = Encoding.ASCII.GetBytes("\n" + marker + "\n");
        int at = IndexOf(data, m);
        if (at < 0) return null;
        png = new byte[at];
        Buffer.BlockCopy(data, 0, png, 0, at);
        int start = at + m.Length;
        return Encoding.UTF8.GetString(data, start, data.Length - start);
    }

    public static ChaFileControl ReadChara(byte[] data)
    {
        byte[] png;
        string json = Split(data, ChaFileControl.CardMarker, out png);
        if (json == null) return null;
        ChaFileControl f;
        try { f = JsonConvert.DeserializeObject<ChaFileControl>(json, Settings); }
        catch { return null; }
        if (f == null || f.custom == null || f.coordinate == null || f.status == null || f.parameter == null) return null;
        f.pngData = png;
        return f;
    }

    private static int IndexOf(byte[] hay, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>Shallow copy of every public instance field (keeps the destination object itself).</summary>
    public static void CopyFields(object src, object dst)
    {
        if (src == null || dst == null) return;
        foreach (FieldInfo f in src.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            f.SetValue(dst, f.GetValue(src));
    }

    public static byte[] BlankPng(int w, int h, Color c)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        var px = new Color[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        tex.SetPixels(px);
        tex.Apply();
        byte[] png = tex.EncodeToPNG();
        UnityEngine.Object.Destroy(tex);
        return png;
    }
}

public partial class ColorJsonConverter : JsonConverter
{
    public override bool CanConvert(Type t) { return t == typeof(Color); }
    public override void WriteJson(JsonWriter w, object v, JsonSerializer s)
    {
        var c = (Color)v;
        w.WriteStartArray(); w.WriteValue(c.r); w.WriteValue(c.g); w.WriteValue(c.b); w.WriteValue(c.a); w.WriteEndArray();
    }
    public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
    {
        var a = JArray.Load(r);
        return new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f);
    }
}

public partial class Vector3JsonConverter : JsonConverter
{
    public override bool CanConvert(Type t) { return t == typeof(Vector3); }
    public override void WriteJson(JsonWriter w, object v, JsonSerializer s)
    {
        var c = (Vector3)v;
        w.WriteStartArray(); w.WriteValue(c.x); w.WriteValue(c.y); w.WriteValue(c.z); w.WriteEndArray();
    }
    public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
    {
        var a = JArray.Load(r);
        return new Vector3((float)a[0], (float)a[1], (float)a[2]);
    }
}

public partial class Vector4JsonConverter : JsonConverter
{
    public override bool CanConvert(Type t) { return t == typeof(Vector4); }
    public override void WriteJson(JsonWriter w, object v, JsonSerializer s)
    {
        var c = (Vector4)v;
        w.WriteStartArray(); w.WriteValue(c.x); w.WriteValue(c.y); w.WriteValue(c.z); w.WriteValue(c.w); w.WriteEndArray();
    }
    public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
    {
        var a = JArray.Load(r);
        return new Vector4((float)a[0], (float)a[1], (float)a[2], (float)a[3]);
    }
}

public partial class ChaFileControl
{
    /// <summary>A new character of the given sex dressed from the built-in catalog.</summary>
    public static ChaFileControl NewDefault(byte sex)
    {
        var f = new ChaFileControl();
        f.parameter.sex = sex;
        f.parameter.fullname = sex == 0 ? "New Boy" : "New Girl";
        if (sex == 0)
        {
            f.custom.hair.parts[0].id = 2;
            f.custom.body.shapeValueBody[0] = 0.7f;
            f.custom.body.shapeValueBody[4] = 0f;
        }
        int[][] outfits = sex == 0
            ? new[] { new[] { 2, 2, 0, 1, 0, 0, 1, 3, 1 }, new[] { 4, 2, 0, 1, 0, 0, 2, 0, 2 }, new[] { 4, 3, 0, 1, 0, 0, 2, 3, 2 },
                      new[] { 0, 3, 0, 0, 0, 0, 0, 0, 0 }, new[] { 4, 3, 0, 1, 0, 0, 2, 0, 2 }, new[] { 4, 3, 0, 1, 0, 0, 0, 0, 0 }, new[] { 0, 0, 0, 1, 0, 0, 0, 0, 0 } }
            : new[] { new[] { 1, 1, 1, 1, 0, 0, 1, 3, 1 }, new[] { 2, 2, 1, 1, 0, 1, 0, 0, 2 }, new[] { 4, 3, 2, 1, 0, 0, 2, 3, 2 },
                      new[] { 5, 0, 0, 0, 0, 0, 0, 0, 0 }, new[] { 4, 3, 2, 1, 0, 0, 2, 0, 2 }, new[] { 3, 0, 1, 1, 0, 0, 0, 0, 0 }, new[] { 0, 0, 1, 1, 0, 0, 0, 0, 0 } };
        for (int c = 0; c < f.coordinate.Length; c++)
        {
            var parts = f.coordinate[c].clothes.parts;
            for (int k = 0; k < parts.Length; k++)
            {
                parts[k].id = outfits[c][k];
                parts[k].colorInfo[0].baseColor = c == 0 && k <= 1 ? new Color(0.15f, 0.2f, 0.45f, 1f) : Color.white;
            }
        }
        if (sex != 0)
        {
            var acc = f.coordinate[0].accessory.parts[0];
            acc.type = (int)ChaListDefine.CategoryNo.ao_head;
            acc.id = 0;
            acc.parentKey = "a_n_headtop";
            acc.color[0] = new Color(0.9f, 0.2f, 0.3f, 1f);
        }
        return f;
    }
}
