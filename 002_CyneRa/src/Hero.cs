using System.Collections.Generic;
using UnityEngine;
using DataModel;

public class Hero : MonoBehaviour
{
    //References
    public Transform baseModelTransform;
    public Transform spineTransform;
    public Transform headTransform;
    public Transform backTransform;
    public Transform rightHandTransform;
    public Transform leftHandTransform;
    public Transform baseTransform;
    public Transform auraTransform;
    public Transform hairTransform;
    public Transform eyeTransform;
    public Transform noseTransform;
    public Transform mouthTransform;
    public Transform earTransform;
    public Transform beardTransform;
    private Transform[] partTransforms;
    public bool usesLoadingIndicators;
    public Transform[] slotLoadingIndicatorParents;
    public Coroutine[] networkPartLoadingCoroutines;
    public List<string> loadingUids = new List<string>();
    public Animator _anim;
    public AvatarMovement avatarMovement;
    public LookAt lookAt;
    public UnityEngine.AI.NavMeshAgent navMeshAgent;
    public string voiceName;
    public bool in3d;
    public string animationName = "idle";

    //Colours for body texture
    public Color skinColour = Color.white;
    public Color hairColour = Color.white;

    public virtual void Awake()
    {
        if (_anim == null)
            _anim = GetComponent<Animator>();

        if (avatarMovement == null)
            avatarMovement = GetComponent<AvatarMovement>();

        if (lookAt == null)
            lookAt = GetComponent<LookAt>();

        if (navMeshAgent == null)
            navMeshAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();

        // Order fixes which slots Clear and SetPartsVisibility walk; spineTransform and
        // baseModelTransform are not included, so their children survive Clear. Built here, so
        // partTransforms stays null until the first Awake.
        partTransforms = new Transform[] { headTransform, backTransform, rightHandTransform, leftHandTransform, baseTransform, auraTransform, hairTransform, eyeTransform, noseTransform, mouthTransform, earTransform, beardTransform };
        // Room for 17 coroutines, one per slot index.
        networkPartLoadingCoroutines = new Coroutine[17];
        // Only the empty string is replaced; a null voiceName stays null.
        if (voiceName == "")
            voiceName = "VK";
    }

    public virtual void OnEnable()
    {
        EnableAnimation();
    }

    public virtual void SetIn3D(bool value)
    {
        in3d = value;

        // Animator calls on an inactive object have no effect; OnEnable will call EnableAnimation
        // once it becomes active.
        if (gameObject.activeInHierarchy)
            EnableAnimation();
    }

    public virtual void EnableAnimation()
    {
        // The bool is set before Play so the animator's in3d transitions already match the chosen
        // state.
        _anim.SetBool("in3d", in3d);
        if (in3d)
            _anim.Play("Idle");
        else
            _anim.Play(animationName);
    }

    //Asynch part loading
    public virtual void LoadingPart(string uid)
    {

    }


    public virtual void PartLoaded(string uid)
    {

    }

    public virtual void FullyLoaded()
    {

    }

    public void UpdateAnimation()
    {
        // Quarter-second blend measured in seconds rather than as a fraction of the clip.
        _anim.CrossFadeInFixedTime(animationName,.25f);
    }

    public void SetMaterialDepth(int target)
    {
        foreach (Transform t in partTransforms)
        {
            if (t == null)
                continue;
            // Fetched for every part on each call, and r.materials gives per-renderer material
            // instances, so raising renderQueue only affects this hero.
            var renderers = t.GetComponentsInChildren<MeshRenderer>();
            foreach (var r in renderers)
            {
                foreach (var m in r.materials)
                {
                    // Only raises; a material already at or above target keeps its queue. E.g.
                    // target 3100 lifts 3000 to 3100 but leaves 3200 alone.
                    if (m.renderQueue < target)
                    {
                        m.renderQueue = target;
                    }
                }

            }
        }
    }

    public void Clear(bool isEditorHero)
    {
        //Make list of all of the new items getting removed
        List<GameObject> partsToDelete = new List<GameObject>();
        if (partTransforms == null)
        {
            Debug.Log("This hero has never been active, therefore doesn't have a transforms array, therefore can't clear");
			return;
        }

        //Pick up stray bits and also prepare list of models to remove
        foreach (Transform t in partTransforms)
        {
            if (t == null)
            {
                Debug.LogError("One of the part references on " + base.name + " is null. Pls fix.");
                continue;
            }

            foreach (Transform child in t)
            {
                partsToDelete.Add(child.gameObject);
            }
        }

        //Delete the items
        foreach (GameObject t in partsToDelete)
        {
            // Destroy is deferred to the end of the frame, so the children still exist for the
            // rest of this call.
            Destroy(t);
        }

        //Clear loading list
        loadingUids.Clear();

        //Set to naked model
        GetComponentInChildren<Renderer>(true).material.mainTexture = null;
        // Picks the first Renderer in the hierarchy, the same one whose texture was just cleared;
        // this assumes the base body renderer comes before any part renderer.
        var fresh = GetComponentInChildren<Renderer>(true);
        fresh.name = "Base";
        var freshpart = fresh.gameObject.GetComponent<HeroPart>();
        if (freshpart == null)
        {
            freshpart = fresh.gameObject.AddComponent<HeroPart>();
        }
        List<Color> thiscolourlist = new List<Color>();
        // Single colour 0,0,250/255 is passed as the costume colour for the naked model.
        thiscolourlist.Add(new Color(0f, 0f, (250f / 255f)));
        freshpart.UpdateTexture(thiscolourlist, new List<ColorPreset>(), "costume", isEditorHero, this, null, false);

        if (_anim != null)
        {
            _anim.Play("idle");
        }
        animationName = "idle";
        
        if (!SocialManager.Instance.isImageMaker && isEditorHero)
        {
            // Stopping first keeps a repeated Clear from stacking punch tweens on top of each
            // other.
            iTween.Stop(gameObject);
            iTween.PunchScale(gameObject, iTween.Hash("amount", Vector3.one * 1.5f, "time", 1f));
        }

    }

    public void SetPartsVisibility(bool visible)
    {
        if (partTransforms == null)
        {
            Debug.Log("This hero has never been active, therefore doesn't have a transforms array, therefore can't clear");
			return;
        }

        foreach (Transform t in partTransforms)
        {
            if (t == null)
            {
                Debug.LogError("Part on " + base.name + " was null.");
                continue;
            }
            t.gameObject.SetActive(visible);
        }
    }

    //May return null if it is not supported for this hero
    public GameObject AddLoadingIndicator(MeshType meshType)
    {
        //Dont do anything if this hero does not support loading indicators
        if (!usesLoadingIndicators)
            return null;

        //Dont add loading indicators to clothes in the isoworld
        if (IsoWorld.Instance.isoWorldRoot.activeInHierarchy && meshType == MeshType.BASE)
            return null;

        //Dont do anything if the meshtype isnt one of the primarily interesting ones, for which we have created indicator slots
        if (((int)meshType - 100) > (slotLoadingIndicatorParents.Length - 1))
            return null;

        //Dont do anything if the slot isnt mapped to a transform
        if (slotLoadingIndicatorParents[(int)meshType - 100] == null)
            return null;

        //Remove any existing loading indicators
        if (slotLoadingIndicatorParents[(int)meshType - 100].childCount > 0)
            Destroy(slotLoadingIndicatorParents[(int)meshType - 100].GetChild(0).gameObject);

        //Instantiate
        var parent = slotLoadingIndicatorParents[(int)meshType - 100];
        // Only one indicator per slot is kept: any earlier child 0 is destroyed just above before
        // this one is created.
        var result = Instantiate(HeroEditor.Instance.partLoadingIndicatorPrefab, parent);
        // The indicator takes the hero's layer so cameras culling by layer see it with the hero.
        DesignManager.Instance.SetLayerRecursively(result, this.gameObject.layer);

        return result;
    }

    public void RemoveLoadingIndicator(MeshType meshType)
    {
        //Dont do anything if this hero does not support loading indicators
        if (!usesLoadingIndicators)
            return;

        //Dont do anything if the meshtype isnt one of the primarily interesting ones, for which we have created indicator slots
        if (((int)meshType - 100) > (slotLoadingIndicatorParents.Length - 1))
            return;

        //Dont do anything if the slot isnt mapped to a transform
        if (slotLoadingIndicatorParents[(int)meshType - 100] == null)
            return;

        //Remove any existing loading indicators
        if (slotLoadingIndicatorParents[(int)meshType - 100].transform.childCount > 0)
            Destroy(slotLoadingIndicatorParents[(int)meshType - 100].GetChild(0).gameObject);
    }

    public bool IsLoadingIndicatorActive(MeshType meshType)
    {
        //Dont do anything if this hero does not support loading indicators
        if (!usesLoadingIndicators)
            return false;

        //Dont do anything if the meshtype isnt one of the primarily interesting ones, for which we have created indicator slots
        if (((int)meshType - 100) > (slotLoadingIndicatorParents.Length - 1))
            return false;

        //Dont do anything if the slot isnt mapped to a transform
        if (slotLoadingIndicatorParents[(int)meshType - 100] == null)
            return false;

        // True only when slot 0 of the mapped parent holds an indicator that is itself active; an
        // indicator deactivated in place counts as not loading.
        return (slotLoadingIndicatorParents[(int)meshType - 100].transform.childCount > 0 && slotLoadingIndicatorParents[(int)meshType - 100].GetChild(0).gameObject.activeSelf);
    }

    public void ForceToPosition(Vector3 point)
    {
        // These locals hold the previous enabled states, not whether they were disabled; both are
        // restored after the move so a disabled component stays disabled.
        bool moveDisabled = avatarMovement.enabled;
        bool agentDisabled = navMeshAgent.enabled;

        avatarMovement.enabled = false;
        // The NavMeshAgent drives transform.position while enabled, so it must be off for the
        // assignment to stick.
        navMeshAgent.enabled = false;
        transform.position = point;
        avatarMovement.enabled = moveDisabled;
        navMeshAgent.enabled = agentDisabled;
    }
}
