using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The browser of template designs to start from. Search results ("template" requests of
/// GetMatchingLevels) come in pages; each page is put at its offset in templates.
/// </summary>
public class TemplateBrowser : MonoBehaviour
{
    public static TemplateBrowser Instance;

    public GameObject browserPanel;
    public List<DesignInfo> templates = new List<DesignInfo>();

    void Awake()
    {
        Instance = this;
    }

    public void AddSearchResults(List<DesignInfo> designs, int offset)
    {
        if (offset <= 0)
            templates.Clear();
        for (int i = 0; i < designs.Count; i++)
        {
            int idx = offset + i;
            while (templates.Count <= idx)
                templates.Add(null);
            templates[idx] = designs[i];
        }
    }
}
