/*
 * Lets JsonUtility handle arrays, which it cannot read or write at the top level. Arrays go
 * through a wrapper object with a single "meshes" field.
 */
using UnityEngine;

namespace CyneRa.Utilities
{
    public static class JsonHelper
    {
        public static T[] FromJson<T>(string json)
        {
            Wrapper<T> wrapper = JsonUtility.FromJson<Wrapper<T>>(json);
            return wrapper.meshes;
        }

        public static string ToJson<T>(T[] array)
        {
            Wrapper<T> wrapper = new Wrapper<T>();
            wrapper.meshes = array;
            return JsonUtility.ToJson(wrapper);
        }

        public static string ToJson<T>(T[] array, bool prettyPrint)
        {
            Wrapper<T> wrapper = new Wrapper<T>();
            wrapper.meshes = array;
            return JsonUtility.ToJson(wrapper, prettyPrint);
        }

        public static string addWrapper(string value)
        {
            value = "{\"meshes\":" + value + "}";
            return value;
        }

        public static string removeWrapper(string value)
        {
            // Strips the 10 characters of {"meshes": and the final brace. This only matches the
            // compact output of ToJson without prettyPrint.
            value = value.Substring(10);
            value = value.Substring(0, value.Length - 1);
            return value;
        }

        [System.Serializable]
        private class Wrapper<T>
        {
            public T[] meshes;
        }
    }
}
