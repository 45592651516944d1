using UnityEngine;

public class Swiper : MonoBehaviour
{

    public GameObject[] moduleButtons;
    Transform[] buttonBackgrounds;
    public int moduleWithFocus = 0;
    float gapBetweenModules = 230;
    float maxYScale;
    public float minYScale;

    private void Awake()
    {
        // Every module needs a child named "Background", or reading its scale throws a null error.
        buttonBackgrounds = new Transform[moduleButtons.Length];
        // get references to all of the backgrounds of the modules
        for (int i = 0; i < moduleButtons.Length; i++)
        {
            buttonBackgrounds[i] = moduleButtons[i].transform.Find("Background");
        }

        // default scale of the backgrounds
        maxYScale = buttonBackgrounds[0].transform.localScale.y;
        InitialSetPositions();
    }


    // sets every module along the x axis with gaps, so further ones are moved and therefore scaled down
    void InitialSetPositions()
    {
        for (int i = 0; i < moduleButtons.Length; i++)
        {
            // x position of the module
            float xPos = 0f;
            if (i > moduleWithFocus)
            {
                xPos = (i - moduleWithFocus) * gapBetweenModules;
            }
            else if (i < moduleWithFocus)
            {
                xPos = -(moduleWithFocus - i) * gapBetweenModules;
            }

            // if focus is the first module and we're the last, set our x pos to leftmost
            if (moduleWithFocus == 0 && i == moduleButtons.Length - 1)
            {
                xPos = -gapBetweenModules;
            }

            // if focus is the last module and we're the first, set our x pos to rightmost
            else if (moduleWithFocus == moduleButtons.Length - 1 && i == 0)
            {
                xPos = gapBetweenModules;
            }

            moduleButtons[i].transform.localPosition = new Vector3(xPos, 0, 0);
        }
    }


    private void Update()
    {
        for (int i = 0; i < moduleButtons.Length; i++)
        {
            // distance from the centre
            var xPos = moduleButtons[i].transform.localPosition.x;
            // Only the distance matters, so modules on either side shrink the same.
            if (xPos < 0)
            {
                xPos = -xPos;
            }
            var newScale = buttonBackgrounds[i].transform.localScale;
            // get the y scale to be shorter depending on how far away we are
            newScale.y = Mathf.Max(minYScale, maxYScale - (xPos / 1.5f));
            // Width uses the height as its base, so backgrounds stay square whatever their first
            // width.
            newScale.x = Mathf.Max(minYScale, maxYScale - (xPos / 1.5f));
            buttonBackgrounds[i].transform.localScale = newScale;
        }
    }
}
