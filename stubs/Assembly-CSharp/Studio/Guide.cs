// Stand-in for Studio's manipulation guides (GuideObject, GuideObjectManager, GuideCommand): a guide per movable transform.
using System.Collections.Generic;
using UnityEngine;

namespace Studio
{
    public partial class GuideObject : MonoBehaviour
    {
        public Transform transformTarget;
        public ChangeAmount m_ChangeAmount;
        public bool isActive = true;

        public ChangeAmount changeAmount
        {
            get { return m_ChangeAmount; }
            set { m_ChangeAmount = value; if (value != null) value.transformTarget = transformTarget; }
        }
        public bool enablePos { get; set; } = true;
        public bool enableRot { get; set; } = true;
        public bool enableScale { get; set; } = true;

        public void SetActive(bool active) { isActive = active; }
    }

    public partial class GuideObjectManager : MonoBehaviour
    {
        private static GuideObjectManager s_Instance;
        public static GuideObjectManager Instance { get { return s_Instance != null ? s_Instance : null; } }

        public GuideObject selectObject;
        /// <summary>Every live guide by its target transform.</summary>
        public Dictionary<Transform, GuideObject> dicGuideObject = new Dictionary<Transform, GuideObject>();

        private void Awake() { s_Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(s_Instance, this)) s_Instance = null; }

        /// <summary>Creates a guide driving target with the given amount (the amount's target is set to it).</summary>
        public GuideObject Add(Transform target, int dicKey, ChangeAmount amount)
        {
            var go = new GameObject("GuideObject " + (target != null ? target.name : "?"));
            go.transform.SetParent(transform, false);
            GuideObject guide = go.AddComponent<GuideObject>();
            guide.transformTarget = target;
            guide.changeAmount = amount;
            if (target != null) dicGuideObject[target] = guide;
            return guide;
        }

        public void Delete(GuideObject guide)
        {
            if (guide == null) return;
            if (guide.transformTarget != null && dicGuideObject.ContainsKey(guide.transformTarget)
                && dicGuideObject[guide.transformTarget] == guide) dicGuideObject.Remove(guide.transformTarget);
            if (selectObject == guide) selectObject = null;
            Destroy(guide.gameObject);
        }
    }

    /// <summary>Guide edit commands. The stand-in's undo history lives on Studio (Studio.Undo / Studio.Redo).</summary>
    public partial class GuideCommand
    {
    }
}
