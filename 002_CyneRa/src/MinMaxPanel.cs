using UnityEngine;

/// <summary>
/// A panel that the player can minimise to its header and maximise again. Refresh lays it out
/// again for its current state, after another panel was shown or hidden beside it.
/// </summary>
public class MinMaxPanel : MonoBehaviour
{
    public static MinMaxPanel Instance;

    public GameObject contentRoot;
    public GameObject minimiseButton;
    public GameObject maximiseButton;
    public UITable table;
    public bool minimised;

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

    public void ToggleMinMax()
    {
        minimised = !minimised;
        Refresh();
    }

    public void Refresh()
    {
        if (contentRoot != null) contentRoot.SetActive(!minimised);
        if (minimiseButton != null) minimiseButton.SetActive(!minimised);
        if (maximiseButton != null) maximiseButton.SetActive(minimised);
        if (table != null) table.Reposition();
    }
}
