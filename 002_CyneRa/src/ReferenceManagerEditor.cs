using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The editor scene's references: the scene's objects set in the inspector, and Instance, set in
/// Awake. hasStarted tells the loader (LoginManager.LoadEditorScene) that the scene is up.
/// Array fields start empty, as a loaded scene leaves them.
/// </summary>
public class ReferenceManagerEditor : MonoBehaviour
{
    public static ReferenceManagerEditor Instance;

    [HideInInspector] public bool hasStarted;

    public GameObject platformRoot;
    public GameObject platformObject;
    public GameObject simplePlatformObject;
    public Transform cameraOrbitTargetPlatform;
    public Renderer baseInnerRenderer;
    public Renderer baseOuterRenderer;
    public Projector baseGridProjector;
    public Light platformLight;
    public GameObject[] baseBoundsBars = new GameObject[0];
    public List<GameObject> boundBarsForShaper = new List<GameObject>();
    public Collider hitboxCollider;

    public UILabel[] blockerDimensionsLabels = new UILabel[0];
    public GameObject[] blockerDimensionsX = new GameObject[0];
    public GameObject[] blockerDimensionsY = new GameObject[0];
    public GameObject[] blockerDimensionsZ = new GameObject[0];

    public GameObject avatarObject;
    public GameObject doodlerObject;
    public PaintCurveMeshComponent doodlerPainter;
    public GameObject voxelObject;

    public GameObject directionalLighting;
    public ProductCreator productCreator;
    public Camera[] sceneCameras = new Camera[0];

    private MeshRenderer simplePlatformObjectMeshRenderer;

    public MeshRenderer CachedSimplePlatformObjectMeshRenderer
    {
        get
        {
            if (simplePlatformObjectMeshRenderer == null)
                simplePlatformObjectMeshRenderer = simplePlatformObject.GetComponent<MeshRenderer>();
            return simplePlatformObjectMeshRenderer;
        }
    }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        hasStarted = true;
    }
}
