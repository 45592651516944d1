/*
 * Drives a zombie on a voxel maze. While it is active, its model is shown and it is not halted,
 * each frame it checks a small sphere behind the model for the hero, other zombies and portals.
 * Until it is engaged, it also casts a ray forward to spot the hero. Once engaged, it walks and
 * reads voxels under and ahead of the model to fall, turn at walls or die in lava. Reset returns
 * it to its start pose, and Stop halts it after it catches the hero.
 */
using UnityEngine;
using PicaVoxel;
using DarkTonic.MasterAudio;

public class Zombie : MonoBehaviour {

	public GameObject model;
	public GameObject exclamation;
	public GameObject directionIndicator;
	public LayerMask senselayerMask;
	public float senseDistance = 10f;
	public float speedAssist = 0.1f;
	public float collisionRadius = 0.25f;
	public float fallSpeed = 1f;
	public float flipDistance = 0.25f;
	public GameObject lavaDeathParticle;

	MazeMaker _mazeMaker;
	Animator _anim;
	/// <summary>
	/// Set once the hero is seen; only engaged zombies move, turn at other zombies or use portals.
	/// </summary>
	bool _engaged;
	Quaternion _rot;
	bool _grounded;
	bool _flipped;
	bool _gotHim;
	bool _stopped;
	bool _isActive;

	void Awake(){
		_anim = GetComponentInChildren<Animator>();
		_mazeMaker = GameMaker.Instance.activeGame as MazeMaker;
		// Starting local rotation, restored by Reset; SawHero overwrites it with the rotation at
		// the moment of engagement.
		_rot = model.transform.localRotation;
	}

	void Update () {
		if (_isActive) {
			if (model.activeSelf && !_gotHim && !_stopped && _mazeMaker != null && !_mazeMaker.isCountdownActive) {
				// A model past world z = 8 is hidden, which also ends its updates, since the check
				// above needs an active model.
				if (model.transform.position.z > 8f) {
					model.SetActive (false);
					return;
				}
				Collider[] c = Physics.OverlapSphere (model.transform.position + (Vector3.back * 0.5f), collisionRadius, senselayerMask);
				for (int i = 0; i < c.Length; i++) {
					// Touching the hero takes precedence and ends the scan: the avatar is told it
					// was hit, the zombie stops, and the camera is locked.
					if (c [i].CompareTag ("Hero")) {
						if (GameMaker.Instance.activeGame != null) {
							if(GameMaker.Instance.activeGame is MazeMaker){
								(GameMaker.Instance.activeGame as MazeMaker).avatar.GetComponent<MazeAvatar>().HitByZombie();
							} else if(GameMaker.Instance.activeGame is GameKit){
								(GameMaker.Instance.activeGame as GameKit).avatar.GetComponent<MazeAvatar>().HitByZombie();
							}
							Stop ();
							_anim.Play ("scared");
							GameMaker.Instance.activeGame.cameraLocked = true;
							_gotHim = true;
							return;
						}
					} else if (_engaged && c [i].transform.root != transform && c [i].CompareTag ("Zombie")) {
						Flip (true);
						Zombie otherZombie = c [i].transform.root.GetComponent<Zombie> ();
						if (otherZombie._engaged) {
							otherZombie.Flip (true);
						} else {
							otherZombie.SawHero ();
						}
					} else if (_engaged && c [i].CompareTag ("Portal")) {
						MazeMaker mMaker = GameMaker.Instance.activeGame as MazeMaker;
						// Portal colliders are named by their index, which int.Parse reads back.
						int portalIdx = int.Parse (c [i].transform.name);
						mMaker.PortalHeroFromIdx (portalIdx, model.transform, model.transform.forward.normalized);
					}
				}

				if (!_engaged) {
					RaycastHit hit;
					if (Physics.Raycast (new Ray (transform.position, transform.forward), out hit, senseDistance, senselayerMask)) {
						if (hit.collider.CompareTag ("Hero")) {
							SawHero ();
							return;
						}
					}
				}

				// ground checks
				if (_engaged) {
					// v sits just ahead of the model's position and is read as ground; v2 is half
					// a unit back and 0.45 along the model's forward and is read as an obstacle.
					// Data 0 counts as empty.
					Voxel? v = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().GetVoxelAtWorldPosition (model.transform.position + Vector3.forward * 0.05f);
					Voxel? v2 = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().GetVoxelAtWorldPosition (model.transform.position + (Vector3.back * 0.5f) + (model.transform.forward * 0.45f));
				
					_grounded = (v.HasValue && v.Value.data != 0);
					_anim.SetBool ("Grounded", _grounded);
					if (_grounded) {
						// Voxel data 252 is treated as lava.
						if(v.Value.data == 252){
							// lava, die
							Instantiate(lavaDeathParticle, model.transform.position, lavaDeathParticle.transform.rotation);
							model.SetActive(false);
						} else if(v2.HasValue){
							if (v2.Value.data != 0) {
								if(v2.Value.data != 252){
									// A solid, non-lava voxel at v2 turns the zombie around
									// without the extra shift.
									Flip (false);
								} else {
									Instantiate(lavaDeathParticle, model.transform.position, lavaDeathParticle.transform.rotation);
									model.SetActive(false);
								}
							}
						}
						// Movement follows the root's forward axis, reversed when flipped, not the
						// model's own rotated axis.
						Vector3 dir = _flipped ? -transform.forward : transform.forward;
						model.transform.Translate (dir * speedAssist * Time.deltaTime, Space.World);
					} else {
                        // Translate without a space argument interprets this direction in the
                        // model's local axes.
                        model.transform.Translate (-transform.up * fallSpeed * Time.deltaTime);
					}
				}
			}
			return;
		}
	}

	public void Flip(bool shift){
		// Half-turn about the model's local z axis; _flipped tracks which way it now walks.
		model.transform.Rotate (Vector3.forward, 180f);
		_flipped = !_flipped;
		if (shift) {
			Vector3 dir = _flipped ? -transform.forward : transform.forward;
			model.transform.Translate (dir * flipDistance, Space.World);
		}
	}

	public void SetActiveState(bool isActive){
		_isActive = isActive;
		// The direction indicator is shown only while the zombie is inactive.
		directionIndicator.SetActive (!isActive);
	}

	void SawHero(){
		_rot = model.transform.localRotation;
		exclamation.transform.localScale = Vector3.zero;
		exclamation.SetActive (true);
		iTween.ScaleTo (exclamation, iTween.Hash ("scale", Vector3.one, "time", 0.35f, "easetype","easeOutBounce"));
		Invoke ("DisableExclamation", 1f);
		MasterAudio.PlaySound ("ZombieWake");
		_anim.Play ("walk");
		_engaged = true;
	}

	void DisableExclamation(){
		iTween.Stop (exclamation);
		exclamation.SetActive (false);
	}

	/// <summary>
	/// Cancels any pending exclamation hide and puts the model back at its local origin, active,
	/// idle and unflipped.
	/// </summary>
	public void Reset(){
		CancelInvoke ("DisableExclamation");
		DisableExclamation ();
		_engaged = false;
		_flipped = false;
		_gotHim = false;
		_stopped = false;
		_anim.Play ("Idle");
		model.transform.localPosition = Vector3.zero;
		model.transform.localRotation = _rot;
		model.SetActive (true);
		
	}

	public void Stop(){
		CancelInvoke ("DisableExclamation");
		DisableExclamation ();
		_stopped = true;
		_engaged = false;
		_anim.Play ("Idle");
	}
}
