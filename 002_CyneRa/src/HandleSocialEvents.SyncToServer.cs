/*
 * Reconciles locally held designs and meshes with the current user after sign-in. The design pass
 * saves unsynced designs whose data is loaded, and marks the unloaded ones deleted and drops them
 * from challenges. The mesh coroutine waits for local meshes to finish loading. It then removes
 * deleted meshes from hero slots and drawers and moves meshes owned by the default user to the
 * real user. Meshes that are not yet on the server are recorded in the class's drawer ID lists and
 * passed to AddMesh. ComparerMeshOrder sorts mesh IDs by drawer and use count.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public partial class HandleSocialEvents : MonoBehaviour
{
    public void SyncLocalToServerDesign()
    {
        // Unsynced designs whose data is not loaded cannot be saved here, so they are collected
        // for the second loop.
        List<DesignInfo> secondarySave = new List<DesignInfo>();
        foreach (DesignInfo d in DesignManager.Instance.ownedDesigns.Values)
        {
            if (d.isDeleted == false && d.isSynced == false)
            {
                Debug.Log("Design " + d.globalUID +  " not synced");
                foreach (DataModelShape s in d.shapeList)
                {
                    // A shape with an empty groupUID is not grouped and is left as is. Grouped
                    // shapes whose creator is 0 or the default user are reassigned to the current
                    // user before saving.
                    if (s.modelBase.groupUID != "")
                    {
                        if (s.modelBase.groupCreatorID == 0 || s.modelBase.groupCreatorID == SocialManager.Instance.m_nDefaultUserID)
                        {
                            s.modelBase.groupCreatorID = SocialManager.Instance.m_nUserID;
                        }
                    }
                }

                if (d.isDataLoaded)
                {
                    SaveChanges(d, false, d.GetAnimationLength(), false, false);
                }
                else
                {
                    secondarySave.Add(d);
                }
            }
        }

        foreach (DesignInfo d in secondarySave)
        {
            // Marked as deleted rather than taken out of ownedDesigns, and removed from every
            // challenge that refers to the design.
            d.isDeleted = true;
            ChallengeManager.Instance.RemoveDesignFromAnyChallenges(d.globalUID);
        }
    }

    //Check for meshes that were not synced because user was not logged in, and sync them 
    public IEnumerator SyncLocalToServerMesh()
    {
        // Yields one frame at a time until local meshes have loaded, so that the snapshot below
        // includes them.
        while (MakerAssets.Instance.isLoadingLocalMeshes)
        {
            yield return null;
        }

        LoginManager.Instance.FillLoadingCube();
        // Fills the loading cube now and again after a random delay of 0.25 to 1 second, using
        // Invoke by method name.
        LoginManager.Instance.Invoke("FillLoadingCube", Random.Range(0.25f, 1f));

        // Iterating a copy keeps the loop unaffected by any changes that the calls inside it make
        // to MeshManager.Meshes.
        List<DataModelMesh> meshes = new List<DataModelMesh>(MeshManager.Instance.Meshes.Values);
        foreach (DataModelMesh m in meshes)
        {
            if (!m.isText)
            {
                if (m.wasDeleted)
                {
                    // DLCHero meshes are filed under the DLC slot. The mapped type t is used for
                    // the slot lookup, the enum threshold and the drawer removal.
                    DataModel.MeshType t = (m.meshType == DataModel.MeshType.DLCHero) ? DataModel.MeshType.DLC : m.meshType;
                    meshesToShare.Remove(m.uniqueID);

                    if (HeroEditor.Instance != null && HeroEditor.Instance.meshesBySlot != null && HeroEditor.Instance.meshesBySlot.ContainsKey(t) && HeroEditor.Instance.meshesBySlot[t] != null && HeroEditor.Instance.meshesBySlot[t].Contains(m))
                    {
                        HeroEditor.Instance.meshesBySlot[t].Remove(m);
                    }

                    // Depends on enum order: only types declared at or after AchievementReward
                    // also delete the associated design.
                    if (t >= DataModel.MeshType.AchievementReward)
                    {
                        SocialManager.Instance.DeleteMeshAndAssociatedDesign(m.uniqueID, Instance.gameObject);
                    }

                    SocialManager.Instance.RemoveMeshFromDrawer(m.uniqueID, t, gameObject);
                }
                else
                {
                    if (m.ownerID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)
                    {
                        m.ownerID = SocialManager.Instance.m_nUserID;
                        m.SaveMetadata(false);
                    }

                    // Meshes already on the server, generated meshes, and meshes whose name ends
                    // in "-" are skipped. Unlike the check above, this one also claims meshes
                    // whose owner is 0.
                    if (!m.isOnServer && !m.isGenerated && !m.meshName.EndsWith("-"))
                    {
                        if (m.ownerID == 0 || (m.ownerID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID))
                        {
                            m.ownerID = SocialManager.Instance.m_nUserID;
                            m.SaveMetadata(false);
                        }

                        // The Contains checks keep each drawer ID list free of duplicates if this
                        // runs more than once.
                        if (m.isInDrawer && !meshInDrawerIDs.Contains(m.uniqueID))
                            meshInDrawerIDs.Add(m.uniqueID);

                        if (m.isInToyDesignerDrawer && !meshInToyDesignerDrawerIDs.Contains(m.uniqueID))
                            meshInToyDesignerDrawerIDs.Add(m.uniqueID);

                        if (m.isInVoxelDrawer && !meshInVoxelDrawerIDs.Contains(m.uniqueID))
                            meshInVoxelDrawerIDs.Add(m.uniqueID);

                        // AddMesh is called only when the owner, after the reassignments above,
                        // matches the current user ID.
                        if (m.ownerID == SocialManager.Instance.m_nUserID)
                            AddMesh(m);
                    }
                }
            }         
        }
    }

	/// <summary>
	/// Sorts by descending drawerID, so drawers 3 and 1 put 3 first. A nonzero drawer comes before
	/// drawer 0. When both are 0, the higher useCount comes first, so 5 sorts before 2. IDs with no
	/// mesh data compare as equal.
	/// </summary>
	public class ComparerMeshOrder : IComparer<string>
	{
		public int Compare(string a, string b)
		{
			DataModelMesh m1 = MeshManager.Instance.GetMeshData(a);
			DataModelMesh m2 = MeshManager.Instance.GetMeshData(b);
			
			if (m1 == null || m2 == null)
				return 0;
			
			if (m1.drawerID == 0 && m2.drawerID == 0)
			{
				if (m1.useCount < m2.useCount)
					return 1;
				else if (m1.useCount > m2.useCount)
					return -1;
				else
					return 0;
			}
			
			if (m1.drawerID > m2.drawerID)
				return -1;
			
			if (m1.drawerID == m2.drawerID)
				return 0;
			
			return 1;
		}
	}
	
	public delegate void DesignListResultHandler(List<DesignInfo> result);
	
	public delegate void AudioReceived(string shortCode);
}
