/*
 * Builds a sideways row of thumbnail objects, one per texture in photoList, and lets the user move
 * along it by mouse drag, swipe, wheel or arrow calls, snapping to one selected thumbnail. The row
 * can also zoom that thumbnail up to the camera. Scroll state is one float offset along the
 * gallery's own right axis, zero or below. CurrentGalleryLocalPosition turns it into the
 * transform's position, and CurrentScrolling reads it back from the transform, so the transform is
 * the source of truth while an effect animates it. Each LateUpdate reads input, applies movement
 * or starts a snap in ScrollGallery, then re-derives the selected index in UpdateGallery. The slot
 * at galleryModuleIndex also cycles featured design textures on a timer, and
 * SelectedThumbnailClicked maps the selected index to a module before destroying root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using gk;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 618

//------------------------------------------------------------------------
// UNIFLOW GALLERY
//
// This class is a layer over the Uniflow gallery.
// Its goal is to make the gallery prefab work with our gallery logic
//------------------------------------------------------------------------
public class UniflowGallery : MonoBehaviour
{
	// ---- The following definitions could be put into their own file

	public enum EUniflowGalleryLayout
	{
		/// <summary>
		/// Each layout picks the left, centered and right flipping positions and rotations written
		/// by the galleryLayout setter; the trailing symbols sketch the row's direction.
		/// </summary>
		Horizontal,			//		X
		Vertical,			//		Y
		DiagonalUpLeft,		//		/
		DiagonalUpRight,	//		\
		JukeboxLeft,		//		>
		JukeboxRight,		//		<
	};

	public enum EUniflowGalleryType
	{
		ModuleSelection,
		ActionSelection,
		ItemSelection,
	};

	/// <summary>
	/// Callbacks raised on selection change, clicks, zoom and recentering. The two that return bool
	/// are votes: ShouldZoom and ShouldRecenter call every subscriber and AND the results, so one
	/// false blocks the action.
	/// </summary>
	public delegate void OnSelectedThumbnailUpdate( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailPrevious, UniflowThumbnail a_rThumbnailSelected );
	public delegate bool OnThumbnailClickEvent( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailClicked );
	public delegate void OnThumbnailZoomInEffectStart( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailZoomedIn );
	public delegate void OnThumbnailZoomInEffectEnd( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailZoomedIn );
	public delegate void OnThumbnailZoomOutEffectStart( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailZoomedOut );
	public delegate void OnThumbnailZoomOutEffectEnd( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailZoomedOut );
	public delegate bool OnRecenteringEvent( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailFrom, UniflowThumbnail a_rThumbnailTo );
	public delegate void OnRecenteringEffectStart( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailFrom, UniflowThumbnail a_rThumbnailTo );
	public delegate void OnRecenteringEffectEnd( UniflowGallery a_rGallery, UniflowThumbnail a_rThumbnailSelected );

	// The material to use for the thumbnails
	public static Material ms_oZoomedThumbnailMaterial = null;

	// List of resources needed
	public const string mc_oZoomMaterialPath		= "mat_UniflowThumbnailAlwaysVisible";
	public const string mc_oThumbnailPrefabPath		= "prefab_UniflowThumbnail";
	public const string mc_oBackgroundPrefabPath	= "prefab_UniflowBackground";
	public const string mc_oGizmoIconPath			= "icon_Uniflow.png";

	// We need to backup creator values so they won't be reserialized everytime we run the game
	[HideInInspector][SerializeField] private float  m_fPlaneColliderHalfSize	= 1.5f;
	/// <summary>
	/// Also scales thumbnail X in AddThumbnailToGallery, widens the background and takes part in
	/// the zoom fit test against the camera aspect.
	/// </summary>
	[HideInInspector][SerializeField] private float  m_fThumbnailRatio			= 1.0f;		// Change in thumbnail spacing leads to uneven "edge gap" (between first/last thumbnail and gallery limit). This ratio is used on the Z axis.
	/// <summary>
	/// Index that StartGalleryUpdate selects; Start uses DesignManager's popup index instead.
	/// </summary>
	[HideInInspector][SerializeField] private int	 m_iSelectedThumbnailAtStart= 2;
	/// <summary>
	/// Current selection, re-derived from the transform position every frame by UpdateGallery.
	/// </summary>
	[HideInInspector][SerializeField] private int	 m_iSelectedThumbnailIndex	= 2;

	private float m_fScrollingThreshold			= 20.0f;	// Threshold corresponding to the movement needed in pixel before triggering a scrolling
	/// <summary>
	/// Per-frame screen movement, in pixels, at or above which a drag frame records a swipe
	/// velocity.
	/// </summary>
	private float m_fMinDistanceToSwipe			= 20.0f;
	/// <summary>
	/// A per-frame movement at or above this, but below m_fMinDistanceToSwipe, cancels a pending
	/// swipe; smaller movements leave the swipe state as it is.
	/// </summary>
	private float m_fSwipeLowPassFilter			= 10.0f;
	/// <summary>
	/// Clamps to the photo range. With 5 photos, 9 becomes 4. With an empty list the upper bound
	/// stays 0, so any value becomes 0.
	/// </summary>
	public int selectedThumbnailAtStart
	{
		get { return m_iSelectedThumbnailAtStart; }
		set
		{
			int iMaxSelectedThumbIndex = photoList.Count;
			if(iMaxSelectedThumbIndex > 0)
			{
				--iMaxSelectedThumbIndex;
			}
			m_iSelectedThumbnailAtStart = Mathf.Clamp( value,
													   0,
													   iMaxSelectedThumbIndex );
		}
	}
	/// <summary>
	/// Writing does not set the index directly. It clamps and starts a recentering animation, and
	/// UpdateGallery changes the index as the transform moves, so a read right after a write still
	/// returns the old value. Writes are ignored while m_bCanScroll is false, as during zoom
	/// transitions.
	/// </summary>
	public int selectedThumbnail
	{
		get { return m_iSelectedThumbnailIndex; }
		set
		{
			if( m_bCanScroll )
			{
				int iNewThumbnailIndex = Mathf.Clamp( value, 0, m_iThumbnailCount - 1 );
				StartRecentering( iNewThumbnailIndex );
			}
		}
	}
	/// <summary>
	/// Clamped to stay strictly positive, so a zero or negative ratio never reaches the scaling
	/// code.
	/// </summary>
	public float thumbnailRatio
	{
		get { return m_fThumbnailRatio; }
		set { m_fThumbnailRatio = Mathf.Clamp( value, float.Epsilon, float.MaxValue ); }
	}
	[HideInInspector][SerializeField] private float  m_fThumbnailSpacing		= 0.35f;	// Multiplying factor, describing a percentage on the width. Expect a value strictly > 0.0.
	public	float thumbnailSpacing
	{
		get { return m_fThumbnailSpacing; }
		// Spacing must stay above zero because the offset-to-index conversions divide by a width
		// built from it.
		set { m_fThumbnailSpacing = Mathf.Clamp( value, float.Epsilon, float.PositiveInfinity ); }
	}
	/// <summary>
	/// Stored as a half size: setting 3 stores 1.5, and the getter returns 3 again.
	/// </summary>
	public	float planeColliderSize
	{
		get { return m_fPlaneColliderHalfSize * 2.0f; }
		set { m_fPlaneColliderHalfSize = Mathf.Clamp( value * 0.5f, float.Epsilon, float.PositiveInfinity ); }
	}

	/// <summary>
	/// Default duration of a snap; a swipe in zoom mode may shorten it.
	/// </summary>
	private	float m_fRecenteringDuration	= 0.25f;
	private	float m_fFlippingDuration		= 0.45f;
	private	float m_fZoomingDuration		= 0.3f;

	/// <summary>
	/// Cleared when a zoom starts in either direction and set again by PostZoomInSetup or
	/// PostZoomOutSetup. While false, ScrollGallery and the selectedThumbnail setter do nothing.
	/// </summary>
	private	bool m_bCanScroll				= true;

	// Added to Uniflow gallery for convenience

	public	EUniflowGalleryType galleryType;
	/// <summary>
	/// Turns a release velocity into extra travel in the non-zoom swipe case; see ScrollGallery.
	/// </summary>
	private	float m_fSwipeScrollingFactor	= 0.2f;

	[HideInInspector][UnityEngine.SerializeField] private EUniflowGalleryLayout m_eGalleryLayout = EUniflowGalleryLayout.Horizontal;

	/// <summary>
	/// The setter first zeroes all nine flipping values and then writes only the ones the layout
	/// needs, so nothing carries over from the previous layout. Scales stay 0 in every layout. The
	/// two jukebox layouts differ only in the sign of the centered Z position, 1.5 against -1.5.
	/// </summary>
	public EUniflowGalleryLayout galleryLayout
	{
		get { return m_eGalleryLayout; }
		set
		{
			// Default positions/rotations
			leftFlippingPosition		= Vector3.zero;
			centeredFlippingPosition	= Vector3.zero;
			rightFlippingPosition		= Vector3.zero;
			leftFlippingRotation		= Vector3.zero;
			centeredFlippingRotation	= Vector3.zero;
			rightFlippingRotation		= Vector3.zero;
			leftFlippingScale			= 0.0f;
			centeredFlippingScale		= 0.0f;
			rightFlippingScale			= 0.0f;

			switch( value )
			{
				// Unknown values fall through to the horizontal set.
				default:
				case EUniflowGalleryLayout.Horizontal:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -80.0f;
					centeredFlippingPosition.z = -0.5f;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = 80.0f;
					break;

				case EUniflowGalleryLayout.Vertical:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -80.0f;	leftFlippingRotation.z = -90;
					centeredFlippingPosition.z = -0.5f;									centeredFlippingRotation.z = -90;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = 80.0f;	rightFlippingRotation.z = -90;
					break;

				case EUniflowGalleryLayout.DiagonalUpLeft:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -80.0f;
					centeredFlippingPosition.z = -0.5f;	centeredFlippingRotation.z = -45.0f;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = 80.0f;
					break;

				case EUniflowGalleryLayout.DiagonalUpRight:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -80.0f;
					centeredFlippingPosition.z = -0.5f;	centeredFlippingRotation.z = 45.0f;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = 80.0f;
					break;

				case EUniflowGalleryLayout.JukeboxLeft:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -90.0f;	leftFlippingRotation.z = -270.0f;
					centeredFlippingPosition.z =  1.5f;	centeredFlippingRotation.y = -90.0f;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = -90.0f;	rightFlippingRotation.z = -270.0f;
					break;

				case EUniflowGalleryLayout.JukeboxRight:
					leftFlippingPosition.x = -0.75f;	leftFlippingRotation.y = -90.0f;	leftFlippingRotation.z = -270.0f;
					centeredFlippingPosition.z = -1.5f;	centeredFlippingRotation.y = -90.0f;
					rightFlippingPosition.x = 0.75f;	rightFlippingRotation.y = -90.0f;	rightFlippingRotation.z = -270.0f;
					break;
			}
			m_eGalleryLayout = value;
		}
	}

	/// <summary>
	/// Left, centered and right pose sets, filled only by the galleryLayout setter.
	/// </summary>
	[HideInInspector]	public Vector3 leftFlippingPosition;
	[HideInInspector]	public Vector3 leftFlippingRotation;
	[HideInInspector]	public float leftFlippingScale;

	[HideInInspector]	public Vector3 centeredFlippingPosition;
	[HideInInspector]	public Vector3 centeredFlippingRotation;
	[HideInInspector]	public float centeredFlippingScale;	

	[HideInInspector]	public Vector3 rightFlippingPosition;
	[HideInInspector]	public Vector3 rightFlippingRotation;
	[HideInInspector]	public float rightFlippingScale;

	/// <summary>
	/// One texture per thumbnail, in index order. Awake sizes the gallery from its count, so it
	/// must be filled before Awake and hold galleryModuleIndex.
	/// </summary>
	public					List<Texture2D>		photoList;
	public					TextMesh 			galleryDescriptionText;
	public 					GameObject 			challengeDescription;
	public					Camera				myCamera;
	public					GameObject			root;

	/// <summary>
	/// Backing fields for the public handler properties below; null means no subscriber, and every
	/// call site checks for that.
	/// </summary>
	private OnSelectedThumbnailUpdate			m_dOnSelectedThumbUpdateHandler			= null;
	private OnThumbnailClickEvent				m_dOnThumbClickEventHandler				= null;
	private OnThumbnailZoomInEffectStart		m_dOnThumbZoomInEffectStartHandler		= null;
	private OnThumbnailZoomInEffectEnd			m_dOnThumbZoomInEffectEndHandler		= null;
	private OnThumbnailZoomOutEffectStart		m_dOnThumbZoomOutEffectStartHandler		= null;
	private OnThumbnailZoomOutEffectEnd			m_dOnThumbZoomOutEffectEndHandler		= null;

	private OnRecenteringEvent					m_dOnRecenteringEventHandler			= null;
	private OnRecenteringEffectStart			m_dOnRecenteringEffectStartHandler		= null;
	private OnRecenteringEffectEnd				m_dOnRecenteringEffectEndHandler		= null;

	public  OnSelectedThumbnailUpdate			onSelectedThumbnailUpdateHandler		{ get { return m_dOnSelectedThumbUpdateHandler;			} set { m_dOnSelectedThumbUpdateHandler		= value; } }
	public  OnThumbnailClickEvent				onThumbnailClickEventHandler			{ get { return m_dOnThumbClickEventHandler;				} set { m_dOnThumbClickEventHandler			= value; } }
	public  OnThumbnailZoomInEffectStart		onThumbnailZoomInEffectStartHandler		{ get { return m_dOnThumbZoomInEffectStartHandler;		} set { m_dOnThumbZoomInEffectStartHandler	= value; } }
	public  OnThumbnailZoomInEffectEnd			onThumbnailZoomInEffectEndHandler		{ get { return m_dOnThumbZoomInEffectEndHandler;		} set { m_dOnThumbZoomInEffectEndHandler		= value; } }
	public  OnThumbnailZoomOutEffectStart		onThumbnailZoomOutEffectStartHandler	{ get { return m_dOnThumbZoomOutEffectStartHandler;		} set { m_dOnThumbZoomOutEffectStartHandler	= value; } }
	public  OnThumbnailZoomOutEffectEnd			onThumbnailZoomOutEffectEndHandler		{ get { return m_dOnThumbZoomOutEffectEndHandler;		} set { m_dOnThumbZoomOutEffectEndHandler	= value; } }

	public  OnRecenteringEvent					onRecenteringEventHandler				{ get { return m_dOnRecenteringEventHandler;			} set { m_dOnRecenteringEventHandler		= value; } }
	public  OnRecenteringEffectStart			onRecenteringEffectStartHandler			{ get { return m_dOnRecenteringEffectStartHandler;		} set { m_dOnRecenteringEffectStartHandler	= value; } }
	public  OnRecenteringEffectEnd				onRecenteringEffectEndHandler			{ get { return m_dOnRecenteringEffectEndHandler;		} set { m_dOnRecenteringEffectEndHandler	= value; } }
	public bool zoomThumbnailOnClick = true;

	public  bool					isZoomed			{ get { return m_bZoomMode;				} }
	public  bool					isScrolling			{ get { return m_bIsUserScrolling;		} }
	public  float					flippingDuration	{ get { return m_fFlippingDuration;		} }
	public  float					zoomingDuration		{ get { return m_fZoomingDuration;		} }
	public  List<UniflowThumbnail>	thumbnails			{ get { return m_rThumbnails;			} }

	/// <summary>
	/// The gallery's right axis expressed in its parent's space, so an offset added to
	/// localPosition moves along the gallery's own axis even when it is rotated inside its parent.
	/// Without a parent the world right is used.
	/// </summary>
	private Vector3 localRight
	{
		get
		{
			if( m_rCachedTransform.parent != null )
			{
				return m_rCachedTransform.parent.InverseTransformDirection( m_rCachedTransform.right ).normalized;
			}
			return m_rCachedTransform.right;
		}
	}

	/// <summary>
	/// Parallel to photoList by index; m_iThumbnailCount is kept equal to its length by Awake and
	/// AddNewItem.
	/// </summary>
	private List<UniflowThumbnail> 	m_rThumbnails						= null;
	private int						m_iThumbnailCount					= 0;

	/// <summary>
	/// Animates the snap. It is added and hooked to EndOfRecenteringEffect in Awake.
	/// </summary>
	private UIEffectTransformRelativeCoords	m_rUIEffectRecentring	= null;	// Needs to be generic!

	/// <summary>
	/// Local position at offset zero, where thumbnail 0 is centered. PostZoomInSetup moves it and
	/// the zoom-out path restores it.
	/// </summary>
	private Vector3					m_f3BasePosition;
	/// <summary>
	/// Usually zero or negative. Index i corresponds to -i * spacing * |scale.x|.
	/// </summary>
	private float					m_fScrollingOffset					= 0.0f;
	/// <summary>
	/// Set on every dragging frame so that releasing the mouse triggers a snap in ScrollGallery.
	/// </summary>
	private bool					m_bIsRecenteringPending				= false;

	private bool		m_bZoomMode									= false;
	private bool		m_bIsUserScrolling							= false;
	private bool		m_bIsUserSwipePending						= false;
	/// <summary>
	/// Becomes true once the pointer has moved m_fScrollingThreshold pixels from the press point.
	/// Until then a drag does not scroll and does not block a click-zoom.
	/// </summary>
	private bool		m_bUserScrolledEnough						= false;

	/// <summary>
	/// Selection at the moment the drag passed the threshold; the release snap uses it to tell drag
	/// direction.
	/// </summary>
	private int			m_iIndexScrollingStartedOn					= 0;
	private float		m_fSwipeMovement							= 0.0f;

	/// <summary>
	/// Width of the thumbnail prefab's renderer bounds, used as a cap on the release snap
	/// threshold.
	/// </summary>
	private float		m_fMaxScrollingThresholdToNextThumbnail		= 0.0f;

	private bool		m_bUserInput								= false;
	private Vector3		m_f3FirstInputPosition;
	private Vector3		m_f3PreviousInputPosition;

	private Transform	m_rCachedTransform							= null;
	/// <summary>
	/// |localScale.x| of the gallery, converting spacing into local offset units.
	/// </summary>
	private float		m_fCachedScaledRightMagnitude				= 0.0f;

	/// <summary>
	/// Values saved on zoom-in and restored on zoom-out.
	/// </summary>
	private float		m_fSavedThumbnailSpacing					= 0.0f;
	private Vector3		m_f3SavedLocalBasePosition;
	private Vector3		m_f3ZoomModeWorldPosition;
	private Quaternion	m_oSavedLocalRotation;
	private Quaternion	m_oZoomModeWorldRotation;

	private GameObject	m_rGalleryBackground						= null;
	private GameObject	m_rThumbnailPrefab							= null;
	private GameObject	m_rGalleryBackgroundPrefab					= null;

	public Color ambientColor = Color.grey;

	public int galleryModuleIndex;
	public Material featuredBorderMaterial;
	/// <summary>
	/// Countdown to the next featured design switch; setting it to 0 forces a fetch on the next
	/// Update.
	/// </summary>
	private float _timer = 0f;

	public float timeBetweenFeaturedDesignSwitch = 10f;
	private DesignInfo _currentFeaturedDesign;
	private bool _fetchingFeaturedDesign;
	public GameObject sparkleParticlePrefab;
	private ParticleSystem _sparkle;

	private Texture2D _defaultGalleryTexture;
	/// <summary>
	/// Keeps the featured slot showing something, drives the featured switch timer, and turns Enter
	/// into a click unless the mesh importer panel or a text popup is open.
	/// </summary>
	private void Update()
	{
		// If the featured slot has lost its texture, the default comes back and the timer is
		// zeroed so a new fetch starts at once.
		if (m_rThumbnails[galleryModuleIndex].GetComponent<Renderer>().material.mainTexture == null)
		{
			ChangeThumbnailTexture(galleryModuleIndex, _defaultGalleryTexture);
			_timer = 0f;
		}

		if (!_fetchingFeaturedDesign)
		{
			_timer -= Time.deltaTime;
			if (_timer <= 0f)
			{
				UpdateFeaturedDesignThumbnail();
			}
		}
				
		if (!MeshImporter.Instance.panel.activeInHierarchy && PopupManager.Instance.currentTextPopup == null)
		{
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				SelectedThumbnailClicked();
			}
		}
	}

	/// <summary>
	/// Scroll the gallery to the right or left, from one thumbnail to another. Can be triggered by buttons and keys. Won't loop, will stop when reaching last or first thumbnail.
	/// </summary>
	/// <param name="right">If set to <c>true</c> right.</param>
	public void ScrollSelectedThumbnail(bool right){

		// The unclamped index goes to the selectedThumbnail setter, which clamps it: from index 0
		// going left gives -1, which becomes 0, so the row does not loop.
		int i = (right)? m_iSelectedThumbnailIndex+1 : m_iSelectedThumbnailIndex-1;

		int clampedIndex = Mathf.Clamp (i, 0, m_rThumbnails.Count-1);

		selectedThumbnail = (i);
	}

	private void UpdateFeaturedDesignThumbnail()
	{
		// Cleared by OnImageReceived or OnEnable; while set, Update stops counting down.
		_fetchingFeaturedDesign = true;

		DesignInfo targetDesign = null;
		List<DesignInfo> featuredDesigns = new List<DesignInfo>(DesignManager.Instance.featuredDesigns);

		if(DesignManager.Instance.featuredDesigns.Count > 1) {
			// The int overload of Random.Range excludes its maximum. With 4 designs it picks 0 to
			// 2. If that pick equals the current design, the last one at index 3 is used instead,
			// so the same design is not shown twice in a row.
			int index = UnityEngine.Random.Range(0, DesignManager.Instance.featuredDesigns.Count - 1);

			targetDesign = featuredDesigns[index];

			if (_currentFeaturedDesign == targetDesign) {
				targetDesign = featuredDesigns[DesignManager.Instance.featuredDesigns.Count - 1]; //Swap current with last featured design
			}
			_currentFeaturedDesign = targetDesign;

			// A cached snapshot is applied at once; otherwise a download is started with this
			// gameObject passed to GetCoverPicture.
			if(_currentFeaturedDesign.snapshotTexture != null) {
				OnImageReceived();
			}
			else if(targetDesign.GetThumbnailSnapshot() == null && targetDesign.thumbnailUrl != "" && SocialManager.IsConnectedToInternet)
			{
				StartCoroutine(SocialManager.Instance.GetCoverPicture(targetDesign, false, false, gameObject));
			}
		}
	}

	/// <summary>
	/// Applies the current featured design's snapshot to the featured slot and writes its caption.
	/// It then restarts the countdown and clears the fetching flag so Update can schedule the next
	/// switch. An empty title shows the fixed text.
	/// </summary>
	public void OnImageReceived()
	{
		Texture2D downloadedTexture = _currentFeaturedDesign.snapshotTexture;

		ChangeThumbnailTexture(galleryModuleIndex, downloadedTexture);

		galleryDescriptionText.text = (_currentFeaturedDesign.title != "") ? "\"" + _currentFeaturedDesign.title + "\"" : "untitiled";
		galleryDescriptionText.text += " by " + _currentFeaturedDesign.authorName;

		_timer = timeBetweenFeaturedDesignSwitch;
		_fetchingFeaturedDesign = false;

		UpdateFeaturedStateIfNeeded();
	}

	/// <summary>
	/// The first time the featured slot shows a non-default texture, this adds a bordered copy of
	/// the thumbnail, 5% larger and offset 0.02 on local Z, plus a sparkle particle child. Both are
	/// made once, because _sparkle is then non-null. Emission starts off unless the slot is
	/// selected; EndOfRecenteringEffect keeps it in step afterwards.
	/// </summary>
	private void UpdateFeaturedStateIfNeeded()
	{
		if (_sparkle == null && IsShowingFeaturedDesign()) {
			
			GameObject thumb = m_rThumbnails [galleryModuleIndex].gameObject;

			GameObject clone = Instantiate(thumb);
			clone.GetComponent<Renderer>().material = featuredBorderMaterial;
			clone.transform.parent = thumb.transform;
			clone.transform.localPosition = Vector3.zero;
			clone.transform.localPosition -= new Vector3(0, 0, 0.02f);
			clone.transform.localScale = Vector3.one * 1.05f;

			GameObject g = Instantiate(sparkleParticlePrefab, Vector3.zero, Quaternion.identity);
			g.transform.parent = thumb.transform;
			g.transform.localScale = sparkleParticlePrefab.transform.localScale;
			g.transform.localRotation = sparkleParticlePrefab.transform.localRotation;
			g.transform.localPosition = new Vector3(0, 0, 0.05f);

			_sparkle = g.GetComponent<ParticleSystem>();

			if (selectedThumbnail != galleryModuleIndex) {
				_sparkle.enableEmission = false;
			}
		}
	}

	/// <summary>
	/// Compares by reference with the texture captured from photoList in Awake.
	/// </summary>
	private bool IsShowingFeaturedDesign()
	{
		return m_rThumbnails [galleryModuleIndex].GetComponent<Renderer>().material.mainTexture != _defaultGalleryTexture;
	}

	/// <summary>
	/// If the object was disabled mid-fetch, the flag is cleared and the timer zeroed so the next
	/// Update starts a new fetch.
	/// </summary>
	private void OnEnable()
	{
		if (_fetchingFeaturedDesign) {
			_timer = 0f;
			_fetchingFeaturedDesign = false;
		}
	}

	/// <summary>
	/// Order matters. The transform must be cached and the shared material loaded before
	/// AddThumbnailToGallery, which parents to the cached transform and copies that material. The
	/// effect must exist before any recentering.
	/// </summary>
	public void Awake()
	{
		if( ms_oZoomedThumbnailMaterial == null )
			ms_oZoomedThumbnailMaterial = Resources.Load(mc_oZoomMaterialPath, typeof(Material)) as Material;

		m_rCachedTransform				= transform;
		m_f3BasePosition				= m_rCachedTransform.localPosition;
		// Equals |localScale.x|: a scale of (-2, 1, 1) gives 2.
		m_fCachedScaledRightMagnitude	= Vector3.Scale( m_rCachedTransform.localScale, Vector3.right ).magnitude;

		m_rUIEffectRecentring			= gameObject.AddComponent<UIEffectTransformRelativeCoords>();
		m_rUIEffectRecentring.Init();
		m_rUIEffectRecentring.effectEndedDelegate += EndOfRecenteringEffect;

		m_rThumbnailPrefab	= Resources.Load( mc_oThumbnailPrefabPath, typeof(GameObject) ) as GameObject;

		m_iThumbnailCount	= photoList.Count;
		m_rThumbnails		= new List<UniflowThumbnail>();

		for( int iThumbIndex = 0; iThumbIndex < m_iThumbnailCount; ++iThumbIndex )
		{
			AddThumbnailToGallery( m_rThumbnailPrefab, iThumbIndex );
		}

		m_rGalleryBackgroundPrefab	= Resources.Load( mc_oBackgroundPrefabPath, typeof(GameObject) ) as GameObject;
		m_rGalleryBackground		= Instantiate( m_rGalleryBackgroundPrefab,
												   Vector3.zero,
												   m_rGalleryBackgroundPrefab.transform.localRotation );
		m_rGalleryBackground.GetComponent<UniflowZoomBackground>().Init( this );
		m_rGalleryBackground.SetActive(false);

		// Prefab width, used as the cap in ScrollGallery's release snap.
		m_fMaxScrollingThresholdToNextThumbnail = m_rThumbnailPrefab.GetComponent<Renderer>().bounds.size.x;

		if(ReferenceManagerSplash.Instance.poweredBySprite != null)
		{
			ReferenceManagerSplash.Instance.poweredBySprite.SetActive(true);
		}

		// Captured before any featured texture replaces it, so IsShowingFeaturedDesign and Update
		// can compare against it.
		_defaultGalleryTexture = photoList [galleryModuleIndex];
		featuredBorderMaterial.shader = Shader.Find("Legacy Shaders/Diffuse");
	}

	/// <summary>
	/// Selects the module index stored by DesignManager and snaps every thumbnail into place.
	/// Thumbnails before it flip left and those after it flip right, with animations forced to
	/// their end. It then places the gallery at that offset with no recentering animation.
	/// </summary>
	public virtual void Start()
	{
		m_f3PreviousInputPosition	= DesktopInputManager.Instance.LastMousePosition;
		m_iSelectedThumbnailIndex	= DesignManager.Instance.currentModulePopupIndex;
		m_fScrollingOffset			= ThumbnailIndex2ScrollingOffset( m_iSelectedThumbnailIndex );

		// For index 0 the range is 0 to -1, which runs no iterations.
		UpdateUnselectedThumbnails(	0,
			m_iSelectedThumbnailIndex - 1,
			UniflowThumbnail.EThumbnailFlippingAnimation.Left,
			true );
		UpdateUnselectedThumbnails(	m_iSelectedThumbnailIndex + 1,
			m_iThumbnailCount - 1,
			UniflowThumbnail.EThumbnailFlippingAnimation.Right,
			true );

		UpdateSelectedThumb( m_iSelectedThumbnailIndex, true );

		m_rCachedTransform.localPosition = CurrentGalleryLocalPosition();
	}

	/// <summary>
	/// Input runs here so it follows all Update calls. A ray hitting the Popups layer drops input.
	/// A held button drags. A wheel steps one thumbnail. Anything else ends the drag.
	/// </summary>
	private void LateUpdate()
	{
		Vector3 oInputPosition = Vector3.zero;
		Vector3 oInputMovement = Vector3.zero;

		Ray ray = ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(DesktopInputManager.Instance.LastMousePosition);
		int LayerPopu = LayerMask.NameToLayer("Popups");
		if(Physics.Raycast(ray,Mathf.Infinity,1 << LayerPopu))
		{
			m_bUserInput = false;
		}
		else if( DesktopInputManager.Instance.isMouse1Down )
		{
			// On the first frame of a press both stored positions take the press point, so the
			// first movement is zero.
			if( !m_bUserInput )
			{
				m_f3FirstInputPosition		= DesktopInputManager.Instance.LastMousePosition;
				m_f3PreviousInputPosition	= m_f3FirstInputPosition;
			}

			m_bUserInput = true;

			oInputPosition = DesktopInputManager.Instance.LastMousePosition;
			oInputMovement = oInputPosition - m_f3PreviousInputPosition;
		}
		else if(Input.mouseScrollDelta != Vector2.zero){

			bool wayOut;

			// A vertical wheel wins: scrolling down moves to the next thumbnail. A purely
			// horizontal wheel moves right when its X is positive.
			wayOut =(Input.mouseScrollDelta.y != 0)? Input.mouseScrollDelta.y < 0 : Input.mouseScrollDelta.x > 0;

			ScrollSelectedThumbnail(wayOut);

		}
		else
		{
			m_bUserInput = false;
		}

		// Updated every frame, so each movement is a one-frame delta.
		m_f3PreviousInputPosition = DesktopInputManager.Instance.LastMousePosition;

		float fScrolling = ManageInputScrolling( oInputPosition, oInputMovement, m_bUserInput );
		ScrollGallery( fScrolling );

		UpdateGallery();
	}
	// Used to display a unique element for the tutorial that the kid can scroll between
	public void ShowingTutorial(bool show)
	{
		for ( int i = 0; i < m_rThumbnails.Count ; ++i )
		{
			m_rThumbnails [i].gameObject.SetActive (show ? i==2 : true);
		}

		this.challengeDescription.SetActive (!show);
	}

	/// <summary>
	/// Acts on the selected index. 1 opens the button gallery and 2 opens the challenge screen. 0
	/// opens the competition zone, but only with an internet connection and a current competition;
	/// otherwise it shows a popup and returns without destroying anything. 3 to 8 set a design type
	/// and open the editor. Whatever ran, root is then destroyed and the index stored so Start can
	/// restore it.
	/// </summary>
	public void SelectedThumbnailClicked()
	{
		int _currentModuleIndex = selectedThumbnail;

		if (_currentModuleIndex == 1)
		{
			DesignManager.Instance.currentModule = EnuDesignType.Normal;
			DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery, true, false, false);
			EventManager.EnableHomeScreenCameras(true, false, false, false);
		}
		else if (_currentModuleIndex == 2)
		{
			DesignManager.Instance.currentModule = EnuDesignType.Normal;
			ChallengeManager.Instance.ShowChallengeScreen(false, -1);
			DesignManager.Instance.CloseTutorialPrompt();
		}
		else
		{
			if (_currentModuleIndex == 0)
			{
				if (SocialManager.Instance.m_bIsConnectedToInternet == false)
				{
					string title = LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle");
					string content = LanguageManager.Instance.GetTextValue("ConnectionError");
					PopupManager.Instance.ShowInfoPopup(title, content, "OK");
					return;
				}
				else
				{
					if (Competition.Instance.currentCompetitionDetails == null)
					{
						string title = LanguageManager.Instance.GetTextValue("CompNoCompetitionTitle");
						string content = LanguageManager.Instance.GetTextValue("CompNoCompetitionContent");
						PopupManager.Instance.ShowInfoPopup(title, content, LanguageManager.Instance.GetTextValue("ButtonOk"));
						return;
					}
				}
				DesignManager.Instance.currentModule = EnuDesignType.Competition;
			}
			else if (_currentModuleIndex == 3)
			{
				DesignManager.Instance.currentModule = EnuDesignType.Shaper;
			}
			else if (_currentModuleIndex == 4)
			{
				DesignManager.Instance.currentModule = EnuDesignType.Voxel;
			}
			else if (_currentModuleIndex == 5)
			{
				DesignManager.Instance.currentModule = EnuDesignType.Avatar;
			}
			else if (_currentModuleIndex == 6)
			{
				DesignManager.Instance.currentModule = EnuDesignType.ToyDesigner;
			}
			else if (_currentModuleIndex == 7)
			{
				DesignManager.Instance.currentModule = EnuDesignType.Gears;
			}
			else if (_currentModuleIndex == 8) {
				DesignManager.Instance.currentModule = EnuDesignType.Doodler;
			}
				
			if (_currentModuleIndex == 0)
			{
				Competition.Instance.DisplayCompetitionZone(true, false);
			}
			else
			{
				DesignManager.Instance.StartGoToEditor("Create", gameObject, false);
			}
		}

		Destroy(root);

		DesignManager.Instance.currentModulePopupIndex = _currentModuleIndex;
	}

	/// <summary>
	/// Creates thumbnail a_iIndex, parents it to the gallery and places it at index * spacing on
	/// local X. It scales X by the ratio: ratio 1.5 with a prefab scale of (1,1,1) gives (1.5,1,1).
	/// The new thumbnail is appended to m_rThumbnails, so a_iIndex must equal the list's current
	/// count to keep indices aligned.
	/// </summary>
	public GameObject AddThumbnailToGallery( GameObject a_rThumbnailPrefab,
											 int        a_iIndex )
	{
		GameObject rNewThumbnail =
			Instantiate( a_rThumbnailPrefab,
						 UnityEngine.Vector3.zero,
						 Quaternion.identity );
		rNewThumbnail.layer = gameObject.layer;

		UniflowThumbnail oThumbnail = rNewThumbnail.GetComponent<UniflowThumbnail>();
		{
			if( oThumbnail == null )
			{
				oThumbnail = rNewThumbnail.AddComponent<UniflowThumbnail>();
			}
		}

		rNewThumbnail.transform.parent = m_rCachedTransform;
		UnityEngine.Vector3 oScale = new UnityEngine.Vector3( m_fThumbnailRatio, 1.0f, 1.0f );
		{
			rNewThumbnail.transform.localScale = Vector3.Scale( oScale, a_rThumbnailPrefab.transform.localScale );
		}
		rNewThumbnail.transform.localPosition	= ThumbnailLocalPositionFromIndex( a_iIndex );
		// The prefab's world rotation is assigned as the local rotation under the gallery.
		rNewThumbnail.transform.localRotation	= a_rThumbnailPrefab.transform.rotation;

		// The zoom material copy and the renderer's own material both get the photo, so the
		// thumbnail shows it in either state.
		Material oNewThumbnailMaterial			= Instantiate( ms_oZoomedThumbnailMaterial );
		oNewThumbnailMaterial.mainTexture		= photoList[a_iIndex];
		rNewThumbnail.GetComponent<Renderer>().material.mainTexture = photoList[a_iIndex];

		oThumbnail.Init( this, a_iIndex, oNewThumbnailMaterial );
		m_rThumbnails.Add( oThumbnail );

		// Ensure the newly created thumbnail have a correct state
		if( !enabled || !gameObject.activeSelf )
		{
			rNewThumbnail.SetActive(false);
		}

		return rNewThumbnail;
	}
	
	/// <summary>
	/// Flips an inclusive index range with one animation and marks each entry unselected. The range
	/// is empty when start &gt; end, and nothing runs on an empty gallery.
	/// </summary>
	private void UpdateUnselectedThumbnails( int                                    a_iStartIndex,
											 int                                    a_iEndIndex,
											 UniflowThumbnail.EThumbnailFlippingAnimation a_eThumbnailAnimation,
											 bool                                   a_bForceEndOfAnimation )
	{
		for( int iUnselectThumbIndex = a_iStartIndex;
			 iUnselectThumbIndex <= a_iEndIndex && m_rThumbnails.Count > 0;
			 ++iUnselectThumbIndex )
		{
			UniflowThumbnail oUnselectedThumb = m_rThumbnails[iUnselectThumbIndex];
			{
				oUnselectedThumb.Flip( a_eThumbnailAnimation, a_bForceEndOfAnimation );
				oUnselectedThumb.selected = false;
			}
		}
	}

	/// <summary>
	/// The index is not clamped; callers pass values already in range.
	/// </summary>
	private void UpdateSelectedThumb( int  a_iThumbIndex,
									  bool a_bForceEndOfAnimation )
	{
		if( m_rThumbnails.Count > 0 )
		{
			UniflowThumbnail oSelectedThumb = m_rThumbnails[a_iThumbIndex];
			{
				oSelectedThumb.Flip( UniflowThumbnail.EThumbnailFlippingAnimation.Centered, a_bForceEndOfAnimation );
				oSelectedThumb.selected = true;
			}
		}
	}

	/// <summary>
	/// Projects the previous and current pointer positions onto a plane through the gallery that
	/// contains its right axis and faces the camera. The scroll step is their difference along that
	/// axis. Despite their names, oCurrentInputRay comes from the previous position and
	/// oInitialInputRay from the current one. Nothing moves until the drag passes the pixel
	/// threshold or if it starts outside the band.
	/// </summary>
	private float ManageInputScrolling( Vector3 a_f3RawInputPosition,
										Vector3 a_f3RawInputMovement,
										bool    a_bUserInput )
	{
		float fScrollingMovement = 0.0f;

		m_bIsUserScrolling = false;
		if( a_bUserInput )
		{
			Camera  rCamera            = myCamera;
			Vector3 f3PrevInputPos     = a_f3RawInputPosition - a_f3RawInputMovement;
			{
				Ray     oCurrentInputRay    = rCamera.ScreenPointToRay( f3PrevInputPos );
				Ray     oInitialInputRay    = rCamera.ScreenPointToRay( a_f3RawInputPosition );

				Vector3 f3CameraDirection   = m_rCachedTransform.position - rCamera.transform.position;
				// The double cross product gives a normal perpendicular to the right axis, lying
				// in the plane of the right axis and the camera direction, so the plane contains
				// the right axis and faces the camera.
				Vector3 f3ProjectionAxis    = Vector3.Cross(m_rCachedTransform.right, f3CameraDirection);
				Vector3 f3PlaneNormal       = Vector3.Cross(m_rCachedTransform.right, f3ProjectionAxis);
				Plane   oPlane              = new Plane(f3PlaneNormal.normalized, m_rCachedTransform.position);

				float   fCurrentInputCenter;
				float   fInitialInputCenter;

				// oCurrentInputRay oInitialInputRay from screen space to world space
				if( oPlane.Raycast(oCurrentInputRay, out fCurrentInputCenter ) &&
					oPlane.Raycast(oInitialInputRay, out fInitialInputCenter ) )
				{
					// world plane is on gallery plane
					Vector3 f3CurrentInputCenter = oCurrentInputRay.origin + oCurrentInputRay.direction *fCurrentInputCenter;
					Vector3 f3InitialInputCenter = oInitialInputRay.origin + oInitialInputRay.direction *fInitialInputCenter;

					if( !m_bUserScrolledEnough )
					{
						// Until the threshold is passed, the starting index is refreshed every
						// frame, so it records the selection at the moment real scrolling began.
						m_bUserScrolledEnough		= Vector3.Distance(m_f3FirstInputPosition, a_f3RawInputPosition) >= m_fScrollingThreshold;
						m_iIndexScrollingStartedOn	= m_iSelectedThumbnailIndex;
					}

					// If we begin the movement too far from gallery, don't move the gallery
					Vector3 f3FromGalleryCenterVector       = f3InitialInputCenter - m_rCachedTransform.position;
					// Projects the hit point onto the gallery axis so its distance measures how
					// far above or below the row the pointer is.
					Vector3 f3FromGalleryCenterVectorCenter = m_rCachedTransform.position + Vector3.Project(f3FromGalleryCenterVector, m_rCachedTransform.right);
					if ( Vector3.Distance( f3FromGalleryCenterVectorCenter,
										   f3InitialInputCenter) <= m_fPlaneColliderHalfSize )
					{
						fScrollingMovement			= Vector3.Dot(f3InitialInputCenter - f3CurrentInputCenter,
																	m_rCachedTransform.right);
						m_bIsUserScrolling			= m_bUserScrolledEnough;

						float fScreenSpaceMovement	= a_f3RawInputMovement.magnitude;

						if (fScreenSpaceMovement >= m_fMinDistanceToSwipe)
						{
							m_bIsUserSwipePending	= true;
							// World units per second, kept before the division below;
							// ScrollGallery uses it on release.
							m_fSwipeMovement		= fScrollingMovement / Time.deltaTime;
						}
						else if (fScreenSpaceMovement >= m_fSwipeLowPassFilter)
						{
							m_bIsUserSwipePending	= false;
						}
					}
				}
			}
		}
		else
		{
			// Releasing resets the threshold, so the next press must travel the full distance
			// again.
			m_bUserScrolledEnough = false;
		}

		// The returned step is a seventh of the projected movement, so the row moves less than the
		// pointer; m_fSwipeMovement keeps the undivided value.
		return fScrollingMovement / 7f;
	}

	/// <summary>
	/// Has three cases. While dragging, it adds the movement to the offset and moves the transform
	/// directly. On release after a swipe it starts a velocity-based snap. On a plain release it
	/// snaps to the selected thumbnail or one step further. Nothing happens while scrolling is
	/// disabled.
	/// </summary>
	public void ScrollGallery( float a_fScrollingMovement )
	{
		if( m_bCanScroll )
		{
			if( m_bIsUserScrolling )
			{
				if( m_rUIEffectRecentring.isPlaying )
				{
					// A drag takes over from a running snap, first saving where the snap had
					// reached.
					StopRecentering();
				}

				m_fScrollingOffset += a_fScrollingMovement;
				// In zoom mode, we only authorise to scroll without the middle element
				if( m_bZoomMode )
				{
					// Offsets run from 0 at the first thumbnail down to the last thumbnail's
					// offset, so this keeps zoomed scrolling between the two ends.
					m_fScrollingOffset = Mathf.Clamp(m_fScrollingOffset,
													 ThumbnailIndex2ScrollingOffset( m_iThumbnailCount - 1 ),
													 0.0f );
				}

				// Set directly UI effect "positionOffset" without playing the effect to update our current position
				Vector3 f3TmpPosition           = CurrentGalleryLocalPosition();
				Vector3 f3TmpPositionOffsetDir  = f3TmpPosition - m_f3BasePosition;
				{
					m_rCachedTransform.localPosition        = f3TmpPosition;
					// Keeps the effect's offset equal to the current position so a later snap
					// starts from here rather than jumping.
					m_rUIEffectRecentring.finalPositionOffset = f3TmpPositionOffsetDir;
					m_bIsRecenteringPending                 = true;
				}
			}
			else if( m_bIsRecenteringPending || m_bIsUserSwipePending )
			{
				int iNewSelectedThumbIndex = m_iSelectedThumbnailIndex;

				if( m_bIsUserSwipePending )
				{
					// In zoom mode a swipe moves at most one thumbnail. If the current position is
					// already at the selected center, or lies on the side the swipe came from, the
					// target steps one index against the swipe sign. A positive swipe raises the
					// offset toward 0, which means a lower index. The duration becomes distance
					// over swipe speed when that is shorter than the default.
					if(m_bZoomMode)
					{
						// Depends on the zoom thumbnail stuff
						float fSwipeRecenteringDuration = m_fRecenteringDuration;
						float fCurrentScrolling         = CurrentScrolling();
						float fOffsetFromCurrentScrollingToWantedPosition = ThumbnailIndex2ScrollingOffset(iNewSelectedThumbIndex) - fCurrentScrolling;

						int   iThumbCenteringSign       = (int) Mathf.Sign(fOffsetFromCurrentScrollingToWantedPosition);
						int   iSwipeDirSign             = (int) Mathf.Sign(m_fSwipeMovement);

						if( fOffsetFromCurrentScrollingToWantedPosition == 0.0f ||
							iThumbCenteringSign != iSwipeDirSign )
						{
							iNewSelectedThumbIndex -= iSwipeDirSign;
							iNewSelectedThumbIndex  = Mathf.Clamp( iNewSelectedThumbIndex, 0, m_iThumbnailCount - 1 );
							float fThumbnailOffset  = ThumbnailIndex2ScrollingOffset(iNewSelectedThumbIndex) - fCurrentScrolling;

							if( fThumbnailOffset != 0.0f )
							{
								fSwipeRecenteringDuration = Mathf.Min( Mathf.Abs( fThumbnailOffset / m_fSwipeMovement ),
																	   fSwipeRecenteringDuration);
							}
						}

						StartRecentering( iNewSelectedThumbIndex,
										  fSwipeRecenteringDuration,
										  gkInterpolate.EaseType.EaseOutSine );
					}
					else
					{
						// Throws the row by velocity. With a velocity of -10, a duration of 0.25
						// and a factor of 0.2, the delta is -0.5. From offset 0 with a width of
						// 0.35 the target is -0.5, which rounds to index 1.
						float fScrollingDelta = m_fSwipeMovement * m_fRecenteringDuration * m_fSwipeScrollingFactor;
						float fTargetScrolling = CurrentScrolling() + fScrollingDelta;
						iNewSelectedThumbIndex = ScrollingOffset2ThumbnailIndex(fTargetScrolling);

						StartRecentering(iNewSelectedThumbIndex);
					}

					m_bIsUserSwipePending = false;
					m_fSwipeMovement = 0.0f;
				}
				else
				{
					// Check how far we've scrolled since we started the input allow us always
					// go to next thumbnail even if the user only moved a bit through the next thumbnail
					float fScaledThumbnailSize = m_fCachedScaledRightMagnitude * m_fThumbnailSpacing;
					float fCurrentScrolling = CurrentScrolling();
					float fOffsetFromCurrentScrollingToWantedPosition = ThumbnailIndex2ScrollingOffset(m_iSelectedThumbnailIndex) - fCurrentScrolling;
					int  iThumbCenteringSign = (int)Mathf.Sign(fOffsetFromCurrentScrollingToWantedPosition);

					int iCurrertDistanceToOriginalThumb = m_iSelectedThumbnailIndex - m_iIndexScrollingStartedOn;
					int iOriginalThumbCenteringSign     = (int)Mathf.Sign(iCurrertDistanceToOriginalThumb);

					if (fScaledThumbnailSize > m_fMaxScrollingThresholdToNextThumbnail)
					{
						fScaledThumbnailSize = m_fMaxScrollingThresholdToNextThumbnail;
					}

					fScaledThumbnailSize *= 0.5f;
					
					if (fOffsetFromCurrentScrollingToWantedPosition != 0.0f &&
						Mathf.Abs(fOffsetFromCurrentScrollingToWantedPosition) >= fScaledThumbnailSize)
					{
						if (iCurrertDistanceToOriginalThumb == 0 ||
							iThumbCenteringSign == iOriginalThumbCenteringSign)
						{
							iNewSelectedThumbIndex += iThumbCenteringSign;
							iNewSelectedThumbIndex = Mathf.Clamp(iNewSelectedThumbIndex, 0, m_iThumbnailCount - 1);
						}
					}

					StartRecentering(iNewSelectedThumbIndex);
				}
			}
		}
	}

	/// <summary>
	/// Derives the selected index from the transform's actual position, so it follows drags and
	/// animations alike. Going from 2 to 4 selects 4 and flips 2 and 3 left. Going from 4 to 2
	/// selects 2 and flips 3 and 4 right. The handler gets the old and new thumbnails.
	/// </summary>
	private void UpdateGallery()
	{
		int   iPreviousSelectedThumbnailIndex   = m_iSelectedThumbnailIndex;
		float fCurrentScrollingOffset           = CurrentScrolling();
		m_iSelectedThumbnailIndex               = ScrollingOffset2ThumbnailIndex( fCurrentScrollingOffset );

		if( m_iSelectedThumbnailIndex != iPreviousSelectedThumbnailIndex )
		{
			UpdateSelectedThumb( m_iSelectedThumbnailIndex, false );
			if( iPreviousSelectedThumbnailIndex < m_iSelectedThumbnailIndex )
			{
				UpdateUnselectedThumbnails( iPreviousSelectedThumbnailIndex,
											m_iSelectedThumbnailIndex - 1,
											UniflowThumbnail.EThumbnailFlippingAnimation.Left,
											false);
			}
			else
			{
				UpdateUnselectedThumbnails( m_iSelectedThumbnailIndex + 1,
											iPreviousSelectedThumbnailIndex,
											UniflowThumbnail.EThumbnailFlippingAnimation.Right,
											false);
			}

			if( m_dOnSelectedThumbUpdateHandler != null )
			{
				m_dOnSelectedThumbUpdateHandler( this,
												 m_rThumbnails[iPreviousSelectedThumbnailIndex],
												 m_rThumbnails[m_iSelectedThumbnailIndex] );
			}
		}
	}

	/// <summary>
	/// Toggles zoom on the selected thumbnail, but only when no drag, snap or past-threshold press
	/// is active and ShouldZoom agrees. Either direction disables scrolling until PostZoomInSetup
	/// or PostZoomOutSetup runs. Zoom-in works out the camera-space pose the thumbnail flies to.
	/// Zoom-out restores the saved layout and sends the thumbnail back.
	/// </summary>
	public void SetupThumbnailZoom()
	{
		bool bShouldZoom = false;

		if( !m_bIsUserScrolling		&&
			!m_rUIEffectRecentring.isPlaying &&
			!m_bUserScrolledEnough )
		{
			bShouldZoom = ShouldZoom();
		}

		if( bShouldZoom )
		{
			if( m_rUIEffectRecentring.isPlaying )
			{
				StopRecentering();
			}
			
			m_bIsUserSwipePending = false;

			UniflowThumbnail rSelectedThumbnail = m_rThumbnails[m_iSelectedThumbnailIndex];
			if( !m_bZoomMode )
			{
				m_bZoomMode  = true;
				m_bCanScroll = false;

				m_rGalleryBackground.GetComponent<UniflowZoomBackground>().FadeIn();

				// Compute thumbnail world position regarding camera
				Camera  rCamera = myCamera;
				// Half extents of the prefab scaled like the gallery; the fit test below picks
				// width when the camera aspect is at most the scaled thumbnail ratio.
				float   fThumbnailHeight = m_rThumbnailPrefab.GetComponent<Renderer>().bounds.extents.y * m_rCachedTransform.localScale.y;
				float   fThumbnailWidth  = m_rThumbnailPrefab.GetComponent<Renderer>().bounds.extents.x * m_fThumbnailRatio * m_rCachedTransform.localScale.x;
				float   fThumbnailDistance;
				// If the camera aspect is smaller, we need to adjust to fit the width, otherwise we fit the height
				if( rCamera.aspect <= m_fThumbnailRatio * m_rCachedTransform.localScale.x)
				{
					fThumbnailDistance = UniflowUtils.DistanceToCameraFromFrustumWidth( rCamera, fThumbnailWidth );
				}
				else
				{
					fThumbnailDistance = UniflowUtils.DistanceToCameraFromFrustumHeight( rCamera, fThumbnailHeight );
				}
				m_f3ZoomModeWorldPosition = rCamera.transform.position + rCamera.transform.forward * fThumbnailDistance;
				// The camera rotation turned 180 degrees about its up axis, so the thumbnail's
				// face points back at the camera.
				m_oZoomModeWorldRotation  = Quaternion.AngleAxis( 180.0f, rCamera.transform.up ) * rCamera.transform.rotation;

				rSelectedThumbnail.ZoomIn( m_f3ZoomModeWorldPosition,
										   m_oZoomModeWorldRotation );

				if( m_dOnThumbZoomInEffectStartHandler != null )
				{
					m_dOnThumbZoomInEffectStartHandler( this, rSelectedThumbnail );
				}
			}
			else
			{
				m_bZoomMode  = false;
				m_bCanScroll = false; // Re allowed at the end of zoom effect, in PostZoomOutSetup

				// Restores the base position and spacing saved by PostZoomInSetup and recomputes
				// the offset, so the row returns to its unzoomed layout around the same index.
				m_f3BasePosition             = m_f3SavedLocalBasePosition;
				m_fThumbnailSpacing          = m_fSavedThumbnailSpacing;
				m_fScrollingOffset           = ThumbnailIndex2ScrollingOffset( m_iSelectedThumbnailIndex );

				m_rGalleryBackground.GetComponent<UniflowZoomBackground>().FadeOut();

				for( int iThumbIndex = 0; iThumbIndex < m_iThumbnailCount; ++iThumbIndex )
				{
					UniflowThumbnail rThumbnail       = m_rThumbnails[iThumbIndex];
					rThumbnail.Replace( ThumbnailLocalPositionFromIndex( iThumbIndex ) );

					rThumbnail.isZoomed = false;
				}

				UpdateUnselectedThumbnails( 0,
											m_iSelectedThumbnailIndex - 1,
											UniflowThumbnail.EThumbnailFlippingAnimation.Left,
											true );
				UpdateUnselectedThumbnails( m_iSelectedThumbnailIndex + 1,
											m_iThumbnailCount - 1,
											UniflowThumbnail.EThumbnailFlippingAnimation.Right,
											true );
				UpdateSelectedThumb( m_iSelectedThumbnailIndex, true );

				m_rCachedTransform.localRotation = m_oSavedLocalRotation;
				m_rCachedTransform.localPosition = CurrentGalleryLocalPosition();

				// Syncs the recentering effect with the restored pose so a later snap starts from
				// it.
				m_rUIEffectRecentring.startPosition          = m_f3BasePosition;
				m_rUIEffectRecentring.startRotation          = m_rCachedTransform.localRotation;
				m_rUIEffectRecentring.finalPositionOffset  = m_fScrollingOffset * localRight;
				// At the end of zoom effect, we restore gallery scroll state, in PostZoomOutSetup

				rSelectedThumbnail.ZoomOut( m_f3ZoomModeWorldPosition,
											m_oZoomModeWorldRotation );

				if( m_dOnThumbZoomOutEffectStartHandler != null )
				{
					m_dOnThumbZoomOutEffectStartHandler( this, rSelectedThumbnail );
				}
			}
		}
	}

	/// <summary>
	/// Finishes a zoom-in. It detaches the selected thumbnail, shifts the base position so that
	/// index's slot lands on the zoom pose, and turns the gallery to the thumbnail's facing. It
	/// then reattaches the thumbnail. Finally it respaces every thumbnail so neighbours sit just
	/// beside the zoomed one, flips them to the zoom pose and turns scrolling back on.
	/// </summary>
	public void PostZoomInSetup()
	{
		if( m_bZoomMode )
		{
			Camera  rCamera             = myCamera;
			UniflowThumbnail rSelectedThumbnail = m_rThumbnails[m_iSelectedThumbnailIndex];
			Transform rTransform = rSelectedThumbnail.transform;
			// Detached so moving and rotating the gallery below does not move the thumbnail that
			// is already at the zoom pose.
			rTransform.parent = null;

			m_f3SavedLocalBasePosition = m_f3BasePosition;
			m_oSavedLocalRotation      = m_rCachedTransform.localRotation;
			{
				Vector3 f3ZoomModeOffset = m_f3ZoomModeWorldPosition - ThumbnailWorldPositionFromIndex(m_iSelectedThumbnailIndex);
				if( m_rCachedTransform.parent != null )
				{
					m_f3BasePosition          += m_rCachedTransform.parent.InverseTransformDirection(f3ZoomModeOffset);
				}
				else
				{
					m_f3BasePosition          += f3ZoomModeOffset;
				}
				m_rCachedTransform.localRotation = Quaternion.AngleAxis( 180, rTransform.up ) * rTransform.localRotation;
				m_rCachedTransform.localPosition = CurrentGalleryLocalPosition();
			}
			rTransform.parent = m_rCachedTransform;

			// Change thumbnail spacing to ensure nice spacing between thumbnails in zoom mode
			m_fSavedThumbnailSpacing = m_fThumbnailSpacing;
			// We need to know if we need to fit the width or the height.
			// If the camera has a smaller aspect (horizontal fov smaller than vertical fov),
			//  we need to fit the thumbnail width (in screen space) on the gallery width.
			// Otherwise, we just fit the thumbnail height (in screen space) on the gallery height.
			if ( rCamera.aspect <= m_fThumbnailRatio * m_rCachedTransform.localScale.x )
			{
				// Width fit: the spacing equals one full thumbnail width, so neighbours touch edge
				// to edge.
				float fThumbnailHalfWidth = m_rThumbnailPrefab.GetComponent<Renderer>().bounds.extents.x * m_fThumbnailRatio;
				{
					m_fThumbnailSpacing = 2.0f * fThumbnailHalfWidth;
				}
			}
			else
			{
				float fHalfOpeningAngle = Mathf.Tan( UniflowUtils.HorizontalFOV( rCamera ) * 0.5f );
				float fThumbnailHeight = m_rThumbnailPrefab.GetComponent<Renderer>().bounds.extents.y * m_rCachedTransform.localScale.y;
				float fThumbnailDistance = UniflowUtils.DistanceToCameraFromFrustumHeight( rCamera, fThumbnailHeight );
				{
					// Height fit: the visible width at the thumbnail's distance, 2 * tan(half
					// horizontal FOV) * distance, turned into local spacing by dividing by
					// |scale.x|.
					m_fThumbnailSpacing = 2.0f * ( ( fHalfOpeningAngle * fThumbnailDistance ) / m_fCachedScaledRightMagnitude );
				}
			}

			m_fScrollingOffset = ThumbnailIndex2ScrollingOffset( m_iSelectedThumbnailIndex );
			for( int iThumbIndex = 0; iThumbIndex < m_iThumbnailCount; ++iThumbIndex )
			{
				UniflowThumbnail rThumbnail = m_rThumbnails[iThumbIndex];
				rThumbnail.Flip( UniflowThumbnail.EThumbnailFlippingAnimation.Zoom, true );
				rThumbnail.Replace( ThumbnailLocalPositionFromIndex( iThumbIndex ) );

				rThumbnail.isZoomed = true;
			}

			m_bCanScroll = true;

			m_rCachedTransform.localPosition = CurrentGalleryLocalPosition();

			m_rUIEffectRecentring.startPosition          = m_f3BasePosition;
			m_rUIEffectRecentring.startRotation          = m_rCachedTransform.localRotation;
			m_rUIEffectRecentring.finalPositionOffset  = m_fScrollingOffset * localRight;

			if( m_dOnThumbZoomInEffectEndHandler != null )
			{
				m_dOnThumbZoomInEffectEndHandler( this, rSelectedThumbnail );
			}
		}
	}

	/// <summary>
	/// Finishes a zoom-out, turning scrolling back on and raising the zoom-out end handler.
	/// </summary>
	public void PostZoomOutSetup()
	{
		m_bCanScroll = true;
		if( m_dOnThumbZoomOutEffectEndHandler != null )
		{
			m_dOnThumbZoomOutEffectEndHandler( this, m_rThumbnails[m_iSelectedThumbnailIndex] );
		}
	}

	/// <summary>
	/// Centres the background halfway between the first and last thumbnail, 0.1 further on Z, and
	/// gives it a width of ratio * count.
	/// </summary>
	private void ToggleGalleryBackground( bool a_bEnable )
	{
		if( a_bEnable )
		{
			Vector3 f3BackgroundPosition = ThumbnailLocalPositionFromIndex( m_iThumbnailCount - 1 ) * 0.5f;
			f3BackgroundPosition.z += 0.1f;
			Vector3 f3BackgroundScale = Vector3.one;
			f3BackgroundScale.x       = m_fThumbnailRatio * m_iThumbnailCount;

			m_rGalleryBackground.transform.localPosition  = f3BackgroundPosition;
			m_rGalleryBackground.transform.localScale     = f3BackgroundScale;

			m_rGalleryBackground.SetActive(true);
		}
		else m_rGalleryBackground.SetActive(false);
	}

	/// <summary>
	/// With no handler, zoom follows zoomThumbnailOnClick. With handlers, that flag is ignored:
	/// every handler is called, even after one says false, and all must return true.
	/// </summary>
	private bool ShouldZoom()
	{
		bool bShouldZoom = zoomThumbnailOnClick;
		if( m_dOnThumbClickEventHandler != null )
		{
			bShouldZoom = true;
			UniflowThumbnail rClickedThumbnail = m_rThumbnails[m_iSelectedThumbnailIndex];
			foreach(OnThumbnailClickEvent dOnThumbnailClickEvent in m_dOnThumbClickEventHandler.GetInvocationList())
			{
				bool bEventIsValid  = dOnThumbnailClickEvent( this, rClickedThumbnail );
				bShouldZoom        &= bEventIsValid;
			}
		}

		return bShouldZoom;
	}

	/// <summary>
	/// Default snap: the standard duration with EaseOutCirc.
	/// </summary>
	private void StartRecentering( int a_iThumbnailIndex )
	{
		StartRecentering( a_iThumbnailIndex, m_fRecenteringDuration, gkInterpolate.EaseType.EaseOutCirc );
	}

	private void StartRecentering( int                 a_iThumbnailIndex,
								   float               a_fRecenteringDuration,
								   gkInterpolate.EaseType a_eEasing )
	{
		// If ShouldRecenter says no, no effect starts, but the pending flag is still cleared below
		// so the release is not retried.
		if( ShouldRecenter( a_iThumbnailIndex ) )
		{
			// When a snap is already running, its reached position is saved first so the new one
			// starts from there.
			if( m_rUIEffectRecentring.isPlaying )
			{
				m_fScrollingOffset = CurrentScrolling();
			}
			// m_fScrollingOffset is not set to the target here; EndOfRecenteringEffect reads the
			// final position back from the transform.
			float fRecenteringOffset = ThumbnailIndex2ScrollingOffset( a_iThumbnailIndex );

			m_rUIEffectRecentring.Pause();
			m_rUIEffectRecentring.time					= m_rUIEffectRecentring.duration;
			m_rUIEffectRecentring.finalPositionOffset   = m_fScrollingOffset * localRight;
			m_rUIEffectRecentring.time					= m_rUIEffectRecentring.duration;
			m_rUIEffectRecentring.finalPositionOffset   = fRecenteringOffset * localRight;
			m_rUIEffectRecentring.duration              = a_fRecenteringDuration;
			m_rUIEffectRecentring.easing                = a_eEasing;
			m_rUIEffectRecentring.Restart();

			if( m_dOnRecenteringEffectStartHandler != null )
			{
				m_dOnRecenteringEffectStartHandler( this, m_rThumbnails[m_iSelectedThumbnailIndex], m_rThumbnails[a_iThumbnailIndex] );
			}
		}

		m_bIsRecenteringPending = false;
	}

	/// <summary>
	/// Freezes a snap where it is, keeping that spot as the offset, and raises the end handler.
	/// </summary>
	private void StopRecentering()
	{
		m_fScrollingOffset = CurrentScrolling();
		m_rUIEffectRecentring.Pause();

		m_bIsRecenteringPending = false;
		if( m_dOnRecenteringEffectEndHandler != null )
		{
			m_dOnRecenteringEffectEndHandler( this, m_rThumbnails[m_iSelectedThumbnailIndex] );
		}
	}

	/// <summary>
	/// Subscribed in Awake. It keeps the offset equal to where the snap ended and lets the sparkle
	/// emit only while the featured slot is selected.
	/// </summary>
	private void EndOfRecenteringEffect( bool a_bEffectPlayedForward )
	{
		m_bIsRecenteringPending = false;
		m_fScrollingOffset = CurrentScrolling();
		if( m_dOnRecenteringEffectEndHandler != null )
		{
			m_dOnRecenteringEffectEndHandler( this, m_rThumbnails[m_iSelectedThumbnailIndex] );
		}

		if (_sparkle != null) {
			_sparkle.enableEmission = selectedThumbnail == galleryModuleIndex;
		}
	}

	/// <summary>
	/// Every handler is called and all must return true; with none, recentering always proceeds.
	/// </summary>
	private bool ShouldRecenter( int a_iThumbnailIndex )
	{
		bool bShouldRecenter = true;
		if( m_dOnRecenteringEventHandler != null )
		{
			UniflowThumbnail rSelectedThumbnail = m_rThumbnails[m_iSelectedThumbnailIndex];
			UniflowThumbnail rRecenterToThumbnail  = m_rThumbnails[a_iThumbnailIndex];
			foreach(OnRecenteringEvent dOnRecenteringEvent in m_dOnRecenteringEventHandler.GetInvocationList())
			{
				bool bEventIsValid  = dOnRecenteringEvent( this, rSelectedThumbnail, rRecenterToThumbnail );
				bShouldRecenter    &= bEventIsValid;
			}
		}
		return bShouldRecenter;
	}

	/// Return the current thumbnail index expressed as a decimal number
	private float CurrentThumbnailFloatIndex()
	{
		float fCurrentScrolling = CurrentScrolling();
		float fWidth            = -m_fThumbnailSpacing * m_fCachedScaledRightMagnitude;

		return fCurrentScrolling / fWidth;
	}

	private Vector3 ThumbnailLocalPositionFromIndex( int a_iThumbnailIndex )
	{
		// Index 3 with spacing 0.35 gives (1.05, 0, 0) in gallery space; the gallery moves the
		// opposite way to centre it.
		return ( ( a_iThumbnailIndex * m_fThumbnailSpacing ) * Vector3.right );
	}

	private Vector3 ThumbnailWorldPositionFromIndex( int a_iThumbnailIndex )
	{
		return m_rCachedTransform.localToWorldMatrix.MultiplyPoint(ThumbnailLocalPositionFromIndex( a_iThumbnailIndex ) );
	}

	/// Compute the gallery local position from the current scrolling offset
	private Vector3 CurrentGalleryLocalPosition()
	{
		return m_f3BasePosition + ( m_fScrollingOffset * localRight );
	}

	/// Compute which current thumbnail is the closest to the current scrolling
	/// This is done by getting an integer value from the real index, using a floor or a ceiling operation
	private int ScrollingOffset2ThumbnailIndex( float a_fScrollingOffset )
	{
		if( a_fScrollingOffset < 0.0f )
		{
			float fWidth = -m_fThumbnailSpacing * m_fCachedScaledRightMagnitude;

			// Compute max thumbnail index regarding the gallery length (maximum scrolling offset)
			return Mathf.Clamp(Mathf.FloorToInt( (a_fScrollingOffset + ( fWidth * 0.5f ) ) / fWidth), 0, m_iThumbnailCount - 1);
		}

		return 0;
	}
	/// Compute the scrolling offset from the thumbnail index
	private float ThumbnailIndex2ScrollingOffset( int a_iThumbnailIndex )
	{
		// Index 2 with spacing 0.35 and scale 1 gives -0.7.
		return ( -a_iThumbnailIndex * m_fThumbnailSpacing ) * m_fCachedScaledRightMagnitude;
	}

	/// Computes the current scrolling offset depending on the gallery layout (ex: we don't scroll in Y while in "Horizontal" mode)
	private float CurrentScrolling()
	{
		// The result is clamped to zero or below, so a row pushed past the first thumbnail still
		// reads as offset 0.
		Vector3 oScrollingVector = m_rCachedTransform.localPosition - m_f3BasePosition;

		// Gallery can only goes to the left
		return Mathf.Clamp( Vector3.Dot(localRight, oScrollingVector), float.NegativeInfinity, 0.0f);
	}

	// Display gizmos to display gallery's input space
	private void OnDrawGizmos()
	{
		// Requires myCamera to be assigned, even in the editor. Green lines mark the input band
		// and a red wire box marks the gallery's frame.
		Camera  rCamera			= myCamera;
		Vector3 f3GalleryCenter = transform.position;
		Vector3 f3GalleryRight	= transform.right;
		Vector3 f3GalleryUp		= transform.up;
		Vector3 f3CameraVector	= f3GalleryCenter - rCamera.transform.position;

		Vector3 f3InputLinePos	= f3GalleryCenter + Vector3.Project(-f3CameraVector, f3GalleryRight);
		Vector3 f3InputDir = Vector3.Cross(f3GalleryRight, f3CameraVector);
		f3InputDir		= f3InputDir.normalized;
		Vector3 f3InputSense0	= f3InputLinePos + m_fPlaneColliderHalfSize * f3InputDir;
		Vector3 f3InputSense1	= f3InputLinePos - m_fPlaneColliderHalfSize * f3InputDir;

		Gizmos.color = Color.green;
		Gizmos.DrawLine( f3InputSense1 - 5.0f * f3GalleryRight, f3InputSense1 + 5.0f * f3GalleryRight );
		Gizmos.DrawLine( f3InputSense0 - 5.0f * f3GalleryRight, f3InputSense0 + 5.0f * f3GalleryRight );

		Vector3 cubeScale = transform.localScale;
		cubeScale.x *= m_fThumbnailRatio;
		cubeScale.y *= 1.0f;
		cubeScale.z *= 0.1f;
		Gizmos.matrix = transform.localToWorldMatrix;
		Gizmos.color = Color.red;
		Gizmos.DrawWireCube( Vector3.zero, cubeScale );
	}

	/// Adds a texture to photoList, creates its thumbnail and refreshes the gallery
	public void AddNewItem(Texture2D texture)
	{
		this.photoList.Add (texture);

		m_iThumbnailCount++;
		AddThumbnailToGallery( m_rThumbnailPrefab,
							   m_iThumbnailCount - 1 );
		StartGalleryUpdate ();
	}

	public void ChangeThumbnailTexture(int index, Texture2D newTexture)
	{
		// Changes the renderer's own material texture; the zoom material copy made in
		// AddThumbnailToGallery keeps its original texture.
		this.m_rThumbnails [index].GetComponent<Renderer> ().material.mainTexture = newTexture;
	}

	/// <summary>
	/// Does what Start does, using m_iSelectedThumbnailAtStart instead of DesignManager's index. It
	/// then runs one input pass like LateUpdate, without the popup raycast or the wheel.
	/// </summary>
	public void StartGalleryUpdate()
	{
		//reset all param of Uniflow
		m_f3PreviousInputPosition = DesktopInputManager.Instance.LastMousePosition;
		m_iSelectedThumbnailIndex = m_iSelectedThumbnailAtStart;
		m_fScrollingOffset = ThumbnailIndex2ScrollingOffset( m_iSelectedThumbnailIndex );
		UpdateUnselectedThumbnails(	0,
									m_iSelectedThumbnailIndex - 1,
									UniflowThumbnail.EThumbnailFlippingAnimation.Left,
									true );
		UpdateUnselectedThumbnails(	m_iSelectedThumbnailIndex + 1,
									m_iThumbnailCount - 1,
									UniflowThumbnail.EThumbnailFlippingAnimation.Right,
									true );

		UpdateSelectedThumb( m_iSelectedThumbnailIndex, true );
		m_rCachedTransform.localPosition = CurrentGalleryLocalPosition();

		Vector3 oInputPosition = Vector3.zero;
		Vector3 oInputMovement = Vector3.zero;

		if( DesktopInputManager.Instance.isMouse1Down )
		{
			if( !m_bUserInput )
			{
				m_f3FirstInputPosition		= DesktopInputManager.Instance.LastMousePosition;
				m_f3PreviousInputPosition	= DesktopInputManager.Instance.LastMousePosition;
			}

			m_bUserInput = true;

			oInputPosition = DesktopInputManager.Instance.LastMousePosition;
			oInputMovement = oInputPosition - m_f3PreviousInputPosition;
		}
		else
		{
			m_bUserInput = false;
		}

		m_f3PreviousInputPosition = DesktopInputManager.Instance.LastMousePosition;

		float fScrolling = ManageInputScrolling( oInputPosition, oInputMovement, m_bUserInput );
		ScrollGallery( fScrolling );

		UpdateGallery();
	}

	/// change selectedThumb index without any Effect
	public void ForceChangeSelectedIndex(int index)
	{
		m_iSelectedThumbnailIndex = index;
	}
}
