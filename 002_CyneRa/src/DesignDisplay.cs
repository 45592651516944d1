/*
 * Shows a design, looked up by uid, on this GameObject through a ShapeCanvas. DisplayDesign takes
 * the design from DesignManager or the MakerAssets cache, asks for a preview if neither has it,
 * and sets state Loading. Update then checks every 60 frames until the design has shapes or is a
 * hero costume, sending one data request and counting down to Failed. For other designs it starts
 * the LoadDesign coroutine and moves to Filling. LoadDesign fills the canvas, measures local
 * bounds, may rescale, invokes the callback and sets Ready, while the static loadingIds list,
 * shared by all displays, holds uids still loading.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DataModel;

public class DesignDisplay : MonoBehaviour
{
    /// <summary>
    /// Null until a lookup succeeds; Update fetches it again from DesignManager on each check.
    /// </summary>
    internal DesignInfo displayedDesign;
    /// <summary>
    /// Frames between checks while Loading; reset to 60 after each check but not by DisplayDesign.
    /// </summary>
    private int scanTimeout = 60;
    /// <summary>
    /// Checks allowed before giving up; 20 checks of 60 frames is 1200 frames, about 20 seconds at
    /// 60 fps.
    /// </summary>
    private int loadTimeout = 20;
    internal string displayUid = "";
    /// <summary>
    /// Passed by ref to canv.LoadDesign, which may replace it, and then handed to both fill calls;
    /// Update tests the canvas's own editCanvasSaveInfo, not this field.
    /// </summary>
    internal DesignInfo editCanvasSaveInfo;
    /// <summary>
    /// Only values above 0 are forced onto children; otherwise each child takes its grandparent's
    /// layer.
    /// </summary>
    private int layer = -1;
    public bool collisionEnabled = true;
    /// <summary>
    /// When set, the scale is reset to 1 before loading and then changed so the largest measured
    /// size becomes 1.5 units.
    /// </summary>
    public bool autoScale;
    /// <summary>
    /// When set, rotation is identity while loading and then fixed to Euler (90, 180, 0).
    /// </summary>
    public bool correctForRotation;

    public DataModelMesh relatedMesh;
    public ShapeCanvas canv;
    /// <summary>
    /// Local-space box built at the end of LoadDesign; it stays default until a load completes.
    /// </summary>
    Bounds _bounds;

    /// <summary>
    /// Uses only world position and local scale: center (0,1,0), size (2,2,2), position (5,0,0) and
    /// scale 0.5 give center (5,1,0), size (1,1,1).
    /// </summary>
    public Bounds GetBounds()
    {
        return new Bounds(_bounds.center + transform.position,
            Vector3.Scale(_bounds.size, transform.localScale));
    }
    /// <summary>
    /// Receives this GameObject when loading ends in Ready or Failed.
    /// </summary>
    public delegate void DesignLoadCallback(GameObject gobj);

    /// <summary>
    /// Static, so shared by every display; Add does not check for duplicates and each Remove takes
    /// out one entry.
    /// </summary>
    public static List<string> loadingIds = new List<string>();

    /// <summary>
    /// DisplayDesign sets Loading, Update moves to Filling or Failed, and LoadDesign or SetState
    /// sets Ready or Failed.
    /// </summary>
    public enum State
    {
        Unassigned,
        Loading,
        Filling,
        Ready,
        Failed,
        RunningMatch
    };

    public State state = State.Unassigned;

    // Clear the display for reuse with a new DataModelMesh
    public void Clear()
    {
        Debug.Log("Display " + this.name + " Clear");
        // Undo and redo history is dropped before the canvas is cleared, so nothing from the old
        // design can be restored.
        state = State.Unassigned;
        sentDataReq = false;
        displayedDesign = null;
        displayUid = "";
        if (canv != null)
        {
            canv.undoStates.Clear();
            canv.redoStates.Clear();
            canv.ClearCanvas(null, false);
        }
        else
            Debug.Log("Display on " + this.name + " didn't have a canvas?");
    }

    // Set the design to be displayed and start loading it
    public bool DisplayDesign(string uid, System.DateTime updatedAt, int layer = -1, bool userPopup = false, 
        DesignLoadCallback loadCompleteCallback = null, bool waitForOwnedDesigns = true, bool enableCollision = true)
    {
        // loadTimeout restarts for each new design, while scanTimeout keeps its current count.
        collisionEnabled = enableCollision;
        loadTimeout = 20;
        // This uid stays in the shared list until SetState or a finished LoadDesign removes it.
        // An entry left by this display's unfinished earlier load is taken out before adding.
        if ((state == State.Loading || state == State.Filling) && loadingIds.Contains(displayUid))
            loadingIds.Remove(displayUid);
        DesignDisplay.loadingIds.Add(uid);
        
        canv = this.gameObject.GetComponent<ShapeCanvas>();
        if (canv == null)
        {
            canv = this.gameObject.AddComponent<ShapeCanvas>();
        }

        // Children are removed only when the display was used before; Unity's Destroy takes effect
        // at the end of the frame.
        if ((state != State.Unassigned || displayedDesign != null))
        { 
            foreach(Transform child in gameObject.transform)
            {
                Destroy(child.gameObject);                    
            }
        }

        displayUid = uid;
        // DesignManager is tried first and the MakerAssets cache, checked against updatedAt, only
        // if it has nothing.
        displayedDesign = DesignManager.Instance.GetDesign(uid);
        
        if (displayedDesign == null) { 
            displayedDesign = MakerAssets.Instance.GetCachedDesign(uid, updatedAt);
        }
        
        // A null argument keeps any callback set by an earlier call.
        if (loadCompleteCallback != null)
            this.loadCompleteCallback = loadCompleteCallback;
        
        if(displayedDesign == null)
        {            
            // While owned designs are awaited no preview is requested unless waitForOwnedDesigns
            // is false; Update's checks still find the design once DesignManager has it.
            if (!HandleSocialEvents.Instance.isWaitingForOwnedDesigns || !waitForOwnedDesigns)
            {
                if (userPopup)
                    PopupManager.Instance.loadingPartsForUserPopup.Add(displayUid);
                // Started on DesignManager, so the coroutine's lifetime follows that object rather
                // than this one.
                DesignManager.Instance.StartCoroutine(SocialManager.Instance.PreviewDesign(displayUid, updatedAt, HandleSocialEvents.Instance.gameObject, true));
            }            
        }
        string nameStr = displayedDesign == null ? "NULL" : displayedDesign.title;
        Debug.Log("Set design to " + nameStr + " uid " + uid);
        if (displayedDesign != null)
            canv.SetDesign(displayedDesign);
        
        // Set even when no design was found, so Update does the waiting.
        state = State.Loading;
        sentDataReq = false;
        this.layer = layer;
        return true;
    }


    /// <summary>
    /// Makes GetDesignData go out at most once per DisplayDesign call; Clear and DisplayDesign
    /// reset it.
    /// </summary>
    private bool sentDataReq;
    DesignLoadCallback loadCompleteCallback;

    void Update()
    {
        if (state == State.Loading)
        {
            // Hero costumes continue with no shapes; other designs wait until at least one shape
            // has arrived.
            if (displayedDesign == null || ((displayedDesign.designType != EnuDesignType.HeroCostume) && displayedDesign.shapeList.Count == 0))
            {
                if (--scanTimeout <= 0)
                {
                    UnityEngine.Debug.Log("Checking for info. Displayeddesign == " + (displayedDesign == null ? "NULL" : displayedDesign.globalUID + " is data loaded? " + displayedDesign.isDataLoaded + 
                        " and it has " + displayedDesign.shapeList.Count + " shapes in it"));

                    displayedDesign = DesignManager.Instance.GetDesign(displayUid);

                    scanTimeout = 60;
                    
                    // A data request is sent only for a known but empty design; every other check
                    // uses up one unit of loadTimeout, and the check that sends the request uses
                    // none.
                    if(displayedDesign != null && !sentDataReq && !HandleSocialEvents.Instance.isWaitingForOwnedDesigns && 
                        (displayedDesign.designType != EnuDesignType.HeroCostume) && 
                        displayedDesign.shapeList.Count == 0)
                    {
                        sentDataReq = true;
                        SocialManager.Instance.GetDesignData(displayUid);
                    }
                    else
                    {
                        if (--loadTimeout <= 0)
                        {
                            if (SocialManager.Instance.isImageMaker)
                            {
                                UnityEngine.Debug.Log("Design Display " + displayUid + " design load failed");
                            }
                            else
                            {
                                UnityEngine.Debug.LogError("Design Display " + displayUid + " design load failed");
                            }
                            // Leaving Loading stops the checks; the callback is invoked here
                            // directly.
                            state = State.Failed;
                            if (loadCompleteCallback != null)
                                loadCompleteCallback(this.gameObject);
                        }
                    }
                }
            }
            else
            {
                if(displayedDesign.designType != EnuDesignType.HeroCostume)
                {
                    if (autoScale)
                        transform.localScale = new Vector3(1, 1, 1);

                    if(canv.editCanvasSaveInfo == null)
                        canv.SetDesign(displayedDesign);
                    // State changes to Filling in the same frame, so later frames do not start
                    // LoadDesign again.
                    StartCoroutine(LoadDesign(true));
                    state = State.Filling;
                }
                else
                { // hero costume
                    // Hero costumes never run LoadDesign, so from Filling they reach Ready or
                    // Failed only through SetState.
                    if (canv.editCanvasSaveInfo == null)
                    {
                        canv.SetDesign(displayedDesign);
                        if(loadingIds.Contains(displayedDesign.globalUID))
                            loadingIds.Remove(displayedDesign.globalUID);
                    }
                    Debug.Log("DesignDisplay Update setting state ready for " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID) + 
                        " displayedDesign: " + (displayedDesign == null ? "NULL" : displayedDesign.globalUID));
                    state = State.Filling;
                }
            }
        }
    }


    /// <summary>
    /// The callback runs only for Ready or Failed, but displayUid leaves loadingIds for any new
    /// state.
    /// </summary>
    public void SetState(State newState)
    {
        state = newState;
        if (loadCompleteCallback != null)
        {
            if (state == State.Ready || state == State.Failed)
                loadCompleteCallback(this.gameObject);
        }
        if(loadingIds.Contains(displayUid))
            loadingIds.Remove(displayUid);

        Debug.Log("DesignDisplay state set to " + newState + " for " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID) + 
            " displayedDesign: " + (displayedDesign == null ? "NULL (" + displayUid + ")" : displayedDesign.globalUID) );
    }

    /// <summary>
    /// With separateDMS the canvas clones its data model shapes after filling.
    /// </summary>
    IEnumerator LoadDesign(bool separateDMS = false)
    {
        Debug.Log("DesignDisplay LoadDesign " + (displayedDesign != null ? displayedDesign.globalUID : "null") + " type " + displayedDesign.designType + " original cost " + displayedDesign.originalCost);
        while (displayedDesign == null)
        {
            yield return null;
        }


        // disable rotation script if there is one
        rocket_flight rf = this.GetComponent<rocket_flight>();
        // Disabled while filling and enabled again once bounds and rotation are set.
        if (rf != null)
            rf.enabled = false;

        if(correctForRotation)
            this.gameObject.transform.localRotation = Quaternion.identity;
       
        Debug.Log("EditCanvasSaveInfo loading new design: " + (displayedDesign == null ? "NULL" : displayedDesign.globalUID) + " was: " + 
            (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID));
        // May replace editCanvasSaveInfo through ref before the two fill calls read it.
        canv.LoadDesign(displayedDesign, ref editCanvasSaveInfo, this.gameObject, this.gameObject, EnuDesignType.Shaper, false, false, true);
        yield return StartCoroutine(canv.FillCanvasAndGoToEditor(this.gameObject, this.gameObject, false, editCanvasSaveInfo, collisionEnabled));


        int timeout = 200;
        // Waits up to about 200 x 0.1 s, roughly 20 seconds, for missing meshes. On timeout the
        // state is set to Failed through SetState, which invokes the callback and clears the uid.
        while (canv.bIsWaitingForMissingMeshes || DesignManager.Instance.gettingMeshesForDesign )
        {
            yield return new WaitForSeconds(.1f);
            if (timeout-- <= 0)
            {
                Debug.Log("Design display " + displayUid + " timed out waiting for meshes");
                SetState(State.Failed);
                yield break;
            }
        }

        // Set again after the mesh wait, before cloning, so the clone comes from this design.
        canv.SetDesign(displayedDesign);
        if (separateDMS)
            canv.CloneDataModelShapes();

        // To be memory efficient and possibly the mesh loading, we clone the data model meshes so they are not shared with the dataModel
        // Fill the displayed canvas in local space of the dataModel object (whatever it is)

        Vector3 oldPos = this.gameObject.transform.localPosition;
        Quaternion oldRot = this.gameObject.transform.localRotation;
        Vector3 oldScale = this.gameObject.transform.localScale;
        Transform oldParent = this.gameObject.transform.parent;

        // Detached with local values kept and reset to identity so FillCanvas builds shapes in
        // untransformed space; the saved values are restored afterwards in the same order.
        this.gameObject.transform.SetParent(null, false);

        this.gameObject.transform.localRotation = Quaternion.identity;
        this.gameObject.transform.localPosition = Vector3.zero;
        this.gameObject.transform.localScale = Vector3.one;

        yield return StartCoroutine(canv.FillCanvas(this.gameObject, collisionEnabled, editCanvasSaveInfo, 0.0f, false));

        this.gameObject.transform.localRotation = oldRot;
        this.gameObject.transform.localPosition = oldPos;
        this.gameObject.transform.localScale = oldScale;
        this.gameObject.transform.SetParent(oldParent, false);

        // If no child supplies vertices, min and max keep these starting values and the bounds and
        // scale below are built from them.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        // Get the bounding box so we can resize it
        foreach ( Transform gobj in this.gameObject.transform )
        {
            // Particle systems get no layer change and add nothing to the bounds.
            if (gobj.gameObject.GetComponent<ParticleSystem>() != null)
                continue;

            GameObject go = gobj.gameObject;
            // Layer 0 is treated like -1 because only values above 0 are forced.
            if(layer > 0)
            {
                go.layer = layer;
            }
            else if(go != null && go.transform.parent != null && go.transform.parent.parent != null)
            {
                go.layer = go.transform.parent.parent.gameObject.layer;
            }                
            ViewShape vs = go.GetComponent<ViewShape>();

            if (vs != null && vs.dataModelMesh != null && vs.dataModelMesh.vertices != null)
            {
                Vector3[] verts = vs.dataModelMesh.vertices;

                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 vPos = verts[i];
                    // The child's local position, rotation and scale are applied, so the box is
                    // built in this object's space.
                    Vector3 worldPos = Matrix4x4.TRS(go.transform.localPosition, go.transform.localRotation, go.transform.localScale).MultiplyPoint3x4(Vector3.Scale(vPos, vs.currentScale));
                    // Per-axis comparison gives an axis-aligned box in this object's space.
                    for (int j = 0; j < 3; ++j)
                    {
                        if (worldPos[j] > max[j])
                            max[j] = worldPos[j];
                        if (worldPos[j] < min[j])
                            min[j] = worldPos[j];
                    }
                }
            }
        }

        if (autoScale)
        {
            

            Vector3 boundSize = max - min;

            // Depth counts less: size (2,1,3) gives max(2,1,2.5) = 2.5, so scale is 1.5 / 2.5 =
            // 0.6.
            float scaleM = Mathf.Max(boundSize.x,boundSize.y,boundSize.z / 1.2f);

            float targetSize = 1.5f;
            transform.localScale = new Vector3(targetSize / scaleM, targetSize / scaleM, targetSize/ scaleM);
        }

        // Applied after the bounds, so _bounds describes the shape before this rotation.
        if (correctForRotation)
            this.gameObject.transform.localEulerAngles = new Vector3(90, 180, 0);

        if (rf != null)
            rf.enabled = true;

        // Center is the midpoint of min and max and size their difference; GetBounds turns it into
        // world position.
        _bounds = new Bounds((max + min) * 0.5f, max - min);


        // Invoked before state becomes Ready below, so the callback still sees Filling.
        if (loadCompleteCallback != null)
            loadCompleteCallback(this.gameObject);

        // Removed by the design's globalUID, not by displayUid.
        if (displayedDesign != null && loadingIds.Contains(displayedDesign.globalUID))
            loadingIds.Remove(displayedDesign.globalUID);
        Debug.Log("DesignDisplay state ready for " + (editCanvasSaveInfo == null ? "NULL" : editCanvasSaveInfo.globalUID) +
            " displayedDesign: " + (displayedDesign == null ? "NULL" : displayedDesign.globalUID));
        state = State.Ready;
    }
    
    /// <summary>
    /// Needs displayedDesign set; it marks the load as a match replay, prepares the replay for this
    /// design and opens the editor in Create mode with its design type.
    /// </summary>
    public void RunMatchReplay()
    {
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;
        ReplayManager.Instance.SetupReplay(displayedDesign.globalUID);
        DesignManager.Instance.StartGoToEditor("Create", null, false, displayedDesign.designType);
    }
}
