// Stand-in for the Timeline mod's built-in interpolable models (owner "Timeline"): guide object position/rotation/scale,
// the Studio camera (origin position, rotation, zoom, field of view) and a character's eyes/mouth/eyebrows patterns
// and eye/mouth openness. The KKPE and MaterialEditor models are in ModModels.cs.
using System;
using Studio;
using UnityEngine;

namespace Timeline
{
    public partial class Timeline
    {
        private void RegisterBuiltInModels()
        {
            // Written to the amount's fields (not its undo-recording properties), then pushed with OnChange.
            AddGuideModel("guideObjectPos", "Guide Object Position", ca => ca.m_Pos, (ca, v) => ca.m_Pos = (Vector3)v);
            AddGuideModel("guideObjectRot", "Guide Object Rotation", ca => Quaternion.Euler(ca.m_Rot), (ca, v) => ca.m_Rot = ((Quaternion)v).eulerAngles);
            AddGuideModel("guideObjectScale", "Guide Object Scale", ca => ca.m_Scale, (ca, v) => ca.m_Scale = (Vector3)v);

            AddCameraModel("cameraOPos", "Camera Origin Position", c => c.cameraData.pos, (c, v) => c.cameraData.pos = (Vector3)v, null);
            AddCameraModel("cameraORot", "Camera Origin Rotation", c => c.cameraData.rotate, (c, v) => c.cameraData.rotate = (Vector3)v,
                (a, b, f) => ValueBlend.BlendAngles((Vector3)a, (Vector3)b, f));
            AddCameraModel("cameraOZoom", "Camera Zoom", c => c.cameraData.distance.z, (c, v) =>
            {
                Vector3 d = c.cameraData.distance;
                d.z = Convert.ToSingle(v);
                c.cameraData.distance = d;
            }, null);
            AddCameraModel("cameraFOV", "Camera FOV", c => c.fieldOfView, (c, v) => c.fieldOfView = Convert.ToSingle(v), null);

            AddCharaModel("characterEyes", "Eyes Pattern", ch => ch.charInfo.fileStatus.eyesPtn, (ch, v) => ch.charInfo.ChangeEyesPtn(Convert.ToInt32(v), false));
            AddCharaModel("characterMouth", "Mouth Pattern", ch => ch.charInfo.fileStatus.mouthPtn, (ch, v) => ch.charInfo.ChangeMouthPtn(Convert.ToInt32(v), false));
            AddCharaModel("characterEyebrows", "Eyebrows Pattern", ch => ch.charInfo.fileStatus.eyebrowPtn, (ch, v) => ch.charInfo.ChangeEyebrowPtn(Convert.ToInt32(v), false));
            AddCharaModel("characterEyesOpen", "Eyes Openness", ch => ch.charInfo.fileStatus.eyesOpenMax, (ch, v) => ch.ChangeEyesOpen(Convert.ToSingle(v)));
            AddCharaModel("characterMouthOpen", "Mouth Openness", ch => ch.oiCharInfo.mouthOpen, (ch, v) => ch.ChangeMouthOpen(Convert.ToSingle(v)));

            RegisterKkpeModels();
            RegisterMaterialEditorModels();
        }

        /// <summary>Guide object models: the parameter is the selected guide object of the selected object (else the object's own).</summary>
        private void AddGuideModel(string id, string name, Func<ChangeAmount, object> get, Action<ChangeAmount, object> set)
        {
            InterpolableModel m = new InterpolableModel("Timeline", id, name);
            m.isCompatibleWithTarget = oci => oci != null;
            m.getParameter = oci => SelectedGuideFor(oci);
            m.getValue = (oci, p) =>
            {
                GuideObject g = p as GuideObject;
                return g != null && g.changeAmount != null ? get(g.changeAmount) : null;
            };
            m.setValue = (oci, p, v) =>
            {
                GuideObject g = p as GuideObject;
                if (g == null || g.changeAmount == null) return;
                set(g.changeAmount, v);
                g.changeAmount.OnChange();
            };
            m.describe = p =>
            {
                GuideObject g = p as GuideObject;
                return g != null && g.transformTarget != null ? g.transformTarget.name : null;
            };
            _interpolableModelsList.Add(m);
        }

        private GuideObject SelectedGuideFor(ObjectCtrlInfo oci)
        {
            if (oci == null) return null;
            GuideObject own = oci.guideObject;
            GuideObject g = _selectedGuideObject;
            if (g == null || g.transformTarget == null) return own;
            if (own == null || own.transformTarget == null) return g;
            return g == own || g.transformTarget.IsChildOf(own.transformTarget) ? g : own;
        }

        /// <summary>Camera models are global (no object); they act on Studio's camera control and its CameraData.</summary>
        private void AddCameraModel(string id, string name, Func<CameraControl, object> get, Action<CameraControl, object> set,
            Func<object, object, float, object> blend)
        {
            InterpolableModel m = new InterpolableModel("Timeline", id, name);
            m.isGlobal = true;
            m.isCompatibleWithTarget = oci => Camera() != null;
            m.getValue = (oci, p) =>
            {
                CameraControl c = Camera();
                return c != null && c.cameraData != null ? get(c) : null;
            };
            m.setValue = (oci, p, v) =>
            {
                CameraControl c = Camera();
                if (c != null && c.cameraData != null) set(c, v);
            };
            m.blend = blend;
            _interpolableModelsList.Add(m);
        }

        private static CameraControl Camera()
        {
            global::Studio.Studio s = Singleton<global::Studio.Studio>.Instance;
            return s != null ? s.cameraCtrl : null;
        }

        /// <summary>Character face models: the parameter is the character object itself.</summary>
        private void AddCharaModel(string id, string name, Func<OCIChar, object> get, Action<OCIChar, object> set)
        {
            InterpolableModel m = new InterpolableModel("Timeline", id, name);
            m.isCompatibleWithTarget = oci => oci is OCIChar;
            m.getParameter = oci => oci as OCIChar;
            m.getValue = (oci, p) =>
            {
                OCIChar ch = p as OCIChar;
                return ch != null && ch.charInfo != null ? get(ch) : null;
            };
            m.setValue = (oci, p, v) =>
            {
                OCIChar ch = p as OCIChar;
                if (ch != null && ch.charInfo != null) set(ch, v);
            };
            _interpolableModelsList.Add(m);
        }
    }
}
