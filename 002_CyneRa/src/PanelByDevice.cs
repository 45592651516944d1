/*
 * Each time it is enabled, shows exactly one of two panels: the mobile one on small screens,
 * otherwise the desktop one, including when PerfManager has no instance.
 */
using UnityEngine;

public class PanelByDevice : MonoBehaviour {
    public GameObject desktopPanel;
    public GameObject mobilePanel;

    void OnEnable()
    {
        Set();
    }

    public void Set()
    {
        bool isSmallScreen = (PerfManager.Instance != null && PerfManager.Instance.isSmallScreen);
        desktopPanel.SetActive(!isSmallScreen);
        mobilePanel.SetActive(isSmallScreen);
    }
}
