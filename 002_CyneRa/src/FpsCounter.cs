/*
 * Counts frames over windows of about one second since the level loaded and writes the last
 * window's count to the UILabel on the object named "FPSLabel".
 */
using UnityEngine;

public class FpsCounter : MonoBehaviour
{
    float timeA;
    public int fps;
    public int lastFPS;

    public GUIStyle textStyle;

    public UILabel Label;
    public GameObject tempGameObject;

    void Awake()
    { 
        tempGameObject = GameObject.Find("FPSLabel");
        Label = tempGameObject.GetComponent("UILabel") as UILabel;
        timeA = Time.timeSinceLevelLoad;
    }

    private void Update()
    {
        if( Time.timeSinceLevelLoad - timeA <= 1)
        {
            fps++;
        }
        else
        {
            // The frame that closes the window is not counted by the increment, so one is added
            // here.
            lastFPS = fps + 1;
            timeA = Time.timeSinceLevelLoad;
            fps = 0;        
        }
        Label.text = "FPS : " + lastFPS;
    }

}
