// Stand-in for Studio.Studio: the CharaStudio scene manager (object registry, tree, camera, map, scene files, undo/redo, duplicate).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Studio
{
    public partial class Studio : Singleton<Studio>
    {
        public static string savePath = "";

        public Dictionary<int, ObjectCtrlInfo> dicObjectCtrl = new Dictionary<int, ObjectCtrlInfo>();
        public Dictionary<TreeNodeObject, ObjectCtrlInfo> dicInfo = new Dictionary<TreeNodeObject, ObjectCtrlInfo>();
        public SceneInfo sceneInfo = new SceneInfo();
        public TreeNodeCtrl treeNodeCtrl;
        public TreeNodeCtrl m_TreeNodeCtrl;
        public CameraControl cameraCtrl;
        public CameraControl m_CameraCtrl;
        /// <summary>Parent of every scene object's root transform.</summary>
        public Transform objectRoot;
        /// <summary>The scene's character light (a directional light).</summary>
        public Light charaLight;
        public GameObject mapObject;

        private int m_Index;
        private int m_Lock;
        private readonly List<StudioCommand> m_History = new List<StudioCommand>();
        private readonly List<StudioCommand> m_Future = new List<StudioCommand>();

        /// <summary>Wires the scene parts (called by GameScenes.LoadStudio once they exist).</summary>
        public void Init(TreeNodeCtrl tree, CameraControl cam, Transform root, Light light)
        {
            treeNodeCtrl = m_TreeNodeCtrl = tree;
            cameraCtrl = m_CameraCtrl = cam;
            objectRoot = root;
            charaLight = light;
            ApplySceneInfo(sceneInfo, true);
        }

        public int NewIndex() { while (dicObjectCtrl.ContainsKey(m_Index)) m_Index++; return m_Index++; }

        public static ObjectCtrlInfo GetCtrlInfo(TreeNodeObject node)
        {
            ObjectCtrlInfo oci;
            if (node == null || Instance == null || !Instance.dicInfo.TryGetValue(node, out oci)) return null;
            return oci;
        }

        /// <summary>The object owning the node: the node's own object or the nearest ancestor's.</summary>
        public static ObjectCtrlInfo FindOwner(TreeNodeObject node)
        {
            for (TreeNodeObject n = node; n != null; n = n.parent)
            {
                ObjectCtrlInfo oci = GetCtrlInfo(n);
                if (oci != null) return oci;
            }
            return null;
        }

        public void Register(ObjectCtrlInfo oci)
        {
            dicObjectCtrl[oci.objectInfo.dicKey] = oci;
            dicInfo[oci.treeNodeObject] = oci;
            oci.objectInfo.changeAmount.ownerKey = oci.objectInfo.dicKey;
            if (oci.objectInfo.dicKey >= m_Index) m_Index = oci.objectInfo.dicKey + 1;
        }

        public void Unregister(ObjectCtrlInfo oci)
        {
            ObjectCtrlInfo cur;
            if (dicObjectCtrl.TryGetValue(oci.objectInfo.dicKey, out cur) && cur == oci) dicObjectCtrl.Remove(oci.objectInfo.dicKey);
            if (oci.treeNodeObject != null) dicInfo.Remove(oci.treeNodeObject);
            oci.objectInfo.changeAmount.ownerKey = -1;
        }

        // ---------------------------------------------------------------- scene

        public void InitScene(bool _close = true)
        {
            m_Lock++;
            try
            {
                if (treeNodeCtrl != null) treeNodeCtrl.DeleteAllNode();
                foreach (ObjectCtrlInfo oci in new List<ObjectCtrlInfo>(dicObjectCtrl.Values)) oci.OnDelete();
                dicObjectCtrl.Clear();
                dicInfo.Clear();
                m_Index = 0;
                sceneInfo = new SceneInfo();
                ApplySceneInfo(sceneInfo, true);
                m_History.Clear();
                m_Future.Clear();
            }
            finally { m_Lock--; }
        }

        /// <summary>Replaces the scene with the one in the file. False when the file is not a scene.</summary>
        public bool LoadScene(string _path)
        {
            JObject data = SceneInfo.ReadFile(_path);
            if (data == null) return false;
            InitScene(false);
            m_Lock++;
            try
            {
                sceneInfo = SceneInfo.FromJson(data["sceneInfo"] as JObject);
                ApplySceneInfo(sceneInfo, true);
                SceneData.LoadObjects(data["objects"] as JArray, true);
            }
            finally { m_Lock--; }
            savePath = _path;
            return true;
        }

        /// <summary>Adds the objects of the scene file to the current scene under new keys.</summary>
        public bool ImportScene(string _path)
        {
            JObject data = SceneInfo.ReadFile(_path);
            if (data == null) return false;
            m_Lock++;
            try { SceneData.LoadObjects(data["objects"] as JArray, false); }
            finally { m_Lock--; }
            return true;
        }

        /// <summary>Loads map _no (from Info's map catalog); -1 removes the map. Unknown numbers change nothing.</summary>
        public void AddMap(int _no, bool _close = true, bool _wait = true, bool _coroutine = true)
        {
            Info info = Info.Instance;
            Info.MapLoadInfo map = null;
            if (_no >= 0 && (info == null || !info.dicMapLoadInfo.TryGetValue(_no, out map))) return;
            if (mapObject != null) Destroy(mapObject);
            mapObject = null;
            sceneInfo.map = map != null ? _no : -1;
            if (map == null) return;
            // Unlike the real studio, which loads the map's own models from its asset files, this
            // stub builds a placeholder. It makes a 20 by 20 ground quad and a 4-unit-high cube
            // wall 10 units back, so it uses only the catalog entry's name and fileName. The
            // _close, _wait and _coroutine flags are ignored, and the map exists as soon as the
            // call returns.
            mapObject = new GameObject("Map " + map.name);
            GameObject ground = StudioAssets.CreateMeshObject(map.fileName + "_ground", "quad", new Vector3(20f, 1f, 20f), mapObject.transform);
            GameObject wall = StudioAssets.CreateMeshObject(map.fileName + "_wall", "cube", new Vector3(20f, 4f, 0.3f), mapObject.transform);
            wall.transform.localPosition = new Vector3(0f, 2f, 10f);
        }

        /// <summary>Pushes scene settings (effects, background, ambient, map, camera) to the live scene.</summary>
        public void ApplySceneInfo(SceneInfo si, bool includeCamera)
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.backgroundColor = si.backgroundColor;
                var dof = cam.GetComponent<DepthOfField>();
                if (dof != null) { dof.enabled = si.enableDepth; dof.focalSize = si.depthFocalSize; dof.aperture = si.depthAperture; }
                var bloom = cam.GetComponent<BloomAndFlares>();
                if (bloom != null) { bloom.enabled = si.enableBloom; bloom.bloomIntensity = si.bloomIntensity; bloom.bloomThreshold = si.bloomThreshold; bloom.sepBlurSpread = si.bloomBlur; }
                var fog = cam.GetComponent<GlobalFog>();
                if (fog != null) { fog.enabled = si.enableFog; fog.height = si.fogHeight; fog.startDistance = si.fogStartDistance; }
                var vig = cam.GetComponent<VignetteAndChromaticAberration>();
                if (vig != null) { vig.enabled = si.enableVignette; vig.intensity = si.vignetteIntensity; vig.chromaticAberration = si.vignetteChromaticAberration; vig.blur = si.vignetteBlur; }
                var sun = cam.GetComponent<SunShafts>();
                if (sun != null)
                {
                    sun.enabled = si.enableSunShafts; sun.sunShaftIntensity = si.sunShaftsIntensity; sun.sunShaftBlurRadius = si.sunShaftsBlurRadius;
                    sun.maxRadius = si.sunShaftsMaxRadius; sun.sunColor = si.sunColor; sun.sunThreshold = si.sunThreshold;
                }
                var ao = cam.GetComponent<AmplifyOcclusionEffect>();
                if (ao != null)
                {
                    ao.enabled = si.enableAOE; ao.Intensity = si.aoeIntensity; ao.PowerExponent = si.aoePowerExponent; ao.Bias = si.aoeBias;
                    ao.BlurEnabled = si.aoeBlurEnabled; ao.BlurRadius = si.aoeBlurRadius; ao.BlurPasses = si.aoeBlurPasses;
                }
            }
            RenderSettings.fogColor = si.fogColor;
            RenderSettings.ambientLight = si.ambientLight;
            RenderSettings.ambientIntensity = si.ambientIntensity;
            if (charaLight != null)
            {
                charaLight.shadows = si.enableShadow ? LightShadows.Soft : LightShadows.None;
            }
            AddMap(si.map, false, false, false);
            if (includeCamera && cameraCtrl != null)
            {
                if (si.cameraSaveData != null) cameraCtrl.Import(si.cameraSaveData);
                else cameraCtrl.Reset();
            }
        }

        /// <summary>Reads the live scene settings back into si (what the tools changed on the components).</summary>
        public void CaptureSceneInfo(SceneInfo si)
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                si.backgroundColor = cam.backgroundColor;
                var dof = cam.GetComponent<DepthOfField>();
                if (dof != null) { si.enableDepth = dof.enabled; si.depthFocalSize = dof.focalSize; si.depthAperture = dof.aperture; }
                var bloom = cam.GetComponent<BloomAndFlares>();
                if (bloom != null) { si.enableBloom = bloom.enabled; si.bloomIntensity = bloom.bloomIntensity; si.bloomThreshold = bloom.bloomThreshold; si.bloomBlur = bloom.sepBlurSpread; }
                var fog = cam.GetComponent<GlobalFog>();
                if (fog != null) { si.enableFog = fog.enabled; si.fogHeight = fog.height; si.fogStartDistance = fog.startDistance; }
                var vig = cam.GetComponent<VignetteAndChromaticAberration>();
                if (vig != null) { si.enableVignette = vig.enabled; si.vignetteIntensity = vig.intensity; si.vignetteChromaticAberration = vig.chromaticAberration; si.vignetteBlur = vig.blur; }
                var sun = cam.GetComponent<SunShafts>();
                if (sun != null)
                {
                    si.enableSunShafts = sun.enabled; si.sunShaftsIntensity = sun.sunShaftIntensity; si.sunShaftsBlurRadius = sun.sunShaftBlurRadius;
                    si.sunShaftsMaxRadius = sun.maxRadius; si.sunColor = sun.sunColor; si.sunThreshold = sun.sunThreshold;
                }
                var ao = cam.GetComponent<AmplifyOcclusionEffect>();
                if (ao != null)
                {
                    si.enableAOE = ao.enabled; si.aoeIntensity = ao.Intensity; si.aoePowerExponent = ao.PowerExponent; si.aoeBias = ao.Bias;
                    si.aoeBlurEnabled = ao.BlurEnabled; si.aoeBlurRadius = ao.BlurRadius; si.aoeBlurPasses = ao.BlurPasses;
                }
            }
            si.fogColor = RenderSettings.fogColor;
            si.ambientLight = RenderSettings.ambientLight;
            si.ambientIntensity = RenderSettings.ambientIntensity;
            if (si.cameraSaveData == null && cameraCtrl != null) si.cameraSaveData = cameraCtrl.Export();
        }

        // ---------------------------------------------------------------- duplicate

        /// <summary>Duplicates the selected objects (with their attached children) next to the originals.</summary>
        public void Duplicate()
        {
            if (treeNodeCtrl == null) return;
            foreach (TreeNodeObject node in treeNodeCtrl.selectNodes)
            {
                ObjectCtrlInfo oci = GetCtrlInfo(node);
                if (oci == null) continue;
                JObject snap = SceneData.SaveObject(oci);
                ObjectCtrlInfo copy;
                m_Lock++;
                try { copy = SceneData.LoadObject(snap, oci.parentInfo, false); }
                finally { m_Lock--; }
                if (copy != null) RecordAdd(copy);
            }
        }

        // ---------------------------------------------------------------- undo / redo

        public void Undo()
        {
            if (m_History.Count == 0) return;
            StudioCommand cmd = m_History[m_History.Count - 1];
            m_History.RemoveAt(m_History.Count - 1);
            m_Lock++;
            try { cmd.Undo(); } finally { m_Lock--; }
            m_Future.Add(cmd);
        }

        public void Redo()
        {
            if (m_Future.Count == 0) return;
            StudioCommand cmd = m_Future[m_Future.Count - 1];
            m_Future.RemoveAt(m_Future.Count - 1);
            m_Lock++;
            try { cmd.Redo(); } finally { m_Lock--; }
            m_History.Add(cmd);
        }

        private void Push(StudioCommand cmd)
        {
            if (m_Lock > 0) return;
            m_History.Add(cmd);
            if (m_History.Count > 100) m_History.RemoveAt(0);
            m_Future.Clear();
        }

        public void RecordAdd(ObjectCtrlInfo oci) { if (m_Lock == 0) Push(new AddObjectCommand(oci)); }
        public void RecordDelete(ObjectCtrlInfo oci) { if (m_Lock == 0) Push(new DeleteObjectCommand(oci)); }

        public void RecordMove(int key, Vector3 p0, Vector3 r0, Vector3 s0, Vector3 p1, Vector3 r1, Vector3 s1)
        {
            if (m_Lock > 0) return;
            MoveObjectCommand last = m_History.Count > 0 ? m_History[m_History.Count - 1] as MoveObjectCommand : null;
            if (last != null && last.dicKey == key && last.frame == Time.frameCount) { last.SetNew(p1, r1, s1); m_Future.Clear(); return; }
            Push(new MoveObjectCommand(key, p0, r0, s0, p1, r1, s1));
        }

        public static int StateHash(string name)
        {
            int h = 17;
            foreach (char ch in name ?? "") h = unchecked(h * 31 + ch);
            return h;
        }
    }
}
