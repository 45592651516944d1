using UnityEngine;

/// <summary>
/// The special mode UI (boolean, grouping...), made from its prefab the first time a mode opens:
/// it shows the side panel of the open mode and hides the others.
/// </summary>
public class SpecialModeUIController : MonoBehaviour
{
    public static SpecialModeUIController Instance;

    public GameObject rootPanel;
    public SpecialModeUIDictionary specialModeUIDictionary;

    private bool _isOpen;
    private SpecialModeUIType _openMode;

    /// <summary>True while one of the special modes is open.</summary>
    public bool IsSpecialModeActive
    {
        get { return _isOpen; }
    }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void InitUI(SpecialModeUIType page)
    {
        (rootPanel != null ? rootPanel : gameObject).SetActive(true);
        if (specialModeUIDictionary != null)
        {
            foreach (var pair in specialModeUIDictionary)
            {
                bool show = pair.Key.Equals(page);
                if (pair.Value != null)
                {
                    pair.Value.gameObject.SetActive(show);
                    if (show)
                    {
                        pair.Value.InitUI();
                    }
                }
            }
        }
        _openMode = page;
        _isOpen = true;
    }

    public bool IsModeOpen(SpecialModeUIType mode)
    {
        return _isOpen && _openMode.Equals(mode);
    }

    /// <summary>Hides every mode's side panel.</summary>
    public void ResetAllPages()
    {
        if (specialModeUIDictionary != null)
        {
            foreach (var pair in specialModeUIDictionary)
            {
                if (pair.Value != null)
                {
                    pair.Value.gameObject.SetActive(false);
                }
            }
        }
    }

    public void CloseUI()
    {
        _isOpen = false;
        (rootPanel != null ? rootPanel : gameObject).SetActive(false);
    }
}
