/*
 * Keeps the game's named UI colours as fields that can be edited in the inspector, on one shared
 * object. Instance returns the object already stored, or else finds one in the scene, or else
 * creates a new GameObject that has only the default values written below.
 */
using UnityEngine;

/// <summary>The game's named UI colours, set in the inspector.</summary>
public class Colours : MonoBehaviour
{
    private static Colours _instance;

    public static Colours Instance
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed instance as null, so the
            // lookup runs again after the object is gone.
            if (_instance == null)
            {
                _instance = FindObjectOfType<Colours>();
                if (_instance == null)
                    _instance = new GameObject("Colours").AddComponent<Colours>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Each channel is a 0–255 value divided by 255 to fit Unity's 0–1 range. The 50 and Guides
    /// variants differ from their base colour only in alpha.
    /// </summary>
    public Color turquoise = new Color(0f, 173f / 255f, 168f / 255f);
    public Color turquoise50 = new Color(0f, 173f / 255f, 168f / 255f, 0.5f);
    public Color warmRed = new Color(232f / 255f, 76f / 255f, 61f / 255f);
    public Color lime = new Color(130f / 255f, 188f / 255f, 0f);
    public Color brightLime = new Color(160f / 255f, 220f / 255f, 0f);
    public Color sunny = new Color(1f, 204f / 255f, 0f);
    public Color muskPink = new Color(158f / 255f, 88f / 255f, 162f / 255f);
    public Color muskPink50 = new Color(158f / 255f, 88f / 255f, 162f / 255f, 0.5f);
    public Color hubbaBubba = new Color(1f, 105f / 255f, 180f / 255f);
    public Color brightBlue = new Color(0f, 150f / 255f, 1f);
    public Color brightBlueGuides = new Color(0f, 150f / 255f, 1f, 0.6f);
    public Color learnOutline = new Color(1f, 204f / 255f, 0f);
    public Color midGrey = new Color(0.5f, 0.5f, 0.5f);
    public Color lightGrey = new Color(0.75f, 0.75f, 0.75f);
    public Color veryLightGrey = new Color(0.9f, 0.9f, 0.9f);

    void Awake()
    {
        // Awake overwrites any instance found or created earlier, so with several Colours in a
        // scene the last one to wake is used.
        _instance = this;
    }
}
