// Stand-in of the Unity engine: the optional scene-fill helper. Scenes are not written, so a manager built in
// code has null in the Component/GameObject fields that the scene file would have set. FillSerializedFields
// stands in for that part of loading a scene: each null serialized field (public or [SerializeField]) whose type
// is GameObject or a concrete Component gets a blank child object named after the field (with a component of
// that type), made under the component's own object. Call it on a new root component before its object is
// activated, so that the children wake with it; depth > 1 also fills the game's own scripts so made.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Fills the component's null serialized GameObject/Component fields with blank child objects; returns how many were made.</summary>
        public static int FillSerializedFields(Component component, int depth = 1)
        {
            if (component == null || depth < 1) return 0;
            int made = 0;
            var filled = new List<Component>();
            for (var type = component.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (var f in type.GetFields(FieldFlags))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var ft = f.FieldType;
                    bool isGo = ft == typeof(GameObject);
                    bool isComp = typeof(Component).IsAssignableFrom(ft) && !ft.IsAbstract && ft != typeof(RectTransform);
                    if (!isGo && !isComp) continue;
                    var current = f.GetValue(component) as Object;
                    if (current != null) continue;
                    var child = new GameObject(f.Name, false);
                    child.transform.SetParent(component.transform, false);
                    child.SetActiveSilently(true);
                    Object value;
                    if (isGo) value = child;
                    else if (ft == typeof(Transform)) value = child.transform;
                    else
                    {
                        var c = child.AddComponent(ft);
                        value = c;
                        if (ft.Assembly != typeof(Object).Assembly) filled.Add(c);
                    }
                    f.SetValue(component, value);
                    made++;
                }
            }
            foreach (var c in filled) made += FillSerializedFields(c, depth - 1);
            return made;
        }
    }
}
