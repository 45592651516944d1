/*
 * Moves a voxel-maze avatar each frame. Keyboard, touch or virtual-axis input, or a click target
 * outside the maze mode, becomes a velocity. That velocity is swept axis by axis against the voxel
 * terrain, and the frame's displacement is then box-cast to fire touch scripts, pickups, triggers,
 * death and the maze end. World z points down here: gravity is +z, jumps push −z, and rotations
 * use (0,0,−1) as up. Win, Lose and the Die coroutine freeze movement through _winning and _dying,
 * which only Spawn clears. Landing, breathing, falling, slipping, gasp and lava/ice proximity
 * sounds all follow the same per-frame state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.CrossPlatformInput;

using DarkTonic.MasterAudio;

public class MazeAvatar : MonoBehaviour
{
	public MakerGame makerGame;

	public AnimationCurve environmentalAudioCurve;
	
	private Animator _anim;
	private bool _shouldMove;
	/// <summary>
	/// Remaining seconds of the upward jump phase. Jump sets it to jumplen, and Update counts it
	/// down by deltaTime while it is above zero.
	/// </summary>
	private float jumppow;
	public CameraOrbit mazeCam;

	public Transform headTransform;
	public GameObject lavaDeathParticle;

	private bool _winning;
	private bool isOnFloor;
	private bool _dying;
	private bool _zoomingOnFace;

	/// <summary>
	/// Voxel value of the last block landed on. It is written only on floor contact, so it keeps
	/// its value while airborne; Update treats 253 as ice.
	/// </summary>
	private byte standingOn;

	public bool isLoading;
	
	public bool locked;
	public Renderer teamIndicatorRenderer;
	public Material[] teamMaterials;
	public MeshRenderer flagCarryRenderer;
	public Material[] teamFlagCarryMats;

	/// <summary>
	/// Remaining maze jumps. Zero blocks Jump, a positive count is spent one per jump, and a
	/// negative count allows jumps without being decremented.
	/// </summary>
	public int jumps;
	public int team;

    /// <summary>
    /// Velocity in world units per second. Positive z means downward.
    /// </summary>
    public Vector3 _velocity = Vector3.zero;
    private float acceleration = 4;
    public float gameKitSpeed = 3;
    /// <summary>
    /// Added on every non-jump frame after z is halved, so z converges toward 8 (z = z*0.5 + 4 has
    /// fixed point 8): from rest it goes 4, 6, 7, 7.5 and on. The falling and landing checks
    /// compare against this terminal speed.
    /// </summary>
    private Vector3 gravity = new Vector3(0, 0, 4);
    /// <summary>
    /// During a jump, z becomes −16 * (jumppow / jumplen), e.g. −8 halfway through the 0.267 s
    /// phase.
    /// </summary>
    private Vector3 jump = new Vector3(0, 0, -16);
    private float jumplen = 0.26666668f;
    private Vector3 _facing = new Vector3(0,0,0);

	public float camDist = 10;
	public float camHeight = 10;
    public float buzzTime = 2;
    public float buzzSpeedMin = .25f;

	private bool _isMoving;
	/// <summary>
	/// Click-to-move destination used outside the maze mode. Update steers toward it until the
	/// avatar is within 0.5 units.
	/// </summary>
	private Vector3 targetPosition;

	public PlaySoundResult _lavaLoop;
	public PlaySoundResult _iceLoop;

    private float _smoothedSpeed;
    public float speedSmoothingCoeff=0.98f;
    public float breathingSoundSpeedThreshold = 0.5f;
    public float breathingSoundMaxThreshold = 1f;
    private PlaySoundResult _breathingSound;

	private void Awake()
	{
		_anim = GetComponent<Animator>();
		mazeCam = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
		GetComponent<Hero>().animationName = "Idle";
		_anim.applyRootMotion = false;

		if (makerGame == null)
		{
			makerGame = GameMaker.Instance.activeGame;
		}

	}

	/// <summary>
	/// Time of the latest frame with floor contact, used to measure air time on landing. The
	/// initial −1 makes the first landing count the time since start plus one second.
	/// </summary>
	private float _timeLastOnFloor = -1;
	private float _timeLastGasp = -1;

	private bool _playedDieFall;
	private bool _playedSlip;
	/// <summary>
	/// Time of the last lava contact that did not kill. The gasp check at the end of Update plays
	/// at most one gasp per such event.
	/// </summary>
	private float _timeLastNearDeath = -1;

	private void Update()
	{
		// While loading nothing runs, not even camera follow or touch detection.
		if (isLoading)
			return;

		Vector3 prevPosition = transform.position;

		if (makerGame is MazeMaker) SetEnvironmentVolume();
		// Locked controls skip movement, touch detection and camera follow; the environment volume
		// above still updates.
		if (makerGame.controlsLocked)
		{
			return;
		}

		RaycastHit hit;

		if (!_winning && !_dying && !makerGame.isCountdownActive && !locked)
		{
			var originalZVelocity = _velocity.z;

			Vector3 vel = Vector3.zero;

			// getWalkVector may call Jump, which reads isOnFloor as left by the previous frame,
			// because the sweep below resets it only afterwards.
			vel = getWalkVector();

            var isMazeMaker = makerGame is MazeMaker;
            
            if (isMazeMaker)
            {
                var mazeMakerGame = makerGame as MazeMaker;
                if (vel.magnitude > 0.1f)
                    mazeMakerGame.MovedHero();
            } else if (!isMazeMaker && GameMaker.Instance.gameState == GameState.Playing)
            {
                // Outside the maze, an active click target replaces the input vector with a
                // fixed-speed steer toward it.
                if (_isMoving) {
                    if (Vector3.Distance(transform.position, targetPosition) < 0.5f) {
                        _isMoving = false;
                    } else {
                        Vector3 toTarget = (targetPosition - transform.position);
                        vel = toTarget.normalized * gameKitSpeed;
                    }
                }
            }

			if (standingOn != 253)
			{
				if (_playedSlip)
				{
					MasterAudio.StopAllOfSound(GetComponent<Hero>().voiceName + "Slip");
					_playedSlip = false;
				}
				
				_anim.SetBool("onIce", false);
                // Off ice, horizontal velocity halves every frame, so drift dies out quickly and
                // movement mostly follows current input.
                _velocity.x *= .5f;
                _velocity.y *= .5f;
			}
			else
			{
				if (!_playedSlip)
				{
					MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "Slip");
					_playedSlip = true;
				}
				
				_anim.SetBool("onIce", true);
				// On ice, input is cut to a sixteenth and horizontal velocity loses only 0.1% per
				// frame, so the avatar slides. z is set aside so that the cap of 8 applies only to
				// horizontal speed.
				vel /= 16;
				_velocity.x *= .999f;
                _velocity.y *= .999f;
                // eliminate standard movement on the z
                var tmp = _velocity.z;
                _velocity.z = 0;

                if (_velocity.magnitude > 8)
                    _velocity = _velocity.normalized * 8;

                _velocity.z = tmp;
            }

			if (jumppow > 0)
			{
				// z is overwritten here rather than accumulated, so gravity pauses until jumppow
				// runs out.
				_velocity.z = jump.z * (jumppow / jumplen);
				jumppow -= Time.deltaTime;
			}
			else
			{
				_velocity.z *= 0.5f;
				_velocity += gravity;
			}

            _velocity += vel;

            // Only a downward z hit on a non-lava voxel sets this again.
            isOnFloor = false;
			
            byte cubeType = 0;
            float dist = 0;
			// Axes move one at a time (x, y, then z), so a hit on one axis stops only that axis
			// and the avatar can slide along walls.
			for (int i = 0; i < 3; i++)
			{
				if (_velocity[i] != 0)
				{
					var movement = _velocity[i] * Time.deltaTime;

					// The box is centred 0.3 above the position and is 0.58 wide across the sweep.
					// Along the sweep it runs from the centre to the 0.3 half-size plus this
					// frame's movement.
					Vector3 start = transform.position + new Vector3(0, 0, -0.3f);

					var dir = _velocity[i] >= 0 ? 1 : 0;
					Vector3 a = start + new Vector3(-0.29f, -0.29f, -0.29f);
					Vector3 b = start + new Vector3(0.29f, 0.29f, 0.29f);
					a[i] = start[i];
					b[i] = start[i] + (dir == 0 ? -0.3f + movement : 0.3f + movement);

					cubeType = clipCheck(a, b, i, out dist);

					if (cubeType != 0)
					{
						// Puts the box face on the hit cell boundary. Moving +x from 2.1 in
						// clipCheck coordinates gives boundary 3, dist 0.9 and xcenter −0.6, so
						// the position moves +0.6 and the face sits at 3.0. Moving −x from 2.1
						// gives dist −0.1 and xcenter −0.2, pushing the position +0.2 so the face
						// sits at 2.0.
						var xcenter = dir == 0 ? -0.3f - dist : 0.3f - dist;

						var midpos = transform.position;
						midpos[i] -= xcenter;
						transform.position = midpos;

						// Only vertical velocity is zeroed on contact; horizontal velocity against
						// a wall decays through the damping above.
						if (i == 2)
						{
							_velocity[i] = 0;
						}

						// Value 252 acts as lava. An xcenter below 0.1 starts Die; otherwise the
						// contact is only recorded as a near miss. Lava never counts as floor.
						if (cubeType == 252)
						{
							if (xcenter < 0.1f)
							{
                                makerGame.StartCoroutine(Die("LavaBlock"));
							}
							else
							{
								_timeLastNearDeath = Time.time;
							}
						} else if (i == 2 && dir == 1)
						{
							isOnFloor = true;
							standingOn = cubeType;
						} else if (i == 2 && dir == 0) {
							jumppow = 0;
						}
					} else
					{
						Vector3 vv = transform.position;
						vv[i] += movement;
						transform.position = vv;
					}
				}
			}

			_shouldMove = _velocity.magnitude > 0.02f;

			// Compares the old facing with the new travel direction before blending. A value of
			// −0.9 or below is a near reversal, which gets a random unit vector added so the turn
			// goes to a random side.
			var dd = Vector3.Dot(_facing.normalized, _velocity.normalized);

			_facing *= 96F / 1000F;
			_facing += _velocity.normalized * (Time.deltaTime * 1F);

			if (dd < -0.9f)
			{
				_facing += Random.onUnitSphere;
			}

			// Normalizing a vector too short to normalize gives zero, and the 0.5 check below then
			// skips the rotation.
			_facing.z = 0;
			_facing.Normalize();

		    var notMazeGameButMoving = !isMazeMaker && GameMaker.Instance.gameState == GameState.Playing && vel.magnitude > 0.1f;

		    if ((_facing.magnitude > 0.5f) && (_isMoving || notMazeGameButMoving || isMazeMaker))
			{
				transform.localRotation = Quaternion.LookRotation(_facing, new Vector3(0, 0, -1));
			}

			var wasFalling = _anim.GetBool("falling");
			
			// Falling needs near-terminal downward speed and no collider in layer mask 2048 within
			// 1 unit below. The falling sound toggles only when this state changes.
			var isFalling = _velocity.z >= 8 && !Physics.Raycast(transform.position, new Vector3(0, 0, 2), 1F, 2048);
			_anim.SetBool("falling", isFalling);

			if (wasFalling != isFalling)
			{
				if (isFalling)
					MasterAudio.PlaySound("Falling");
					
				else
					MasterAudio.StopAllOfSound("Falling");
				
			}

			if (isOnFloor)
			{
				var timeInAir = Time.time - _timeLastOnFloor;

				// Only landings whose z velocity at frame start exceeded 4 make noise.
				// Heavy-landing volume maps 7.95..8 onto 0..1, clamped to at least 0.3: 7.975
				// gives 0.5, and anything up to 7.95 gives 0.3. After more than 0.8 s in the air,
				// a voice plays at air time / 2 clamped to 0.5..1, e.g. 1.2 s gives 0.6.
				if (originalZVelocity > 4)
				{
					var vol = Mathf.InverseLerp(7.95f, 8f, originalZVelocity);
					vol = Mathf.Clamp(vol, 0.3f, 1);
					Debug.Log("Playing landing at volume " + vol + " due to previousZVelocity " + originalZVelocity);
					MasterAudio.PlaySoundAndForget("LandHeavy", vol);
					
					if (timeInAir > 0.8f)
					{
						var voiceVol = Mathf.InverseLerp(0f, 2f, timeInAir);
						voiceVol = Mathf.Clamp(voiceVol, 0.5f, 1);
						Debug.Log("Playing vocal at volume " + voiceVol + " due to timeInAir " + timeInAir);
						MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "Land", voiceVol);
					}

					
				}
				_timeLastOnFloor = Time.time;
			}

			// The slip sound loops only while grounded.
			if (!isOnFloor && _playedSlip)
			{
				MasterAudio.StopAllOfSound(GetComponent<Hero>().voiceName + "Slip");
				_playedSlip = false;
			}
			
			

			_anim.SetBool("move", _shouldMove);
			_anim.SetFloat("velx", 0);
			_anim.SetFloat("vely", _velocity.magnitude);

			// The fall voice plays once per spawn after sinking past z 2. Past z 20, motion and
			// animator are cleared and the maze restarts.
			if (!_playedDieFall && transform.position.z > 2)
			{
				MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "DieFall");
				_playedDieFall = true;
			}

			if (transform.position.z > 20)
			{
				_velocity = Vector3.zero;
				_anim.SetBool("falling", false);
				_anim.SetBool("move", false);
				_anim.SetFloat("velx", 0);
				_anim.SetFloat("vely", 0);
				MasterAudio.StopAllOfSound("Falling");
				_playedDieFall = false;
				
				(GameMaker.Instance.activeGame as MazeMaker).RestartMaze();
			}

            // With coefficient 0.98, each frame contributes 2%: a steady horizontal speed of 4
            // from zero reaches 0.08 after one frame.
            _smoothedSpeed = _smoothedSpeed * speedSmoothingCoeff + (1 - speedSmoothingCoeff) * new Vector2(_velocity.x, _velocity.y).magnitude;

            if (_smoothedSpeed > breathingSoundSpeedThreshold)
            {
                // Smoothed speed 0.8 gives (0.8 − 0.5) / 1 = 0.3, and anything above the max
                // threshold plays at 1. The sound starts once; after that only its group volume
                // changes.
                var vol = _smoothedSpeed > breathingSoundMaxThreshold ? 1 : (_smoothedSpeed - breathingSoundSpeedThreshold) / breathingSoundMaxThreshold;
                if (_breathingSound == null)
                    _breathingSound = MasterAudio.PlaySound(GetComponent<Hero>().voiceName + "Breathing", vol);
                else
                    MasterAudio.SetGroupVolume(GetComponent<Hero>().voiceName + "Breathing", vol);
            }
		}


		// Runs even while winning, dying or locked. A thin box (half size 0.1) swept from the
		// previous raised position along this frame's displacement finds the first collider
		// crossed.
		Vector3 start2 = prevPosition + new Vector3(0, 0, -0.3f);
		Vector3 halfExtents = new Vector3(0.1f, 0.1f, 0.1f);
		Vector3 direction = transform.position - prevPosition;
		Quaternion orientation = Quaternion.identity;

		if (
			Physics.BoxCast(start2, halfExtents, direction, out hit, orientation,
				(transform.position - prevPosition).magnitude))
		{
			GameKitScript.Script script = null;
			// Walks from the hit collider up through its parents to the nearest script object and
			// fires its touch event. If that object's name contains Button, it is also marked
			// complete in the GameKit game.
			for (var t = hit.collider.transform; t != null; t = t.parent)
			{
				script = t.GetComponent<GameKitScript.Script>();
				if (script != null)
				{
					script.TriggerEvent(GameKitScript.Script.OnTouch);
					if (t != null && t.name.Contains("Button"))
					{
						(GameMaker.Instance.activeGame as GameKit).ItemIsComplete(t.gameObject);
					}
					break;
				}
			}

			if (hit.collider != null)
			{
				EffectOnCollision eff = hit.collider.gameObject.GetComponent<EffectOnCollision>();
				if (eff != null)
				{
					eff.Play();
				}

				// The end marker counts only in the maze game and only once. Death-tagged
				// colliders pass their name to Die, where names other than LavaBlock and Zombie
				// just set _dying and stop the falling sound. Pickups are checked only when
				// neither applies; triggers are checked always.
				if (GameMaker.Instance.activeGame is MazeMaker && !_winning && hit.collider.name == "EndMarker(Clone)")
				{
                    ParticleSystem ps = hit.collider.GetComponentInChildren<ParticleSystem>();
                    if (ps != null)
                    {
                        ps.Play();
                    }
                    Win();
				}
				else if (!_dying && hit.collider.CompareTag("Death"))
				{
					makerGame.StartCoroutine(Die(hit.collider.name));
				} else if (hit.collider.GetComponent<ItemPickup>() != null)
				{
					hit.collider.GetComponent<ItemPickup>().Pickup();
				}

				// if the collider is a game trigger, trip it
				var trigger = hit.collider.gameObject.GetComponent<GameTrigger>();
				if (trigger != null) {
					trigger.ForceTriggerEnter(gameObject);
				}
			}
		}

		// The camera follows unless the active game locks it. While _winning is set, it closes in
		// by 5% per frame until under 4, orbits x by 60 per second, and eases y 1/64 of the way
		// toward 50 each frame.
		if (!GameMaker.Instance || !GameMaker.Instance.activeGame || !GameMaker.Instance.activeGame.cameraLocked) {
			if (mazeCam != null)
			{
				mazeCam.SetTargetPosition(transform.position, camDist, null);

				if (_winning)
				{
					if (mazeCam.distance >= 4f) {
						mazeCam.distance *= 0.95f;
					}
					mazeCam.x += 60*Time.deltaTime;
					mazeCam.y = (mazeCam.y * 63 + 50) / 64f;
					mazeCam.UpdateExternalValues();
				}
			}
		}

		// Gasps once when a near miss came after the last gasp and within the last half second.
		if (_timeLastGasp < _timeLastNearDeath && _timeLastNearDeath > Time.time - .5f)
		{
			_timeLastGasp = Time.time;
			MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "Gasp");
		}
	}

	private void SetEnvironmentVolume()
	{
		// A distance of −1 means no such block and mutes that loop; otherwise the curve maps
		// distance to volume. Each loop restarts at volume 1 whenever its group stops, and the
		// stored result is then scaled.
		var closestLavaDistance = GameMaker.GetMazeMaker().GetDistanceToClosestLavaBlock();
		var volume = closestLavaDistance == -1 ? 0 : environmentalAudioCurve.Evaluate(closestLavaDistance);
		
		if (!MasterAudio.IsSoundGroupPlaying("LavaLoop"))
			_lavaLoop = MasterAudio.PlaySound("LavaLoop", 1);

		if (_lavaLoop != null)
			_lavaLoop.ActingVariation.AdjustVolume(volume);

		closestLavaDistance = GameMaker.GetMazeMaker().GetDistanceToClosestIceBlock();
		volume = closestLavaDistance == -1 ? 0 : environmentalAudioCurve.Evaluate(closestLavaDistance);
		
		if (!MasterAudio.IsSoundGroupPlaying("IceLoop"))
			_iceLoop = MasterAudio.PlaySound("IceLoop", 1);
		
		if (_iceLoop != null)
			_iceLoop.ActingVariation.AdjustVolume(volume);
	}

	/// <summary>
	/// Sets the click target and shows the marker, restarting its click animation from time 0.
	/// Update acts on _isMoving only in the non-maze Playing state.
	/// </summary>
	public void MoveToPos(Vector3 worldPos) {
		targetPosition = worldPos;

		GameMaker.Instance.clickMarker.transform.position = worldPos;
		GameMaker.Instance.clickMarker.SetActive(true);
		GameMaker.Instance.clickAnim.Play("click",-1,0.0f);
		_isMoving = true;
	}

	/// <summary>
	/// Leaves _isMoving untouched, so an active click-move ends on the next frame once the target
	/// is within 0.5.
	/// </summary>
	public void SetTargetPosToMine()
	{
		targetPosition = transform.position;
	}

	/// <summary>
	/// Returns the first nonzero voxel value swept by the box along mov_axis, or 0 when nothing is
	/// hit. a holds the start on that axis and b the far end. distance is the signed gap from the
	/// start to the boundary of the hit cell; the already-overlapped first cell reports 0.
	/// </summary>
	private byte clipCheck(Vector3 a, Vector3 b, int mov_axis, out float distance)
	{
		// x and y shift by half the grid size and z by the full ZSize, so world z 0 maps to array
		// z ZSize and upward (negative) z moves toward index 0.
		var XZY = new Vector3(Singleton<World>.Instance.modifyTerrain.voxelObject.XSize, Singleton<World>.Instance.modifyTerrain.voxelObject.YSize, 0);
		a += XZY / 2;
		b += XZY / 2;

		a.z = Singleton<World>.Instance.modifyTerrain.voxelObject.ZSize + a.z;
		b.z = Singleton<World>.Instance.modifyTerrain.voxelObject.ZSize + b.z;

		// Cross axes: x gives (y,z), y gives (x,z), z gives (x,y).
		var ortho_axis_1 = (mov_axis == 0 ? 1 : 0);
		var ortho_axis_2 = (mov_axis == 1 || ortho_axis_1 == 1 ? 2 : 1);

		var vol = Singleton<World>.Instance.modifyTerrain.voxelObject;

		var coord = a[mov_axis];

		var a_int = new Vector3(a.x, a.y, 0);

		var ortho_1_a_ind = Mathf.FloorToInt(a[ortho_axis_1]);
		var ortho_1_b_ind = Mathf.FloorToInt(b[ortho_axis_1]);

		if (ortho_1_a_ind > ortho_1_b_ind)
		{
			var tmp = ortho_1_a_ind;
			ortho_1_a_ind = ortho_1_b_ind;
			ortho_1_b_ind = tmp;
		}

		var ortho_2_a_ind = Mathf.FloorToInt(a[ortho_axis_2]);
		var ortho_2_b_ind = Mathf.FloorToInt(b[ortho_axis_2]);

		if (ortho_2_a_ind > ortho_2_b_ind)
		{
			var tmp = ortho_2_a_ind;
			ortho_2_a_ind = ortho_2_b_ind;
			ortho_2_b_ind = tmp;
		}

		bool first = true;

		// The first pass samples at the start coordinate. Each later pass jumps to the next
		// integer boundary in the travel direction and samples half a cell beyond it, and the loop
		// stops once the boundary passes b. Start 2.1 with b 2.5 checks cell 2 only; b 3.2 also
		// checks cell 3, with distance 0.9. A zero-length sweep checks only the first slice.
		while (true)
		{
			{
				for (int oa = ortho_1_a_ind; oa <= ortho_1_b_ind; oa++)
				{
					for (int ob = ortho_2_a_ind; ob <= ortho_2_b_ind; ob++)
					{
						a_int[mov_axis] = coord;
						a_int[ortho_axis_1] = oa + .5f;
						a_int[ortho_axis_2] = ob + .5f;

						if (!first)
						{
							if (a[mov_axis] > b[mov_axis])
								a_int[mov_axis] -= 0.5f;
							else if (a[mov_axis] < b[mov_axis])
								a_int[mov_axis] += 0.5f;
						}

						// Negative array positions are skipped; no upper bound is checked here.
						if (a_int.x >= 0 && a_int.y >= 0 && a_int.z >= 0)
						{
							var cc = vol.GetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(a_int), true);
							if ( cc.HasValue && cc.Value.data != 0)
							{
								distance = coord - a[mov_axis];
								return cc.Value.data;
							}
						}
					}
				}
			}
			if (a[mov_axis] < b[mov_axis])
			{
				coord = Mathf.Floor(coord) + 1;
			}
			else if (a[mov_axis] > b[mov_axis])
			{
				coord = Mathf.Ceil(coord) - 1;
			} else {
				break;
			}

			first = false;

			if (a[mov_axis] < b[mov_axis])
			{
				if (coord > b[mov_axis])
					break;
			}
			else if (a[mov_axis] > b[mov_axis])
			{
				if (coord < b[mov_axis])
					break;
			}
		}

		distance = 0;
		return 0;
	}
	

	public void ResetAnim()
	{
		_anim.SetBool("move", false);
		_anim.CrossFade("Idle", 0.250000f);
	}

	/// <summary>
	/// Takes whichever of the legacy and cross-platform axes is stronger, and a nonzero virtual
	/// axis overrides both. Vertical input goes on z so that LookRotation turns it toward the
	/// camera's forward.
	/// </summary>
	private Vector3 getWalkVector()
	{
		Vector3 another = new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
		Vector3 another2 = new Vector3(CrossPlatformInputManager.GetAxis("Horizontal"), 0, CrossPlatformInputManager.GetAxis("Vertical"));
		Vector3 d = (another.sqrMagnitude > another2.sqrMagnitude ? another : another2);
		
		Vector3 axis_input = DesktopInputManager.Instance.GetVirtualAxisInput();
		if (axis_input.sqrMagnitude != 0)
		{
			d = axis_input;
		}

		if (mazeCam != null) {
			// Forward plus up, flattened, gives a usable ground direction even when the camera
			// looks straight down, where forward alone would flatten to zero.
			Vector3 vector = mazeCam.transform.forward + mazeCam.transform.up;
			vector.z = 0;
			d = Quaternion.LookRotation(vector, new Vector3(0, 0, -1)) * d;
		}

		// Clamps input length to 1 and scales it by acceleration, so full input adds 4 per frame
		// with no z part.
		var thetad = Mathf.Atan2(d.y, d.x);
        var lend = Mathf.Sqrt(d.y * d.y + d.x * d.x);
        if ( lend > 1 )
        {
            lend = 1;
        }
        if ( lend < -1 )
        {
			lend = -1;
        }

		lend *= acceleration;
		d = new Vector3(lend * Mathf.Cos(thetad), lend * Mathf.Sin(thetad), 0);
		if (CrossPlatformInputManager.GetButtonDown("Jump") || DesktopInputManager.Instance.GetKeyDown(KeyCode.Space))
		{
			Jump();
		}
		return d;
	}

	/// <summary>
	/// Starts a jump only from the floor. In the maze it also needs a nonzero jump count and
	/// records the jump, sounds and a ghost frame; other games only animate and set jumppow.
	/// </summary>
	public void Jump()
	{
		if (makerGame is MazeMaker)
		{
			var mazeGame = makerGame as MazeMaker;

			if (jumps == 0)
				return;

			if (isOnFloor)
			{
				_anim.Play("jump");
				MasterAudio.PlaySoundAndForget("Jump");
				MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "Jump");
				jumppow = jumplen;

				mazeGame.jumpSpacePrompt.SetActive(false);
				mazeGame.usedJumpThisMaze = true;

				if (jumps > 0) {
					jumps--;
					mazeGame.UpdateJumps();
				}

				// save a special ghost frame for jump animation
				mazeGame.SaveGhostFrame(true);
			}
		} else
		{
			if (isOnFloor)
			{
				_anim.Play("jump");
				jumppow = jumplen;

			}
		}
	}

	/// <summary>
	/// Clears win, dying and fall-voice state and sets the camera orbit angle and height. It also
	/// resets the animator to Idle and zeroes velocity and smoothed speed. The maze starts with
	/// zero jumps, and GameKit pins the click target to the current spot.
	/// </summary>
	public void Spawn(float camDirection = 0)
	{
		_winning = false;
		_dying = false;
		_playedDieFall = false;
		_anim.SetBool("in3d", true);

		if (makerGame is MazeMaker)
		{
			MazeMaker mazeGame = (makerGame as MazeMaker);
			jumps = 0;
			mazeGame.UpdateJumps();
		} else if (makerGame is GameKit)
        {
			SetTargetPosToMine();
        }
        mazeCam.x = camDirection;
		mazeCam.y = camHeight;
		_anim.Play("Idle");
		//reset animation state flags
		_anim.SetBool("falling", false);
		_anim.SetBool("move", false);
		_anim.SetFloat("velx", 0);
		_anim.SetFloat("vely", 0);
		GetComponent<Hero>().animationName = "Idle";

		_velocity = Vector3.zero;

        _smoothedSpeed = 0;
    }

	/// <summary>
	/// Setting _winning stops movement in Update and starts the camera spin. Zombies stop in both
	/// game kinds; only the maze gets the winnable and end-reached calls.
	/// </summary>
	public void Win()
	{

        _winning = true;
		MasterAudio.StopAllOfSound("Falling");
		MasterAudio.StopAllOfSound(GetComponent<Hero>().voiceName + "Slip");
		
		MasterAudio.PlaySoundAndForget("MazeFinish");

		Debug.Log("You done won the maze");

		_anim.Play("chickenDance");

		if (GameMaker.Instance.activeGame is MazeMaker)
		{
			var mazeGame = GameMaker.Instance.activeGame as MazeMaker;

			mazeGame.StopZombies();
			mazeGame.SetWinnable(true);
			mazeGame.ReachedMazeEnd();
		} else if (GameMaker.Instance.activeGame is GameKit)
        {
			var gameKitGame = GameMaker.Instance.activeGame as GameKit;
			gameKitGame.StopZombies();
		}
	}

	/// <summary>
	/// Reuses _winning, so movement freezes and the camera spins as on a win, but without sound,
	/// dance or completion.
	/// </summary>
	public void Lose()
	{
        _winning = true;
		if (GameMaker.Instance.activeGame is MazeMaker)
		{
			var mazeGame = GameMaker.Instance.activeGame as MazeMaker;

			mazeGame.StopZombies();
		} else if (GameMaker.Instance.activeGame is GameKit)
        {
			var gameKitGame = GameMaker.Instance.activeGame as GameKit;
			gameKitGame.StopZombies();
		}
	}

	public void HitByZombie() {
        makerGame.StartCoroutine(Die("Zombie"));
	}

    /// <summary>
    /// Runs on makerGame, so the lava branch can deactivate this GameObject without stopping the
    /// coroutine. _dying blocks movement and further Death hits until Spawn.
    /// </summary>
    private IEnumerator Die(string hitName)
    {
		_dying = true;

		MasterAudio.StopAllOfSound("Falling");

		if (hitName == "LavaBlock")
		{
			Instantiate(lavaDeathParticle, transform.position, lavaDeathParticle.transform.rotation);
			gameObject.SetActive(false);

			MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "DieLava");
			MasterAudio.PlaySoundAndForget("SmokePuff");
			MasterAudio.PlaySoundAndForget("GameDie", 1, null, 0.5f);

			yield return new WaitForSeconds(1f);
			// Restarts only if the game is still playing after the one-second wait.
			if (GameMaker.Instance.gameState == GameState.Playing)
			{
				(GameMaker.Instance.activeGame as MazeMaker).RestartMaze();
			}
		}
		else if (hitName == "Zombie")
		{
			_anim.CrossFade("scared", 0.25f);

			// Drops the camera position to the avatar's height so that the turn toward the camera
			// stays level.
			var dir = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			dir.z = transform.position.z;
			dir -= transform.position;
			transform.rotation = Quaternion.LookRotation(dir, Vector3.back);

			MasterAudio.PlaySoundAndForget(GetComponent<Hero>().voiceName + "DieZombie");
			MasterAudio.PlaySoundAndForget("ZombieKill");

			yield return new WaitForSeconds(.25f);

			// Names ZoomedOnFace on this object as the zoom's completion callback. The flag lets
			// that callback or CancelZoomOnFace act only once.
			CameraFader.Instance.ZoomCamera(ReferenceManagerSplash.Instance.editorShapesCamera, headTransform,
				1, ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView, 10, "ZoomedOnFace", gameObject);
			_zoomingOnFace = true;

			MasterAudio.PlaySoundAndForget("GameDie", 1, null, 0.5f);
		}
	}

	/// <summary>
	/// Restarts the maze and restores field of view 60, but only while a face zoom is pending.
	/// </summary>
	public void ZoomedOnFace()
	{
		if (_zoomingOnFace)
		{
			(GameMaker.Instance.activeGame as MazeMaker).RestartMaze();
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60;
			_zoomingOnFace = false;
		}
	}

	/// <summary>
	/// Stops the tween on the camera fader and restores field of view 60 without restarting.
	/// </summary>
	public void CancelZoomOnFace()
	{
		if (_zoomingOnFace)
		{
			iTween.Stop(CameraFader.Instance.gameObject);
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60;
			_zoomingOnFace = false;
		}
	}
}
