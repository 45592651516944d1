using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using UnityEngine;

/// <summary>
/// The machine of the gears module: the gears on the canvas, the rods between shapes, which gear
/// has power, the limits of the gear settings and the parts laid out for a print export.
/// </summary>
public class GearsManager : MonoBehaviour
{
    public static GearsManager Instance;

    public int maxGears = 20;
    public GameObject gearVariablesPanel;
    public bool gearSettingsShowing;
    public Color selectedColour = Color.white;
    public Color defaultColour = Color.gray;

    // Limits of the gear settings, in the units the shapes use.
    public float minimumGearRadius = 10f, maximumGearRadius = 100f;
    public float minimumGearThickness = 2f, maximumGearThickness = 40f;
    public int minimumGearTeeth = 6, maximumGearTeeth = 60;
    public float minimumGearToothAngle = -45f, maximumGearToothAngle = 45f;
    public float minimumGearToothWidth = 0.1f, maximumGearToothWidth = 1f;
    public float minimumGearToothLength = 1f, maximumGearToothLength = 10f;
    public float minimumGearToothSkew = -1f, maximumGearToothSkew = 1f;
    public float minimumGearToothValley = 0.1f, maximumGearToothValley = 1f;
    public float minimumGearToothValleyAngle = -45f, maximumGearToothValleyAngle = 45f;
    public float minimumGearToothTwist = -45f, maximumGearToothTwist = 45f;

    // The pins that hold gears and rods.
    public float pinholeRadius = 2.5f;
    public float pinSubtractorGap = 0.3f;
    public float pinBaseHeight = 3f;
    public float excessRequiredForGearPinholes = 2f;
    public GameObject pinWithJigsawBasePrefab;

    public List<GFGear> currentGearList = new List<GFGear>();
    public GFGear poweredGear;
    public bool machinePowered;
    public bool restoreMachinePower;
    public bool addedInitialGear;

    public List<ConnectingRod> connectingRods = new List<ConnectingRod>();
    public ConnectingRod inProgressRod;
    public GameObject pinStart;
    public GameObject pinEnd;
    public GFGear selectedGear;
    public GameObject highlightedPin;

    // Print export: the parts of each gear, laid out flat.
    public bool positioningParts;
    public List<MeshFilter> pins_export = new List<MeshFilter>();
    public List<List<MeshFilter>> gears_export = new List<List<MeshFilter>>();
    public List<List<MeshFilter>> baseRodParts_export = new List<List<MeshFilter>>();
    public List<List<MeshFilter>> baseSubtractorPins_export = new List<List<MeshFilter>>();
    public List<List<MeshFilter>> joiningRods_export = new List<List<MeshFilter>>();

    private readonly Dictionary<ViewShape, int> shapeNumbers = new Dictionary<ViewShape, int>();
    private readonly HashSet<ViewShape> poweredShapes = new HashSet<ViewShape>();

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// A gear shape gets its gear generator (which ViewShape fills from the shape's gear settings)
    /// and joins the machine; the first gear of a design gets the power.
    /// </summary>
    public void SetupGear(GameObject shapeObject, DataModelShape dataShape)
    {
        if (shapeObject.GetComponent<GFGearGen>() == null)
        {
            shapeObject.AddComponent<GFGearGen>();
        }
        GFGear gear = shapeObject.GetComponent<GFGear>();
        if (gear == null)
        {
            gear = shapeObject.AddComponent<GFGear>();
        }
        if (currentGearList.Contains(gear))
        {
            return;
        }
        currentGearList.Add(gear);
        if (poweredGear == null)
        {
            poweredGear = gear;
        }
    }

    /// <summary>Gives the shape the next free number of the machine.</summary>
    public void AssignShapeNumber(ViewShape viewShape)
    {
        if (viewShape == null || shapeNumbers.ContainsKey(viewShape))
        {
            return;
        }
        int next = 1;
        while (shapeNumbers.ContainsValue(next))
        {
            next++;
        }
        shapeNumbers[viewShape] = next;
    }

    public void ProcessViewShapeUpdates(ViewShape viewShape, bool refreshRods = false, bool refreshPower = false)
    {
        if (viewShape == null)
        {
            return;
        }
        if (refreshRods)
        {
            foreach (ConnectingRod rod in GetAllConnectingRodsToAndFromShape(viewShape))
            {
                rod.RefreshMesh();
            }
        }
        if (refreshPower)
        {
            UpdatePowerFlow();
        }
    }

    public void AddPinholeSubtractors(ViewShape viewShape)
    {
        ProcessViewShapeUpdates(viewShape, true);
    }

    /// <summary>Rebuilds the shapes' rod lists from the rods of the machine.</summary>
    public void SetJoinedShapes()
    {
        connectingRods.RemoveAll(rod => rod == null);
        foreach (ConnectingRod rod in connectingRods)
        {
            foreach (ViewShape view in new[] { rod.viewOne, rod.viewTwo })
            {
                if (view != null && !view.connectingRods.Contains(rod))
                {
                    view.connectingRods.Add(rod);
                }
            }
        }
    }

    /// <summary>Power flows from the powered gear through the rods to every shape joined to it.</summary>
    public void UpdatePowerFlow(bool silent = false, bool refresh = false)
    {
        poweredShapes.Clear();
        if (!machinePowered || poweredGear == null)
        {
            return;
        }
        ViewShape start = poweredGear.GetComponent<ViewShape>();
        if (start == null)
        {
            return;
        }
        Queue<ViewShape> open = new Queue<ViewShape>();
        open.Enqueue(start);
        poweredShapes.Add(start);
        while (open.Count > 0)
        {
            ViewShape shape = open.Dequeue();
            foreach (ConnectingRod rod in GetAllConnectingRodsToAndFromShape(shape))
            {
                ViewShape other = rod.viewOne == shape ? rod.viewTwo : rod.viewOne;
                if (other != null && poweredShapes.Add(other))
                {
                    open.Enqueue(other);
                }
            }
        }
    }

    /// <summary>Turns the machine on or off, or over when no state is given.</summary>
    public void ToggleMachinePower(bool? powerOn = null, bool silent = false, bool skipMachineOffState = false)
    {
        bool on = powerOn ?? !machinePowered;
        if (!on && skipMachineOffState)
        {
            restoreMachinePower = machinePowered;
        }
        else if (on)
        {
            restoreMachinePower = false;
        }
        machinePowered = on;
        UpdatePowerFlow(silent);
    }

    /// <summary>A new machine starts empty and switched off; a loaded one is joined up again.</summary>
    public void InitialiseMachine(bool newMachine)
    {
        if (newMachine)
        {
            RemoveGearsFromList(null);
            connectingRods.Clear();
            addedInitialGear = false;
        }
        machinePowered = false;
        SetJoinedShapes();
        UpdatePowerFlow(true);
    }

    /// <summary>The shape is gone: its rods go with it, and so does the power if it was the powered gear.</summary>
    public void ShapeDeleted(ViewShape viewShape)
    {
        if (viewShape == null)
        {
            return;
        }
        foreach (ConnectingRod rod in GetAllConnectingRodsToAndFromShape(viewShape))
        {
            connectingRods.Remove(rod);
            StartCoroutine(rod.DeleteRod());
        }
        shapeNumbers.Remove(viewShape);
        GFGear gear = viewShape.GetComponent<GFGear>();
        if (gear != null)
        {
            RemoveGearsFromList(gear);
        }
        UpdatePowerFlow(true);
    }

    /// <summary>Drops one gear from the machine, or every gear when none is named.</summary>
    public void RemoveGearsFromList(GFGear gear)
    {
        if (gear == null)
        {
            currentGearList.Clear();
            poweredGear = null;
            selectedGear = null;
            shapeNumbers.Clear();
            poweredShapes.Clear();
            return;
        }
        currentGearList.Remove(gear);
        if (poweredGear == gear)
        {
            poweredGear = currentGearList.FirstOrDefault();
        }
        if (selectedGear == gear)
        {
            selectedGear = null;
        }
    }

    public IEnumerator SelectGear(GFGear gear)
    {
        selectedGear = gear;
        yield return null;
        UpdateGearPanel(gearSettingsShowing);
    }

    public void DeselectGears()
    {
        selectedGear = null;
        UpdateGearPanel(false);
    }

    public void UpdateGearPanel(bool show)
    {
        gearSettingsShowing = show && selectedGear != null;
        if (gearVariablesPanel != null)
        {
            gearVariablesPanel.SetActive(gearSettingsShowing);
        }
    }

    public List<ConnectingRod> GetAllConnectingRodsToAndFromShape(ViewShape viewShape)
    {
        return connectingRods.Where(rod => rod != null && (rod.viewOne == viewShape || rod.viewTwo == viewShape)).ToList();
    }

    public ConnectingRod GetShapesConnectingRod(ViewShape one, ViewShape two, ConnectingRod.ConnectionType? type = null)
    {
        return connectingRods.FirstOrDefault(rod => rod != null
            && ((rod.viewOne == one && rod.viewTwo == two) || (rod.viewOne == two && rod.viewTwo == one))
            && (type == null || rod.connectionType == type.Value));
    }

    /// <summary>The shape a gear is joined to by a hinged rod, if any.</summary>
    public ViewShape GetGearConnectedToThisGear(GFGear gear)
    {
        ViewShape view = gear != null ? gear.GetComponent<ViewShape>() : null;
        if (view == null)
        {
            return null;
        }
        ConnectingRod rod = GetAllConnectingRodsToAndFromShape(view).FirstOrDefault(r => r.connectionType == ConnectingRod.ConnectionType.hingedRod);
        return rod == null ? null : (rod.viewOne == view ? rod.viewTwo : rod.viewOne);
    }

    /// <summary>Joins or parts two shapes; hinged tells which kind of rod joins them.</summary>
    public void SetShapesConnectedState(bool connected, ViewShape one, ViewShape two, bool hinged = true)
    {
        if (one == null || two == null)
        {
            return;
        }
        ConnectingRod.ConnectionType type = hinged ? ConnectingRod.ConnectionType.hingedRod : ConnectingRod.ConnectionType.joiningRod;
        ConnectingRod rod = GetShapesConnectingRod(one, two, type);
        if (connected && rod == null)
        {
            rod = new GameObject("ConnectingRod").AddComponent<ConnectingRod>();
            rod.Connect(one, two, type);
            connectingRods.Add(rod);
        }
        else if (!connected && rod != null)
        {
            connectingRods.Remove(rod);
            StartCoroutine(rod.DeleteRod());
        }
        UpdatePowerFlow(true);
    }

    /// <summary>A joining rod starts at the pin under the finger.</summary>
    public void StartDrawingJoiningRod(GameObject pin)
    {
        pinStart = pin;
        pinEnd = null;
        inProgressRod = new GameObject("ConnectingRod").AddComponent<ConnectingRod>();
        inProgressRod.connectionType = ConnectingRod.ConnectionType.joiningRod;
        inProgressRod.transform.position = pin.transform.position;
        inProgressRod.fingerPosition = pin.transform.position;
    }

    /// <summary>The rod being drawn ends at pinEnd and joins the two pins' shapes.</summary>
    public void DrawJoiningRod()
    {
        if (inProgressRod == null || pinStart == null || pinEnd == null)
        {
            return;
        }
        ViewShape one = pinStart.GetComponentInParent<ViewShape>();
        ViewShape two = pinEnd.GetComponentInParent<ViewShape>();
        ConnectingRod rod = inProgressRod;
        inProgressRod = null;
        if (one == null || two == null || one == two || GetShapesConnectingRod(one, two) != null)
        {
            StartCoroutine(rod.DeleteRod());
            return;
        }
        rod.Connect(one, two, ConnectingRod.ConnectionType.joiningRod);
        connectingRods.Add(rod);
        pinStart = null;
        pinEnd = null;
        UpdatePowerFlow(true);
    }

    /// <summary>A rod left half drawn (no second end) is removed.</summary>
    public void DeleteAnyUnstableJoiningRods()
    {
        if (inProgressRod != null)
        {
            StartCoroutine(inProgressRod.DeleteRod());
            inProgressRod = null;
        }
        foreach (ConnectingRod rod in connectingRods.Where(r => r != null && (r.viewOne == null || r.viewTwo == null)).ToList())
        {
            connectingRods.Remove(rod);
            StartCoroutine(rod.DeleteRod());
        }
        pinStart = null;
        pinEnd = null;
    }

    /// <summary>The pin the finger is over while a joining rod is drawn.</summary>
    public void TogglePinholeHighlight(bool on, GameObject pin)
    {
        highlightedPin = on ? pin : null;
    }

    /// <summary>
    /// Sorts the machine's meshes into the export lists: the pins, then per gear its own mesh, its
    /// base rod and subtractor pins, and the joining rods, for ProductCreator to write.
    /// </summary>
    public void LayoutDesignPartsForExport()
    {
        positioningParts = true;
        pins_export.Clear();
        gears_export.Clear();
        baseRodParts_export.Clear();
        baseSubtractorPins_export.Clear();
        joiningRods_export.Clear();
        foreach (GFGear gear in currentGearList)
        {
            if (gear == null)
            {
                continue;
            }
            List<MeshFilter> gearParts = new List<MeshFilter>();
            List<MeshFilter> baseParts = new List<MeshFilter>();
            List<MeshFilter> subtractors = new List<MeshFilter>();
            foreach (MeshFilter filter in gear.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.name.Contains("PinSubtractor"))
                {
                    subtractors.Add(filter);
                }
                else if (filter.name.Contains("Pin"))
                {
                    pins_export.Add(filter);
                }
                else if (filter.gameObject == gear.gameObject)
                {
                    gearParts.Add(filter);
                }
                else
                {
                    baseParts.Add(filter);
                }
            }
            gears_export.Add(gearParts);
            baseRodParts_export.Add(baseParts);
            baseSubtractorPins_export.Add(subtractors);
        }
        foreach (ConnectingRod rod in connectingRods.Where(r => r != null && r.connectionType == ConnectingRod.ConnectionType.joiningRod))
        {
            joiningRods_export.Add(rod.GetComponentsInChildren<MeshFilter>().ToList());
        }
        positioningParts = false;
    }
}
