using System.Collections;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Base of the game's play-mode UI tests: loads the splash scene, brings the game back to its
/// start screen between tests, and waits for conditions (failing the test after a timeout).
/// </summary>
public abstract class CyneRaUITest
{
    /// <summary>Seconds a WaitFor waits before the test fails.</summary>
    protected float waitTimeout = 10f;

    protected abstract class Condition
    {
        public abstract bool Satisfied();
    }

    /// <summary>The object is there and shown.</summary>
    protected class ObjectAppeared : Condition
    {
        private readonly GameObject _object;

        public ObjectAppeared(GameObject gameObject)
        {
            _object = gameObject;
        }

        public override bool Satisfied()
        {
            return _object != null && _object.activeInHierarchy;
        }

        public override string ToString()
        {
            return "object " + (_object != null ? _object.name : "(none)") + " to appear";
        }
    }

    protected IEnumerator WaitFor(Condition condition)
    {
        float end = Time.realtimeSinceStartup + waitTimeout;
        while (!condition.Satisfied())
        {
            if (Time.realtimeSinceStartup > end)
            {
                Assert.Fail("Timed out waiting for " + condition);
            }
            yield return null;
        }
    }

    /// <summary>Loads the game's first scene, unless it is running already.</summary>
    protected IEnumerator LoadSplashScene()
    {
        if (ReferenceManagerSplash.Instance == null)
        {
            SceneManager.LoadScene(0);
        }
        while (ReferenceManagerSplash.Instance == null)
        {
            yield return null;
        }
    }

    /// <summary>Closes the editor and any popup, and waits until the start screen is there.</summary>
    protected IEnumerator GoToStartScreen()
    {
        while (ReferenceManagerStart.Instance == null)
        {
            yield return null;
        }
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            DesignManager.Instance.LeaveEditor(true);
            while (ShapeManager.Instance.isEditorEnabled)
            {
                yield return null;
            }
        }
        for (int i = 0; i < 10 && PopupManager.Instance != null && PopupManager.Instance.CurrentPopup != null; i++)
        {
            PopupManager.Instance.CurrentPopup.Close();
            yield return null;
        }
        yield return null;
    }
}
