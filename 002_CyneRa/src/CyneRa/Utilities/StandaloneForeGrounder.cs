/*
 * Finds and refocuses the app's own window on Windows through user32 calls.
 * StandaloneGetActiveWindow turns on Application.runInBackground and returns the active window
 * handle, or IntPtr.Zero on failure. StandaloneBringAppToForeground later switches to that handle
 * and turns runInBackground off again, so the two are meant to be called in that order around a
 * period when the app loses focus.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CyneRa.Utilities
{
    public static class StandaloneForeGrounder
    {
        /// <summary>
        /// LOCK and UNLOCK are the codes passed to LockSetForegroundWindow to block and re-allow
        /// foreground changes by other processes.
        /// </summary>
        private const uint LOCK = 1;
        private const uint UNLOCK = 2;
        private const int SW_HIDE = 0;
        private const int SW_NORMAL = 1;

        // Get the handle of the current Application.
        [DllImport ("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        // Allows temporarily disabling of ForeGrounding permissions.
        [DllImport ("user32.dll")]
        private static extern bool LockSetForegroundWindow (uint uLockCode);

        // Allows to ForeGround a window without triggering taskbar notification.
        [DllImport ("user32.dll")]
        private static extern void SwitchToThisWindow (IntPtr hWnd, bool fAltTab);

        // Controls visibility of a window.
        [DllImport ("user32.dll")]
        private static extern void ShowWindow (IntPtr hWnd, int nCmdShow);

        public static IntPtr StandaloneGetActiveWindow()
        {
            // Keeps the app updating while another window has focus;
            // StandaloneBringAppToForeground turns this back off.
            if (!Application.runInBackground)
            {
                Debug.Log("Enable app run in background.");
                Application.runInBackground = true;
            }

            // Foreground changes are locked only around reading the active window, so the handle
            // read is not disturbed.
            LockSetForegroundWindow(LOCK);

            // Get current window Handle.
            IntPtr activeWindow = GetActiveWindow();

            LockSetForegroundWindow(UNLOCK);

            // GetActiveWindow returns zero when the calling thread has no active window.
            if (activeWindow == IntPtr.Zero)
            {
                Debug.LogError("Could not get current window");
                return IntPtr.Zero;
            }

            return activeWindow;
        }

        public static void StandaloneBringAppToForeground(IntPtr window)
        {
            if(window != IntPtr.Zero)
            {
                // A zero handle skips the switch, but runInBackground is still turned off.
                SwitchToThisWindow(window, true);
                Debug.Log("Bringing app to foreground.");
            }

            if (Application.runInBackground)
            {
                Debug.Log("Disable app run in background.");
                Application.runInBackground = false;
            }
        }
    }
}
