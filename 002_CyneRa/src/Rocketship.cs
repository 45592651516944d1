/*
 * Shows the player's rocket design and animates its launch. While the display is unassigned,
 * Update checks the owned designs each frame and shows the first non-deleted RocketBuilder design.
 * It then marks the BuildRocket task, enables the engine effects and records a completed rocket
 * challenge if none exists. Launch resets the position and starts or stops an accelerating climb
 * that Update applies, and Clear resets everything.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class Rocketship : MonoBehaviour
{
    public DesignDisplay design;
    public GameObject engineParticle;
    public AmbientSound ambientSound;
    /// <summary>
    /// Static, so it is shared by every Rocketship instance; it is set when a design is shown and
    /// cleared by Clear.
    /// </summary>
    public static bool hasRocketDesign;
    bool launchActive;
    float launchVel;
    Vector3 origPosition;

    public void Clear()
    {
        if (design != null)
        {
            design.Clear();
        }
        hasRocketDesign = false;
        launchActive = false;
        if (engineParticle)
        {
            engineParticle.SetActive(false);
        }
        if (ambientSound)
        {
            ambientSound.enabled = false;
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Polls every frame until a design is assigned, so a rocket built later is picked up
        // automatically.
        if (design.state == DesignDisplay.State.Unassigned && DesignManager.Instance.ownedDesigns.Count > 0)
        {
            foreach (string designId in DesignManager.Instance.ownedDesigns.Keys)
            {
                if (!DesignManager.Instance.ownedDesigns[designId].isDeleted && DesignManager.Instance.ownedDesigns[designId].challengeType == (int)EnuChallengeType.RocketBuilder)
                {
                    if(design == null)
                    {
                        Debug.LogError("Design was null at: " + gameObject.name);
                        for (Transform t = gameObject.transform; t != null; t = t.parent)
                        {
                            Debug.LogError("   at: " + t.name);
                        }
                    }
                    design.correctForRotation = true;
                    design.DisplayDesign(DesignManager.Instance.ownedDesigns[designId].globalUID, DesignManager.Instance.ownedDesigns[designId].modificationDate, 25);
                    hasRocketDesign = true;
                    TODOList.Instance.DidTask(TODOList.Objective.BuildRocket);
                    if (engineParticle)
                    {
                        engineParticle.SetActive(true);
                    }
                    if (ambientSound)
                    {
                        ambientSound.enabled = true;
                    }
                    // The completed challenge record is written only if none exists yet for this
                    // user, challenge and design.
                    if (MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, ChallengeManager.Instance.GetRocketShipChallenge().id, DesignManager.Instance.ownedDesigns[designId].globalUID) == null)
                    {
                        MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.GetRocketShipChallenge(), SocialManager.Instance.m_nUserID, DesignManager.Instance.ownedDesigns[designId].globalUID, "complete");
                    }
                    // Only the first matching design in dictionary order is shown.
                    break;
                }
            }
        }
        if (launchActive)
        {
            transform.localPosition += Vector3.up * launchVel * Time.deltaTime;
            // Acceleration grows with speed. With a deltaTime of 0.02 starting from 0, speed goes
            // to 1, then to 1 + 1 + 0.04 = 2.04.
            launchVel += Time.deltaTime * 50 + 2 * Time.deltaTime * launchVel;
        }
    }

    public void Launch(bool active)
    {
        if (active)
        {
            IsoWorld.Instance.launchParticle.Play();
            MasterAudio.PlaySoundAndForget("RocketBlastOff");
        }
        else
        {
            IsoWorld.Instance.launchParticle.Stop();
        }
        // The first call records the resting position, and later calls snap back to it; a resting
        // position of exactly zero is recorded again each time.
        if (origPosition == Vector3.zero)
        {
            origPosition = transform.localPosition;
        }
        else
        {
            transform.localPosition = origPosition;
        }
        launchVel = 0;
        launchActive = active;
    }

    public bool IsLaunching()
    {
        return launchActive;
    }
}
