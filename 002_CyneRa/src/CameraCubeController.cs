/*
 * Drives a small orientation cube that mirrors the editor's orbit camera. Each frame the cube
 * copies the camera's rotation, with the y angle negated and an adjustable offset added. Drags are
 * passed on to orbit the camera, and clicking a face tweens the camera to that face's preset
 * angle. Awake and Start both set the static Instance and the camera reference.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public class CameraCubeController : MonoBehaviour {

  Vector2 offset = Vector3.zero;
  
  /// <summary>
  /// Maps each face collider's name to the camera rotation it snaps to.
  /// </summary>
  CameraOrientation[] cardinals = {
    new CameraOrientation("cameracubexminus", new Vector2(0, 90)), //xMinus
    new CameraOrientation("cameracubexplus",new Vector2(0, -90)), //xPlus
    new CameraOrientation("cameracubeyminus",new Vector2(90, 0)), //yMinus
    new CameraOrientation("cameracubeyplus",new Vector2(270, 0)), //yPlus
    new CameraOrientation("cameracubezminus",new Vector2(0, 0)), //zMinus
    new CameraOrientation("cameracubezplus",new Vector2(180, 0)) //zPlus
  };

  struct CameraOrientation
  {
    public string colliderName;
    public Vector2 setTo;

    public CameraOrientation(string name, Vector2 to)
    {
      setTo = to;
      colliderName = name;
    }
  }
  
  
  private CameraOrbit _camera;
  public static CameraCubeController Instance;

  void Start() {
    Instance = this;
    _camera = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
  }

  private void Awake()
  {
    Instance = this;
    _camera = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
  }

  void Update() {
    Vector2 cameraRotation = _camera.GetRotation();
    // The y rotation is negated before the offset is added, so the cube turns opposite to the
    // camera about that axis.
    transform.localRotation = Quaternion.Euler(new Vector3(cameraRotation.x + offset.x, -cameraRotation.y + offset.y, 0));
  }
  public void SetOffset(Vector2 offset) {
    this.offset = offset;
  }
  public void MouseDrag(Vector2 deltaMouse) {
    _camera.DoOrbit(deltaMouse);
  }

  public void MouseClick(string hitName) {
    // Face clicks are ignored while the active game locks either the camera or the controls; drags
    // are not checked.
    if (GameMaker.Instance && GameMaker.Instance.activeGame != null)
    {
      if (GameMaker.Instance.activeGame.cameraLocked || GameMaker.Instance.activeGame.controlsLocked)
      {
        return;
      }
    }
    
    for (int i = 0; i < cardinals.Length; i++) {
      if (hitName == cardinals[i].colliderName) {
        MasterAudio.PlaySoundAndForget("Woosh", 1f, null, 0f, "Woosh3", null);
        // The offset is added to the target as well, so the snapped view lines up with the offset
        // cube.
        _camera.tweenToRotation(cardinals[i].setTo + offset);
      }
    }
    
  }
}
