using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Print warnings of the editor: a shape or text too small to print clearly gets a warning, kept
/// per object until the object is big enough again or goes.
/// </summary>
public class WarningManager : MonoBehaviour
{
    public static WarningManager Instance;

    public Camera currentCamera;
    public float shapeMinimumSize = 2f;
    public float shapeMinimumHeight = 1f;
    public float textSizeYMinimum = 4f;
    public float textCharacterXMinimum = 2f;

    public Dictionary<GameObject, List<string>> warnings = new Dictionary<GameObject, List<string>>();

    void Awake()
    {
        Instance = this;
    }

    public void AddWarning(string warning, GameObject target)
    {
        List<string> list;
        if (!warnings.TryGetValue(target, out list))
        {
            list = new List<string>();
            warnings[target] = list;
        }
        if (!list.Contains(warning))
        {
            list.Add(warning);
        }
    }

    public void RemoveWarning(string warning, GameObject target)
    {
        List<string> list;
        if (target != null && warnings.TryGetValue(target, out list))
        {
            list.Remove(warning);
            if (list.Count == 0)
            {
                warnings.Remove(target);
            }
        }
    }

    /// <summary>
    /// Drops the warnings of objects that are gone or hidden (a deleted shape is checked this way);
    /// forceShow checks the object even when it is hidden.
    /// </summary>
    public void CheckObjectForWarnings(GameObject target, bool forceShow = false)
    {
        List<GameObject> gone = new List<GameObject>();
        foreach (GameObject key in warnings.Keys)
        {
            if (key == null || (!forceShow && !key.activeInHierarchy) || (key == target && !target.activeInHierarchy))
            {
                gone.Add(key);
            }
        }
        foreach (GameObject key in gone)
        {
            warnings.Remove(key);
        }
    }

    public void ClearAllWarnings()
    {
        warnings.Clear();
    }
}
