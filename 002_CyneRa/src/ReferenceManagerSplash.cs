using UnityEngine;

/// <summary>
/// The splash scene's references (cameras, popup roots, tooltip parts, the hero of the editor,
/// colours): the scene's objects set in the inspector, and Instance, set in Awake. Other scenes'
/// managers look for Instance to know whether the splash scene came first.
/// Array fields start empty, as a loaded scene leaves them.
/// </summary>
public class ReferenceManagerSplash : MonoBehaviour
{
    public static ReferenceManagerSplash Instance;

    [Header("Cameras")]
    public Camera loginScreenCamera;
    public Camera popupsCamera;
    public Camera editorShapesCamera;
    public Camera designBoundsCamera;
    public Camera manipulationControlsCamera;
    public Camera home3DSceneCamera;
    public Camera[] sceneCameras = new Camera[0];
    public Animation shapesCameraAnim;

    [Header("Roots and panels")]
    public Transform popupHighRoot;
    public GameObject overlayPanel;
    public GameObject infoPanel;
    public GameObject menuButtons;
    public GameObject poweredBySprite;
    public GameObject logoPlane;
    public GameObject movieBase;
    public GameObject meshCreator;
    public MicInput micInput;

    [Header("Editor")]
    public Hero editorHero;
    public Transform heroSpawnTransform;
    public Transform editorBottomRight;
    public Transform fullScreenBottomRight;
    public GameObject cameraCubeController;
    public Transform cameraCubeAnchor;
    public GameObject directionalLighting;
    public Light userProfileLight;

    [Header("Home 3D scene")]
    public UISprite home3DSceneBackground;
    public Transform home3DSceneTransformDefault;
    public Transform home3DSceneTransformHelp;
    public Transform home3DSceneTransformMyDesigns;
    public Transform home3DSceneTransformSettings;
    public Transform home3DSceneTransformWelcomeHero;
    public Transform[] home3DSceneTransformLoginOrNew = new Transform[0];
    public Transform[] home3DSceneTransformDoYouUse = new Transform[0];
    public Transform[] home3DSceneTransformLetsCreate = new Transform[0];

    [Header("Tooltip")]
    public GameObject tooltip;
    public Vector2 tooltipOffset;
    public GameObject tooltipTitleOnly;
    public UILabel tooltipOnlyTitleLabel;
    public UISprite tooltipTitleOnlyBackgroundSprite;
    public GameObject tooltipWithDescription;
    public UILabel tooltipWithDescriptionTitleLabel;
    public UILabel tooltipDescriptionLabel;
    public UISprite tooltipWithDescriptionBackgroundSprite;

    [Header("Colours")]
    public Color colourLime;
    public Color colourMidGrey;
    public Color colourSunny;
    public Color colourWarmRed;

    void Awake()
    {
        Instance = this;
    }
}
