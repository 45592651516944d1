/*
 * Loads the texture at texturePath from Resources into the sibling UITexture when enabled, and
 * clears and unloads it when disabled.
 */
using UnityEngine;
using Object = UnityEngine.Object;

public class DynamicTexture : MonoBehaviour {
    public string texturePath;

    private UITexture _uiTexture;
    private Object _asset;

    void OnEnable()
    {
        if (_uiTexture == null)
            _uiTexture = GetComponent<UITexture>();

        _asset = Resources.Load(texturePath);
        _uiTexture.mainTexture = _asset as Texture2D;
    }

    void OnDisable()
    {
        _uiTexture.mainTexture = null;
        Resources.UnloadAsset(_asset);
    }
}
