// Stand-in of the Unity engine: the optional scene-fill helper. Scenes are not written, so a manager built in
// code has null in the Component/GameObject fields that the scene file would have set. FillSerializedFields
// stands in for that part of loading a scene: each null serialized field (public or [SerializeField]) whose type
// is GameObject or a concrete Component gets a blank child object named after the field (with a component of
// that type), made under the component's own object; an empty array or list of such objects gets one. Call it
// on a new root component before its object is activated, so that the children wake with it; depth > 1 also
// fills the game's own scripts so made.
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
                    var elem = ft.IsArray ? ft.GetElementType() : ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) ? ft.GetGenericArguments()[0] : null;
                    if (elem != null)
                    {
                        var list = f.GetValue(component) as System.Collections.IList;
                        if (list != null && list.Count > 0 || !Fillable(elem)) continue;
                        var one = Blank(component, f.Name + "[0]", elem, filled);
                        if (ft.IsArray) { var arr = Array.CreateInstance(elem, 1); arr.SetValue(one, 0); f.SetValue(component, arr); }
                        else { if (list == null) { list = (System.Collections.IList)Activator.CreateInstance(ft); f.SetValue(component, list); } list.Add(one); }
                        made++;
                        continue;
                    }
                    if (!Fillable(ft) || f.GetValue(component) as Object != null) continue;
                    var value = Blank(component, f.Name, ft, filled);
                    f.SetValue(component, value);
                    made++;
                }
            }
            foreach (var c in filled) made += FillSerializedFields(c, depth - 1);
            return made;
        }

        static bool Fillable(Type t) { return t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(RectTransform); }

        // A blank child object named name under the component's object: the object itself, or its component of type t.
        static Object Blank(Component parent, string name, Type t, List<Component> filled)
        {
            var child = new GameObject(name, false);
            child.transform.SetParent(parent.transform, false);
            child.SetActiveSilently(true);
            if (t == typeof(GameObject)) return child;
            if (t == typeof(Transform)) return child.transform;
            var c = child.AddComponent(t);
            if (t.Assembly != typeof(Object).Assembly) filled.Add(c);
            return c;
        }
    }
}
