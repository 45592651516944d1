/*
 * Lets the user pose the UMA skeleton one bone at a time. SetUpBoneObjects maps every bone object
 * to a target marker, which starts out null. Showing targets creates markers only for bones named
 * in rotatableBoneNames, and Update keeps each marker on its bone. SelectBone highlights a marker
 * and attaches rotation handles to its bone, and RotationSliderChange turns a 0..1 slider value
 * into an angle within that bone's limits. Poses are stored in DesignInfo.characterBoneData as
 * arrays indexed in BoneHashes order, saved by UpdateBoneRotationValues and restored by
 * SetBoneRotations.
 */
using SmartLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using UMA;
using UnityEngine;

/// <summary>
/// Per-axis local Euler limits for one bone, where each vector's x is the minimum and y the
/// maximum.
/// </summary>
internal class BoneConstraints
{
    public string boneName;
    public Vector2 constraintsX;
    public Vector2 constraintsY;
    public Vector2 constraintsZ;

    public BoneConstraints(string bn, Vector2 x, Vector2 y, Vector2 z)
    {
        boneName = bn;
        constraintsX = x;
        constraintsY = y;
        constraintsZ = z;
    }
}

public class CharacterPoser : MonoBehaviour
{
    public GameObject rotationHandlesPrefb;
    GameObject _rotationHandles;
    public Color selectedBoneTargetColour;
    public GameObject boneTargetPrefab;
    public bool isPosed;
    public DateTime lastHasPosedDailyCheck = DateTime.Now.AddMinutes(-3);
    public List<string> rotatableBoneNames = new List<string>();
    public bool needsBoneRotationUpdate;
    List<GameObject> _boneTargetObjs = new List<GameObject>();
    /// <summary>
    /// Keys are bone objects; values are their target markers, or null for bones that are not
    /// rotatable or before markers are built.
    /// </summary>
    Dictionary<GameObject, GameObject> mappedBoneObjects = new Dictionary<GameObject, GameObject>();
    List<BoneConstraints> boneConstraints = new List<BoneConstraints>();
    bool _displayingBoneTargets = false;
    Transform _boneTargetParent;
    GameObject _currentlySelectedBone;
    public GameObject CurrentBone
    {
        get { return _currentlySelectedBone; }
    }
    UMASkeleton _skeleton; // Set when we setup the bones.
    Color _intialBoneTargetColour;

    // Start is called before the first frame update
    void Start()
    {
        // Add these constraints to the list.
        boneConstraints.Add(new BoneConstraints("RightFoot", new Vector2(-60, 60), new Vector2(-170, -45), new Vector2(-80, 120)));
        // Read from the prefab's shared material before any per-marker copies exist, so
        // DeselectBones can restore the original colour.
        _intialBoneTargetColour = boneTargetPrefab.GetComponent<Renderer>().sharedMaterial.color;
    }

    // Update is called once per frame
    void Update()
    {
        if (_displayingBoneTargets)
        {
            foreach (KeyValuePair<GameObject, GameObject> pair in mappedBoneObjects)
            {
                // Skips entries whose bone or marker has been destroyed or has no marker.
                if (pair.Key != null && pair.Value != null)
                {
                    pair.Value.transform.position = pair.Key.transform.position;
                }
            }
        }
    }

    public void ResetCharacterPose(bool reset)
    {
        // Clicked yes on continue popup.
        if (reset)
        {
            // Turns the animator back on if it had been disabled.
            if (!Controller.Instance.umaData.animator.enabled)
            {
                Controller.Instance.umaData.animator.enabled = true;
            }

            // Load in the current design.
            DesignInfo _designInfo = ShapeManager.Instance.GetDesign();

            // Empty the character bone data we have stored in design info.
            if (_designInfo.characterBoneData != null)
            {
                _designInfo.characterBoneData = null;
            }

            isPosed = false;
        }

        // Forwarded for yes and no alike, and on yes only after the stored pose and isPosed have
        // been cleared.
        Controller.Instance.AnsweredWarningPopup(reset);
    }

    public void ClearBoneData()
    {
        // Disable the bone target objects.
        SetBoneTargetsDisplayedState(false);

        // Clear dictionary.
        mappedBoneObjects.Clear();

        // Null skeleton.
        _skeleton = null;

        // Destroy the target material instances, then clear list.
        foreach (GameObject obj in _boneTargetObjs)
        {
            if (obj)
            {
                // Destroys the material copy each marker received when it was created; the markers
                // themselves are destroyed along with their parent below.
                Destroy(obj.GetComponent<Renderer>().sharedMaterial);
            }
        }
        // An empty list lets the next SetBoneTargetsDisplayedState(true) build the markers again.
        _boneTargetObjs.Clear();

        // Delete the rotation handles and bone target objects.
        if (_rotationHandles)
        {
            Destroy(_rotationHandles);
        }
        _rotationHandles = null;

        if (_boneTargetParent)
        {
            Destroy(_boneTargetParent.gameObject);
        }
        _boneTargetParent = null;
    }

    private void RotationSliderChange()
    {
        Controller.Instance.usingGUI = true;

        // The axis comes from the slider's name: X is tested first, then Y, and anything else is
        // treated as z.
        char xyzChar = UIProgressBar.current.name.Contains("X") ? 'x' : UIProgressBar.current.name.Contains("Y") ? 'y' : 'z';

        // Get the min/max constraints for this bone.
        Vector2 limits = new Vector2(-90f, 90f);
        // A bone must already be selected through SelectBone, since its name is read here.
        BoneConstraints bc = GetBoneConstraintsByName(_currentlySelectedBone.name);

        if (bc != null)
        {
            limits = (xyzChar == 'y') ? bc.constraintsY : (xyzChar == 'x') ? bc.constraintsX : bc.constraintsZ;
        }

        // Example: RightFoot on Y has limits -170..-45, so a slider value of 0.5 gives 125 × 0.5 −
        // 170 = −107.5 degrees.
        float setValue = ScaleBetweenRange(UIProgressBar.current.value, 0f, 1f, limits.x, limits.y);

        float originalRot = (xyzChar == 'y') ? _currentlySelectedBone.transform.localEulerAngles.y : (xyzChar == 'x') ? _currentlySelectedBone.transform.localEulerAngles.x : _currentlySelectedBone.transform.localEulerAngles.z;

        // Rotate works in local space by default, so adding the difference moves the axis to
        // setValue. localEulerAngles reports 0..360, so −107.5 against a current 252.5 gives −360,
        // which is the same orientation.
        float rotateBy = setValue - originalRot;

        Vector3 vectRot = Vector3.zero;

        if (UIProgressBar.current.name.Contains("X"))
        {
            vectRot.x = rotateBy;
        }
        else if (UIProgressBar.current.name.Contains("Y"))
        {
            vectRot.y = rotateBy;
        }
        else
        {
            vectRot.z = rotateBy;
        }

        _currentlySelectedBone.transform.Rotate(vectRot);
    }

    private BoneConstraints GetBoneConstraintsByName(string boneName)
    {
        foreach (BoneConstraints bc in boneConstraints)
        {
            if (bc.boneName == boneName)
            {
                return bc;
            }
        }

        // No constraints found.
        return null;
    }

    float ScaleBetweenRange(float valueIn, float baseMin, float baseMax, float limitMin, float limitMax)
    {
        // Linear remap, for example 0.25 from 0..1 into −90..90 gives 180 × 0.25 − 90 = −45.
        return ((limitMax - limitMin) * (valueIn - baseMin) / (baseMax - baseMin)) + limitMin;
    }

    public void SetUpBoneObjects(UMASkeleton skeleton)
    {
        mappedBoneObjects.Clear();
        _skeleton = skeleton;

        // Build a mapped list of bone objects.
        foreach (int boneHash in _skeleton.BoneHashes)
        {
            // Dictionary.Add throws if two hashes return the same bone object.
            mappedBoneObjects.Add(_skeleton.GetBoneGameObject(boneHash), null);
        }
    }

    public void SetBoneTargetsDisplayedState(bool visible)
    {
        if (visible)
        {
            // Markers are built once; later calls only toggle the existing ones.
            if (_boneTargetObjs.Count == 0)
            {
                // Build a list of the keys.
                List<GameObject> keys = new List<GameObject>(mappedBoneObjects.Keys);
                // A new root object groups all markers, so ClearBoneData can destroy them with one
                // call.
                _boneTargetParent = new GameObject().transform;
                _boneTargetParent.name = "BoneTargets";

                // Create a target object.
                foreach (GameObject key in keys)
                {
                    if (rotatableBoneNames.Contains(key.name))
                    {
                        // Created at the origin; Update moves each marker onto its bone every
                        // frame while targets are shown.
                        GameObject boneTarget = Instantiate(boneTargetPrefab, Vector3.zero, boneTargetPrefab.transform.rotation);

                        boneTarget.name = boneTargetPrefab.name;
                        boneTarget.transform.parent = _boneTargetParent;

                        // Make target material instance so we can change its colour.
                        Material t_material = Instantiate(boneTarget.GetComponent<Renderer>().sharedMaterial);
                        boneTarget.GetComponent<Renderer>().material = t_material;

                        // Add as a list.
                        _boneTargetObjs.Add(boneTarget);

                        // Need to update the key pair value now.
                        mappedBoneObjects[key] = boneTarget;
                    }
                }
            }
        }
        else
        {
            // Hiding clears any selection first, which also hides the rotation handles.
            DeselectBones();
        }

        // Null values for bones without markers are skipped.
        foreach (GameObject obj in mappedBoneObjects.Values)
        {
            if (obj != null)
            {
                obj.SetActive(visible);
            }
        }

        _displayingBoneTargets = visible;
    }

    public void SetBoneRotations(DesignInfo designInfo)
    {
            // Index i follows BoneHashes enumeration order, the same order
            // UpdateBoneRotationValues writes in, so both arrays must hold at least one entry per
            // bone.
            var i = 0;
            foreach (int boneHash in _skeleton.BoneHashes)
            {
                var displayName = _skeleton.GetBoneGameObject(boneHash);
                displayName.transform.localPosition = new Vector3(designInfo.characterBoneData.bonePositions[i].x, designInfo.characterBoneData.bonePositions[i].y, designInfo.characterBoneData.bonePositions[i].z);
                displayName.transform.localEulerAngles = new Vector3(designInfo.characterBoneData.boneRotations[i].x, designInfo.characterBoneData.boneRotations[i].y, designInfo.characterBoneData.boneRotations[i].z);
                i++;
            }
        // Once isPosed is set, AvatarAnimation.Play asks before playing over the pose.
        isPosed = true;
    }
    public void UpdateBoneRotationValues()
    {
        DesignInfo _designInfo = ShapeManager.Instance.GetDesign();

        if (_designInfo == null)
        {
            return;
        }

        if (_designInfo.characterBoneData == null)
        {
            // The first save allocates the arrays, sized to the current bone count.
            CreateBoneRotationDictionary(_designInfo);
        }

        var i = 0;
        foreach (int boneHash in _skeleton.BoneHashes)
        {
            var displayName = _skeleton.GetBoneGameObject(boneHash);

            // Bones beyond the stored array lengths are logged instead of written.
            if (_designInfo.characterBoneData != null && _designInfo.characterBoneData.bonePositions != null && _designInfo.characterBoneData.boneRotations != null && i < _designInfo.characterBoneData.bonePositions.Length && i < _designInfo.characterBoneData.boneRotations.Length)
            {
                _designInfo.characterBoneData.bonePositions[i] = new SerializableVector3(displayName.transform.localPosition.x, displayName.transform.localPosition.y, displayName.transform.localPosition.z);
                _designInfo.characterBoneData.boneRotations[i] = new SerializableVector3(displayName.transform.localEulerAngles.x, displayName.transform.localEulerAngles.y, displayName.transform.localEulerAngles.z);
            }
            else
            {
                Debug.Log("Error setting character bone data - index " + i);
            }

            i++;
        }

        needsBoneRotationUpdate = false;
    }

    private void CreateBoneRotationDictionary(DesignInfo designInfo)
    {
        // Counts the entries in BoneHashes to size the two arrays.
        var i = 0;
        foreach (int boneHash in _skeleton.BoneHashes)
        {
            i++;
        }

        designInfo.characterBoneData = new DataModelCharacter();
        designInfo.characterBoneData.bonePositions = new SerializableVector3[i];
        designInfo.characterBoneData.boneRotations = new SerializableVector3[i];
    }

    // Select the bone belonging to the clicked target.
    public void SelectBone(GameObject boneTargetObj)
    {
        // Deselect all other bones.
        DeselectBones();

        // Find the bone clicked out.
        foreach (KeyValuePair<GameObject, GameObject> pairs in mappedBoneObjects)
        {
            // Reverse lookup from marker to bone. boneTargetObj must be a marker in the map, or
            // _currentlySelectedBone stays null after DeselectBones.
            if (pairs.Value == boneTargetObj)
            {
                _currentlySelectedBone = pairs.Key;
                break;
            }
        }

        // Give the selected target the selection colour.
        mappedBoneObjects[_currentlySelectedBone].GetComponent<Renderer>().material.color = selectedBoneTargetColour;

        // Create rotation handles if they don't already exist.
        if (!_rotationHandles)
        {
            CreateRotationHandles();
        }
        // Otherwise re-enable the rotation handles hidden on deselection.
        else if (!_rotationHandles.activeSelf)
        {
            _rotationHandles.SetActive(true);
        }

        // Parent the rotation handles to the bone.
        _rotationHandles.transform.parent = _currentlySelectedBone.transform;
        _rotationHandles.transform.localPosition = Vector3.zero;
        _rotationHandles.transform.localRotation = Quaternion.identity;
    }

    public void DeselectBones()
    {
        // With no selection there is no marker colour to restore.
        if (_currentlySelectedBone == null)
        {
            return;
        }

        // Make the currently selected bone (if any) deselected.
        mappedBoneObjects[_currentlySelectedBone].GetComponent<Renderer>().material.color = _intialBoneTargetColour;
        _currentlySelectedBone = null;

        // Deselect rotational handles.
        if (_rotationHandles != null && _rotationHandles.activeSelf)
        {
            // The handles are hidden rather than destroyed, so SelectBone can reuse them.
            _rotationHandles.SetActive(false);
        }
    }

    void CreateRotationHandles()
    {
        // Created once and then re-parented on every selection until ClearBoneData destroys them.
        _rotationHandles = Instantiate(rotationHandlesPrefb, Vector3.zero, Quaternion.identity);
    }
}
