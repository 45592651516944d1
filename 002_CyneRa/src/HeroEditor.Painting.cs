/*
 * Moves the hero so that one slot fills the editing view and ghosts the other slots with a
 * transparent material and a wireframe. It puts everything back when editing ends.
 * PartCreateSetCamera stores the hero's local transform in fields that PartCreateEditStop restores
 * on leaving sub-edit. SetPartsTransparency stores each renderer's materials in _cachedMats, keyed
 * by renderer, when turned on and takes them back when turned off. A true call is therefore
 * expected to be followed by a false call before the next true one. PartCreateEditCancel returns
 * to the part panel without saving anything.
 */
using DataModel;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class HeroEditor : MonoBehaviour
{
    //Begin paint mode for creating a full body mesh design
    public void PartCreateSetCamera(DataModel.MeshType slottype, bool fromZero = false)
    {
        Hero mainHero = ReferenceManagerSplash.Instance.editorHero;
        if ((GameMaker.Instance.activeGame != null) && (GameMaker.Instance.activeGame.avatar != null))
        {
            mainHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        Debug.Log("slottype: " + slottype + " int " + (int)slottype +" fromzero: "+ fromZero);
        // fromZero first puts the hero at the world origin with a uniform scale of 60.
        if (fromZero)
        {
            mainHero.transform.position = Vector3.zero;
            mainHero.transform.localScale = Vector3.one * 60f;
        }
        // The position, scale and turn are stored before moving, so PartCreateEditStop can put the hero back.
        originalHeroPosition = mainHero.transform.localPosition;
        originalHeroScale = mainHero.transform.localScale;
        originalHeroRotation = mainHero.transform.localRotation;
        Transform _mainHeroTransform = mainHero.transform;
        Transform part = Instance.GetPartParentTransform(slottype, mainHero);
        Debug.Log("Before: pos " + _mainHeroTransform.position + " rot + " + _mainHeroTransform.rotation + " scale " + _mainHeroTransform.lossyScale + " local " + _mainHeroTransform.localScale);
        if (part != null)
        {
            Debug.Log("Modify: pos " + part.position + " rot + " + part.rotation + " scale " + part.lossyScale);
            // Each axis is rescaled so the part's world scale becomes 60. For example, a hero at
            // local scale 60 whose part has world scale 2 gets 60 × 60 / 2 = 1800.
            _mainHeroTransform.localScale = new Vector3((60f * _mainHeroTransform.localScale.x) / part.lossyScale.x, (60f * _mainHeroTransform.localScale.y) / part.lossyScale.y, (60f * _mainHeroTransform.localScale.z) / part.lossyScale.z);
            // Multiplying by its own inverse cancels the rotation to identity, which is then
            // turned -90 degrees about X.
            _mainHeroTransform.rotation *= Quaternion.Inverse(mainHero.transform.rotation);
            _mainHeroTransform.rotation *= Quaternion.Euler(-90f, 0f, 0f);
            // The part's position is read after the scale and rotation changes. Subtracting it
            // brings the part to the origin, and the next line pushes the whole hero back so the
            // part sits at (0, 0, -40).
            _mainHeroTransform.position -= part.position;
            _mainHeroTransform.position += new Vector3(0f, 0f, -40f);
            Debug.Log("After: pos " + _mainHeroTransform.position + " rot + " + _mainHeroTransform.rotation + " scale " + _mainHeroTransform.lossyScale);
            Debug.Log("Should be zero: pos " + part.position + " rot + " + part.rotation + " scale " + part.lossyScale);
            return;
        }
        // When the slot has no parent transform, only the fromZero change and the stored originals
        // take effect.
        Debug.Log("Error: null transform from GetPartParentTransform");
    }

    //https://answers.unity.com/questions/203141/transparencyfade-for-a-single-material.html
    public void SetPartsTransparency(bool transparent, DataModel.MeshType selectedSlot)
    {
        Hero mainHero = ReferenceManagerSplash.Instance.editorHero;
        if ((GameMaker.Instance.activeGame != null) && (GameMaker.Instance.activeGame.avatar != null))
        {
            mainHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
        // Covers values 100 to 116, skipping the selected slot and the values 111 and 112.
        for (int slotType = 100; slotType < 117; slotType++)
        {
            DataModel.MeshType slotTypeEnu = (DataModel.MeshType)slotType;
            if (slotTypeEnu != selectedSlot && slotType != 111 && slotType != 112)
            {
                if (slotTypeEnu == DataModel.MeshType.BaseHero)
                {
                    // For the base hero only the first renderer found among its children is
                    // switched.
                    Renderer thisChild = mainHero.GetComponentInChildren<Renderer>();
                    if (transparent)
                    {
                        _cachedMats.Add(thisChild, thisChild.materials);
                        thisChild.materials = new[] { transparentMaterial };
                        thisChild.gameObject.AddComponent<TheAmazingWireframeGenerator>();
                    }
                    else
                    {
                        if (_cachedMats.ContainsKey(thisChild))
                        {
                            thisChild.materials = _cachedMats[thisChild];
                            _cachedMats.Remove(thisChild);

                            TheAmazingWireframeGenerator fuckOffWireframe = thisChild.gameObject.GetComponent<TheAmazingWireframeGenerator>();
                            if (fuckOffWireframe != null)
                            {
                                Destroy(fuckOffWireframe);
                            }
                        }
                    }
                }
                else
                {
                    // Non-base slots index displayedParts by their value minus 100, so 105 reads
                    // displayedParts[5].
                    int slotNumber = (int)slotTypeEnu - 100;
                    if (displayedParts[slotNumber] != null)
                    {
                        DesignDisplay displayedPart = displayedParts[slotNumber].GetComponent<DesignDisplay>();
                        if (displayedPart != null)
                        {
                            // A DesignDisplay has every direct child renderer switched. A HeroPart
                            // uses its own renderer, or else the first one among its children.
                            foreach (Transform child in displayedPart.transform)
                            {
                                Renderer thisPart = child.GetComponent<Renderer>();
                                if (thisPart != null)
                                {
                                    if (transparent)
                                    {
                                        _cachedMats.Add(thisPart, thisPart.materials);
                                        thisPart.materials = new[] { transparentMaterial };
                                        thisPart.gameObject.AddComponent<TheAmazingWireframeGenerator>();
                                    }
                                    else
                                    {
                                        // Only renderers that were cached are restored, and their
                                        // wireframe component is removed at the same time.
                                        if (_cachedMats.ContainsKey(thisPart))
                                        {
                                            thisPart.materials = _cachedMats[thisPart];
                                            _cachedMats.Remove(thisPart);

                                            TheAmazingWireframeGenerator fuckOffWireframe = thisPart.gameObject.GetComponent<TheAmazingWireframeGenerator>();
                                            if (fuckOffWireframe != null)
                                            {
                                                Destroy(fuckOffWireframe);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (displayedParts[slotNumber].GetComponent<HeroPart>() != null)
                        {
                            Renderer thisPart = displayedParts[slotNumber].GetComponent<Renderer>();
                            if (thisPart == null)
                            {
                                thisPart = displayedParts[slotNumber].GetComponentInChildren<Renderer>();
                            }
                            if (thisPart != null)
                            {
                                if (transparent)
                                {
                                    _cachedMats.Add(thisPart, thisPart.materials);
                                    thisPart.materials = new[] { transparentMaterial };
                                    thisPart.gameObject.AddComponent<TheAmazingWireframeGenerator>();
                                }
                                else
                                {
                                    if (_cachedMats.ContainsKey(thisPart))
                                    {
                                        thisPart.materials = _cachedMats[thisPart];
                                        _cachedMats.Remove(thisPart);

                                        TheAmazingWireframeGenerator fuckOffWireframe = thisPart.gameObject.GetComponent<TheAmazingWireframeGenerator>();
                                        if (fuckOffWireframe != null)
                                        {
                                            Destroy(fuckOffWireframe);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public void PartCreateEditStop()
    {
        // Does nothing unless painting or a part sub-edit is active.
        if (!inPartSubedit && !_painting)
        {
            return;
        }
        
        Hero mainHero = ReferenceManagerSplash.Instance.editorHero;
        if ((GameMaker.Instance.activeGame != null) && (GameMaker.Instance.activeGame.avatar != null))
        {
            mainHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
        // Painting takes precedence: only the paint tools, camera orbit and part colliders are
        // reset, and the stored hero transform is left unused.
        if (_painting)
        {
            paintComponentParent.SetActive(false);
            DisableBrushes();
            _painting = false;
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoOrbit(Vector2.zero);
            SetPartColliderStates(true);
        }
        else
        {
            // Sub-edit restores the transform saved by PartCreateSetCamera and resets the light
            // rotation and the camera cube offset.
            mainHero.transform.localPosition = originalHeroPosition;
            mainHero.transform.localScale = originalHeroScale;
            mainHero.transform.localRotation = originalHeroRotation;
            ReferenceManagerEditor.Instance.directionalLighting.transform.localRotation = Quaternion.Euler(0, 0, 0);
            ReferenceManagerSplash.Instance.cameraCubeController.GetComponent<CameraCubeController>().SetOffset(Vector2.zero);
            inPartSubedit = false;
        }
        // These final steps run after either branch: parts are shown again, the base collider is
        // re-enabled and the viewport corner is restored.
        mainHero.SetPartsVisibility(true);
        mainHero.baseModelTransform.GetComponent<MeshCollider>().enabled = true;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
        showHidePartsButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs the same UI reset as a finished part but saves nothing, and it passes false as the last
    /// LeaveEditor argument where the save path passes true.
    /// </summary>
    void PartCreateEditCancel()
    {
        Debug.Log("No part to create");
        RevealSlotTabs(false);
        meshTitlePanel.SetActive(false);
        paintPanel.SetActive(false);
        for (int i = 0; i < stickerButtonTextures.Length; i++)
        {
            stickerButtonTextures[i].mainTexture = null;
        }
        partPanel.SetActive(true);
        Instance.goToEditHero = true;
        DesignManager.Instance.LeaveEditor(false, false, false, false, null, false, false, false);
    }
}
