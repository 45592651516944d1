/*
 * Component for a speech label that follows its owner on screen. It hides once the active game's
 * avatar is farther than closeDistance from the owner, or when there is no avatar. SetText
 * supplies the owner and words. Hiding shrinks the label to zero over half a second, removes it
 * from the GameKit's sayLabels list and then destroys it.
 */
using GameKitScript;
using UnityEngine;

public class SayLabelUI : MonoBehaviour
{
    public UILabel sayLabel;
    public float   yOffset = 100;
    public float   closeDistance = 5;

    private GameObject _owner;
    private Camera _camera;
    private bool _hiding;

    private void Awake()
    {
        // The camera is cached once in Awake and used for every later screen projection.
        _camera = ReferenceManagerSplash.Instance.editorShapesCamera;
    }

    // Update is called once per frame
    void Update()
    {
        if (_owner != null)
        {
            Vector3 pnt = _camera.WorldToScreenPoint(_owner.transform.position);
            // Screen pixel coordinates are used directly as local position, raised by yOffset
            // pixels.
            transform.localPosition = pnt + Vector3.up * yOffset;
            // _hiding makes HideText start only once; the label keeps following its owner while it
            // shrinks.
            if (_hiding == false)
            {
                GameObject av = GameMaker.Instance.activeGame != null ? GameMaker.Instance.activeGame.avatar : null;
                if (av != null)
                {
                    float distance = Vector3.Distance(av.transform.position, _owner.transform.position);
                    if (distance > closeDistance)
                    {
                        HideText();
                    }
                }
                else
                {
                    HideText();
                }
            }
        }
    }

    public void SetText(string words, GameObject owner)
    {
        _owner = owner;
        sayLabel.gameObject.SetActive(true);
        sayLabel.text = words;
    }

    public void HideText()
    {
        _hiding = true;
        // When the half-second scale ends, iTween calls Delete on this same object.
        iTween.ScaleTo(gameObject, iTween.Hash("scale", Vector3.zero, "time", 0.5f, "easetype", "easeInQuad", "oncomplete", "Delete", "oncompletetarget", gameObject));

        GameKit game = GameMaker.Instance.activeGame as GameKit;
        if (game != null)
        {
            game.sayLabels.Remove(this);
        }
    }

    void Delete() // Called by an iTween.
    {
        Destroy(gameObject);
    }
}
