/*
 * Wraps Unity console logging. The plain, warning and error methods and their color overloads have
 * empty bodies, so calls to them print nothing. Only the Release variants reach the Unity console,
 * and each skips a null argument.
 */
using UnityEngine;


namespace CyneRa.Utilities
{
    public static class DebugLogUtils
    {
        public static void Log(object text)
        {
        }

        public static void Log(object text, string color)
        {
        }

        public static void LogRelease(object text)
        {
            // Null is skipped because calling ToString on it would throw.
            if (text != null)
            {
                Debug.Log(text.ToString());
            }
        }

        public static void LogWarning(object text)
        {
        }

        public static void LogWarning(object text, string color)
        {
        }

        public static void LogWarningRelease(object text)
        {
            if (text != null)
            {
                Debug.LogWarning(text.ToString());
            }
        }

        public static void LogError(object text)
        {
        }

        public static void LogError(object text, string color)
        {
        }

        public static void LogErrorRelease(object text)
        {
            if (text != null)
            {
                Debug.LogError(text.ToString());
            }
        }
    }
}
