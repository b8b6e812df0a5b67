using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace KKMCP.Mcp.Tools.Maker.Internal
{
    /// <summary>
    /// Reflection bridge to the Maker 表情 (expression) panel, ChaCustom.CvsExpression,
    /// whose members are private in the game: its pattern catalogs (lstEyebrow / lstEye /
    /// lstMouth, in dropdown order) and its widgets (ddEyebrowPtn, tglBlink, sldEyesOpen, ...),
    /// so maker_set_expression can make the panel mirror a change.
    /// </summary>
    internal static class MakerExpressionUi
    {
        private const string PanelTypeName = "ChaCustom.CvsExpression";
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static Type _panelType;

        /// <summary>One selectable pattern: its list id and display name.</summary>
        internal class Pattern
        {
            public int Id { get; private set; }
            public string Name { get; private set; }

            public Pattern(int id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        /// <summary>The panel's catalog field as {Id, Name} in dropdown order; empty while the Maker is still loading.</summary>
        public static List<Pattern> GetPatterns(string catalogField)
        {
            var list = new List<Pattern>();
            try
            {
                object panel = FindPanel();
                IEnumerable items = panel != null ? ReadMember(panel, catalogField) as IEnumerable : null;
                if (items == null) return list;
                foreach (object item in items)
                {
                    if (item == null) continue;
                    object id = ReadMember(item, "Id");
                    if (id == null) continue;
                    list.Add(new Pattern(Convert.ToInt32(id), ReadMember(item, "Name") as string));
                }
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogWarning("[ExpressionUI] " + catalogField + " read failed: " + ex.Message);
                list.Clear();
            }
            return list;
        }

        /// <summary>Display name of the pattern with this id, or null.</summary>
        public static string NameOf(List<Pattern> list, int id)
        {
            int index = IndexOf(list, id);
            return index < 0 ? null : list[index].Name;
        }

        /// <summary>Dropdown index of the pattern with this id, -1 when absent.</summary>
        public static int IndexOf(List<Pattern> list, int id)
        {
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Sets member (value / isOn) of the panel widget in widgetField so the UI shows
        /// the change. False, never an exception, when the panel or widget is unavailable.
        /// </summary>
        public static bool TrySetWidget(string widgetField, string member, object value)
        {
            try
            {
                object panel = FindPanel();
                if (panel == null) return false;
                object widget = ReadMember(panel, widgetField);
                if (widget == null) return false;
                var unityWidget = widget as UnityEngine.Object;
                if (!ReferenceEquals(unityWidget, null) && unityWidget == null) return false; // destroyed
                return WriteMember(widget, member, value);
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogWarning("[ExpressionUI] " + widgetField + "." + member + " set failed: " + ex.Message);
                return false;
            }
        }

        private static object FindPanel()
        {
            if (_panelType == null)
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { _panelType = asm.GetType(PanelTypeName, false); }
                    catch { _panelType = null; }
                    if (_panelType != null) break;
                }
                if (_panelType == null) return null;
            }
            UnityEngine.Object panel = UnityEngine.Object.FindObjectOfType(_panelType);
            return panel == null ? null : panel;
        }

        private static object ReadMember(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null) return f.GetValue(target);
                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p.GetValue(target, null);
            }
            return null;
        }

        private static bool WriteMember(object target, string name, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, AllInstance);
                if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    p.SetValue(target, Convert.ChangeType(value, p.PropertyType), null);
                    return true;
                }
                FieldInfo f = t.GetField(name, AllInstance);
                if (f != null)
                {
                    f.SetValue(target, Convert.ChangeType(value, f.FieldType));
                    return true;
                }
            }
            return false;
        }
    }
}
