/*
 * Animates a maze pickup and applies its effect when collected. Jump items change the avatar's
 * jump count and vanish, while portals warp the hero and stay active.
 */
using System;
using UnityEngine;
using DataModel;
using DarkTonic.MasterAudio;

public class ItemPickup : MonoBehaviour
{
	
	//rotates the pickup 360 degrees over time
	void Start()
	{
		if (itemType != ItemType.Portal)
		{
			iTween.RotateBy(gameObject, iTween.Hash("z", -1, "time", UnityEngine.Random.Range(8.5f, 10f), "easetype", "linear", "looptype", "loop"));
			iTween.MoveBy(gameObject, iTween.Hash("z", 0.1f, "time", UnityEngine.Random.Range(1f, 2f), "easetype", iTween.EaseType.easeInOutCubic, "looptype", "pingPong"));
		}
	}

	public void Pickup() {
		// This is null when the active game is not a MazeMaker, and every case below would then
		// throw.
		var mazeMaker = GameMaker.Instance.activeGame as MazeMaker;

		switch (itemType) {
		case ItemType.Jump_Plus_1:
			MasterAudio.PlaySoundAndForget("ItemPickup", 1.0f, null, 0.0f, "ItemPickupLow" );
			// A count of -1, set by Jump_Infinity, is left alone so that an extra jump cannot
			// replace it.
			if (mazeMaker.avatar.GetComponent<MazeAvatar>().jumps != -1)
			{
				mazeMaker.avatar.GetComponent<MazeAvatar>().jumps++;
				mazeMaker.UpdateJumps();
			}
			this.gameObject.SetActive(false);
			break;

		case ItemType.Jump_Infinity:
			MasterAudio.PlaySoundAndForget("ItemPickup", 1.0f, null, 0.0f, "ItemPickupHigh");
			mazeMaker.avatar.GetComponent<MazeAvatar>().jumps = -1;
			mazeMaker.UpdateJumps();
			this.gameObject.SetActive(false);
			break;
		
		case ItemType.Portal:
            
			// The portal's object name must be an integer index, or Int32.Parse throws.
			int portalWarpToIndex = Int32.Parse(this.transform.name);
            mazeMaker.PortalHeroFromIdx(portalWarpToIndex, mazeMaker.mazeAvatar.transform, mazeMaker.mazeAvatar._velocity.normalized);
		    ReferenceManagerSplash.Instance.shapesCameraAnim.Play("bend");
			break;
			
		    
		}
	}

	public ItemType itemType;

}
