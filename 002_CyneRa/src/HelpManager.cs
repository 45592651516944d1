/*
 * Plays help, challenge, competition, arbitrary-URL and recorded videos, and switches a flashing
 * "help mode" on the scene's help buttons. PlayMovie (by title from the videos array) and
 * PlayMovieFromUrl build or look up a ShortVideo and pass it to StartPlayVideo, which picks a
 * panel and starts the PlayVideo coroutine. Recorded videos open from a path on
 * avProMovieForCaptures; every other type streams a URL on avProMovie. Both players report to
 * OnVideoEvent, which drives the loading indicator, the play/pause icons, one retry after an error
 * and the auto-close at the end of curriculum video challenges. _currentMovie decides which player
 * the playback controls act on, so StartPlayVideo must run before ToggleVideoPlayback, the scroll
 * handlers or the end handlers. _requestInProgress and _cancelRequest let a new request or a close
 * cut short a load that is still pending.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using SmartLocalization;
using RenderHeads.Media.AVProVideo;
using UnityEngine.Events;

public class HelpManager : MonoBehaviour
{

	/// <summary>
	/// Assigned in Awake, so it refers to whichever instance ran Awake last.
	/// </summary>
	public static HelpManager Instance;
	// Check if the video should be playing or we've paused it externally from the system.
	public bool shouldBePlayingVideo;
	/// <summary>
	/// Sprites that flash in help mode; null entries are skipped wherever the list is read.
	/// </summary>
	public List<UISprite> validHelpButtons = new List<UISprite>();
	/// <summary>
	/// Only the TweenColor components this class attached, so leaving help mode destroys these and
	/// no others.
	/// </summary>
	List<TweenColor> _tweenColours = new List<TweenColor>();
	// videos on the web server use `mp4`
	string _extension = ".mp4";
	// We need to know if we're busy loading a video, and allows us to cancel.
	bool _cancelRequest = false;
	/// <summary>
	/// True while a streaming PlayVideo is between choosing its URL and opening it; StartPlayVideo
	/// and CloseMoviePanel set _cancelRequest if they see it.
	/// </summary>
	bool _requestInProgress = false;
	public bool helping;
	public GameObject overlay;
	public GameObject currentMoviePanel;
	public MediaPlayer avProMovie;
	public MediaPlayer avProMovieForCaptures;
	/// <summary>
	/// Address given to the most recent open call. The Started event clears it, so a non-empty
	/// value means a load has not started yet, and it is what the Error handler retries.
	/// </summary>
	string loadingUrl = "";
	// The address of the video that last started playing, kept after loadingUrl is cleared.
	string _startedUrl = "";
	public GameObject avProVideoTexture;
	public UITexture avProVideoTextureForCaptures;
	public GameObject backgroundSprite;
	public ShortVideo[] videos;
	/// <summary>
	/// Null until the first StartPlayVideo; Update does nothing while it is null.
	/// </summary>
	public ShortVideo _currentMovie = null;
	bool resizedReplayBtn = false;
	public Color[] flashColours;
	public GameObject dropShadowObject;
	public GameObject playButtonPlayIcon;
	public GameObject playButtonPauseIcon;
	public UIScrollBar videoScrollBar;
	public UILabel labelTime;
	public GameObject loadingIndicator;
	public UIButtonSelectable muteButton;
	public GameObject movieCapturePanel;
	public GameObject movieTexturePanel;
	public UITexture movieCaptureTexture;
	public GameObject captureReplayButton;
	public GameObject replayButton;
	public GameObject replayBg;
	/// <summary>
	/// Last value OnVideoPlaying wrote to the scroll bar; OnVideoScrollChanged compares against it
	/// so progress updates are not treated as user seeks.
	/// </summary>
	float _setVideoSeekSliderValue;
	/// <summary>
	/// Time.time at StartPlayVideo; CloseMoviePanel subtracts it to get the seconds watched.
	/// </summary>
	float _playbackStartTime;
	/// <summary>
	/// Error retries for the current load; reset in PlayVideo so each video gets one retry.
	/// </summary>
	int attempts;
	/// <summary>
	/// Raised only around the CloseMoviePanel call in OnVideoEnd, so a nested OnVideoEnd during
	/// that call skips the close.
	/// </summary>
	bool _videoEnding;
	public UIButtonSelectable coloursHelpButton;

	public GameObject[] disableObjectsNonStandalone;
	public List<UIButtonSelectable> selectableHelpButtons;

	public List<UIButton> helpButtons;

	/// <summary>
	/// The NGUI EventDelegate targets PlayMovie by its string name with the argument "Colours", so
	/// the method name must stay as it is. The mute state is read from the same PlayerPrefs key (1
	/// = muted) that MuteVideo and UnMuteVideo write, and is applied only to the streaming player.
	/// </summary>
	void Awake()
	{
		Instance = this;
		currentMoviePanel = movieTexturePanel;

		EventDelegate myDelegate = new EventDelegate(this, "PlayMovie");
		myDelegate.parameters[0].value = "Colours";
		EventDelegate.Set(coloursHelpButton.onClickWhenSelecting, myDelegate);

		avProMovie.Events.AddListener(OnVideoEvent);
		avProMovieForCaptures.Events.AddListener(OnVideoEvent);

		bool isMuted = PlayerPrefs.GetInt("videoMuted", 0) == 1;
		avProMovie.m_Muted = isMuted;
		muteButton.ChangeSelection(isMuted);
	}

	/// <summary>
	/// OnVideoPlaying picks its player from _currentMovie, so a playing state on either player
	/// triggers the same progress update.
	/// </summary>
	void Update()
	{
		if (currentMoviePanel.activeSelf && _currentMovie != null)
		{
			// If playing, track the playhead
			if (avProMovie.Control != null && avProMovie.Control.IsPlaying())
			{
				OnVideoPlaying();
			}

			if (avProMovieForCaptures.Control != null && avProMovieForCaptures.Control.IsPlaying())
			{
				OnVideoPlaying();
			}
		}
	}

	/// <summary>
	/// Exact, case-sensitive match on title; the first match wins, and null comes back when nothing
	/// matches.
	/// </summary>
	ShortVideo GetVideoByName(string movieName)
	{
		foreach (ShortVideo video in videos)
		{
			if (video.title == movieName)
			{
				return video;
			}
		}

		return null;
	}

	/// <summary>
	/// Wraps any URL in a ShortVideo whose final type is Url, taking the title from the last '/'
	/// segment minus the extension. Example: ".../clips/intro.mp4" splits to "intro.mp4", the
	/// extension is ".mp4", so the title is "intro".
	/// </summary>
	public void PlayMovieFromUrl(string url, bool useOverlay)
	{
		HomeMenu.Instance.overlay.SetActive(true);

		overlay.SetActive(useOverlay);
		ShortVideo urlVideo = new ShortVideo();
		urlVideo.localFile = false;
		urlVideo.videoType = EnuVideoType.Other;
		urlVideo.path = url;
		urlVideo.extension = System.IO.Path.GetExtension(url);
		urlVideo.videoType = EnuVideoType.Url;

		// take the name from the url...
		string[] names = url.Split('/');
		if (names.Length > 0)
		{
			urlVideo.title = string.IsNullOrEmpty(urlVideo.extension) ? names[names.Length - 1] : names[names.Length - 1].Replace(urlVideo.extension, "");
		}

		AnalyticsManager.Instance.LogEvent("Video:Play:" + urlVideo.title);
		SocialManager.Instance.HitFunnelEvent("Video:Play:" + urlVideo.title);
		StartPlayVideo(urlVideo);
	}

	/// <summary>
	/// Only "challenge" and "competition" get their own analytics label; any other title, such as
	/// "Colours", logs "Video:Play:HelpVideo".
	/// </summary>
	public void PlayMovie(string movie_to_play)
	{
		string analyticsMessage = "Help";
		if (movie_to_play == "challenge")
		{
			analyticsMessage = "Challenge";
		}
		else if (movie_to_play == "competition")
		{
			analyticsMessage = "Competition";
		}

		AnalyticsManager.Instance.LogEvent("Video:Play:" + analyticsMessage + "Video");
		SocialManager.Instance.HitFunnelEvent("Video:Play:" + analyticsMessage + "Video");
		HomeMenu.Instance.overlay.SetActive(true);

		ShortVideo movieToLog = GetVideoByName(movie_to_play);
		StartPlayVideo(movieToLog);
	}

	/// <summary>
	/// Recorded videos switch to the capture panel without activating it here. Every other type
	/// shows the texture panel, resets the progress UI and leaves help mode so the flashing stops
	/// during playback. The overlay is shown for Challenge, Competition, Other and Recorded unless
	/// the shape editor is on.
	/// </summary>
	public void StartPlayVideo(ShortVideo video)
	{
		if (video.videoType == EnuVideoType.Recorded)
		{
			currentMoviePanel = movieCapturePanel;
		}
		else
		{
			currentMoviePanel = movieTexturePanel;
			currentMoviePanel.SetActive(true);
			videoScrollBar.value = 0;
			labelTime.text = "00:00 / 00:00";

			if (helping)
			{
				OnHelpButtonClicked();
			}
		}

		string title = string.Empty;
		if (video.videoType == EnuVideoType.Challenge || video.videoType == EnuVideoType.Competition || video.videoType == EnuVideoType.Other || (video.videoType == EnuVideoType.Recorded))
		{
			title = video.title;
			if (!ShapeManager.Instance.isEditorEnabled)
			{
				overlay.SetActive(true);
			}
		}
		else
		{
			title = LanguageManager.Instance.GetTextValue("Title" + video.title);
		}

		if (string.IsNullOrEmpty(title))
		{
			title = video.title;
		}

		// A load still in progress is flagged, and the new PlayVideo waits in its first loop until
		// the old coroutine clears the flag.
		if (_requestInProgress)
		{
			_cancelRequest = true;
		}

		_currentMovie = video;
		_playbackStartTime = Time.time;

		StartCoroutine(PlayVideo());
	}

	/// <summary>
	/// Waits while an earlier load is being cancelled, then branches: recorded files open at once,
	/// streaming needs an internet connection, and offline streaming shows a popup and closes the
	/// panel.
	/// </summary>
	IEnumerator PlayVideo()
	{
		shouldBePlayingVideo = true;
		attempts = 0;
		while (_cancelRequest)
		{
			yield return null;
		}

		if (_currentMovie.videoType == EnuVideoType.Recorded)
		{

			// As we get an update event on the MediaPlayer before it actually snaps to the new start frame, we have to wait a few frames to ensure this doesn't happen.
			yield return null;
			yield return null;

			if (
					avProMovieForCaptures.Control != null &&
					avProMovieForCaptures.Control.IsPlaying()
				)
			{
				avProMovieForCaptures.Stop();
			}

			// Video not changing frames such as recorded videos seem to miss MODE_NEW_FRAME messages bc they have no frames changing
			//  This triggers a MODE_UPDATE event, however when we start we're on frame 0, no update is generated. So wait for a frame.
			yield return null;
			yield return null;

			// Stored before opening so the Started event records it and an Error can retry the
			// same path.
			loadingUrl = _currentMovie.path;
			avProMovieForCaptures.OpenVideoFromFile(MediaPlayer.FileLocation.AbsolutePathOrURL, _currentMovie.path, true);


			if (resizedReplayBtn == false)
			{
				resizedReplayBtn = true;
			}
		}
		else if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			_requestInProgress = true;

			// Other and Url use the stored path, Challenge uses the last clicked challenge's url,
			// Competition uses the current competition's video URL, and everything else is built
			// from the server, e.g. title "Colours" gives server + "/videos/Colours.mp4".
			string url = (_currentMovie.videoType == EnuVideoType.Other || _currentMovie.videoType == EnuVideoType.Url) ? _currentMovie.path :
				(_currentMovie.videoType == EnuVideoType.Challenge ? ChallengeManager.Instance.lastClickedChallenge.url :
				(_currentMovie.videoType == EnuVideoType.Competition ? Competition.Instance.currentCompetitionDetails.videoUrl :
				SocialManager.Instance.activeWebServerAddress + "/videos/" + _currentMovie.title + _extension));

			if (BestHTTP.HTTPRequest.IgnoreHTTPS)
			{
				url = url.Replace("https", "http");
			}

			// The texture stays hidden until FirstFrameReady reaches OnVideoPlayerReady.
			avProVideoTexture.SetActive(false);
			loadingIndicator.SetActive(true);

			if (!_cancelRequest)
			{

				if (avProMovie.Control != null)
				{
					avProMovie.Stop();
				}

				// Waits up to 10 seconds of game time for CanPlay, stopping the player each frame,
				// and leaves early if Control becomes null. After a timeout the open is still
				// attempted.
				float start = Time.time;
				float timeout = 10;
				while (avProMovie.Control != null && (avProMovie.Control.CanPlay() == false && Time.time - start < timeout))
				{
					yield return null;
					avProMovie.Stop();
				}

				loadingUrl = url;
				// Checked again because a cancel may have been flagged during the wait above.
				if (!_cancelRequest)
				{
					avProMovie.OpenVideoFromFile(MediaPlayer.FileLocation.AbsolutePathOrURL, url, true);
				}

				if (resizedReplayBtn == false)
				{
					resizedReplayBtn = true;
				}
			}

			// Clearing both flags here releases any newer PlayVideo that is waiting in its loop.
			_requestInProgress = false;
			_cancelRequest = false;
		}
		else
		{
			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionRequiredTitle"), lm.GetTextValue("PopupContentOfflineVideo"), lm.GetTextValue("ButtonOk"));
			CloseMoviePanel();
		}
	}


	
	/// <summary>
	/// Toggles help mode. Entering adds a colour tweener to each listed sprite (skipping Shear
	/// buttons in Gears designs); if none is visible it shows a message and calls itself again,
	/// which removes the tweeners it just added. The colours help button appears only while the 3D
	/// slide panel is in. Leaving destroys the tweeners and restores each sprite's resting colour
	/// and scale.
	/// </summary>
	public void OnHelpButtonClicked()
	{
		helping = !helping;

		AnalyticsManager.Instance.LogEvent("Shaper:Button:Help", helping ? 1 : 0);

		if (helping)
		{
			bool visibleButtons = false;
			foreach (UISprite validButton in validHelpButtons)
			{
				if (!validButton) continue;
				if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears)
				{ // Hide Gears Shear button while tutorial in effect
					if (validButton.transform.parent.name.Contains("Shear"))
					{
						continue;
					}
				}
				if (validButton.isVisible) visibleButtons = true;

				_tweenColours.Add(AttachColourTweener(validButton.gameObject));
			}

			if (!visibleButtons)
			{
				ShapeManager.Instance.ShowMessageAtTop("There are no valid help buttons here", "");
				OnHelpButtonClicked();
			}
			else
			{
				if (ReferenceManagerStart.Instance.slidePanel3D.isSlideIn)
				{
					coloursHelpButton.gameObject.SetActive(true);
				}
			}
		}
		else
		{
			// Destroys from the last index down to 0, then clears the list.
			for (int i = _tweenColours.Count; i > 0; i--)
			{
				Destroy(_tweenColours[i - 1]);
			}

			_tweenColours.Clear();

			foreach (UISprite helpButton in validHelpButtons)
			{
				if (!helpButton) continue;
				if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears)
				{ // Hide Gears Shear button while tutorial in effect
					if (helpButton.transform.parent.name.Contains("Shear"))
					{
						continue;
					}
				}
				// Manipulation controls are white
				if (IsManipulationControl(helpButton))
				{
					helpButton.color = Color.white;
				}
				else
				{ // Sprites inside selectable buttons keep their own colours.
					// These sprites are recoloured by UpdateColor in the loop below.
					if (helpButton.transform.parent != null && helpButton.transform.parent.GetComponent<UIButtonSelectable>() != null && selectableHelpButtons.Contains(helpButton.transform.parent.GetComponent<UIButtonSelectable>()))
					{
						continue;
					}

					if (helpButton.transform.parent.name == "Button - draw")
					{
						helpButton.color = Colours.Instance.brightBlue;
					}
					else if (helpButton.transform.parent.name == "Button - text")
					{
						helpButton.color = Colours.Instance.sunny;
					}
					else
					{
						helpButton.color = Color.white;
					}
				}
				helpButton.gameObject.transform.localScale = Vector3.one;
			}

			foreach (UIButtonSelectable b in selectableHelpButtons)
			{
				b.UpdateColor(true, true);
			}

			coloursHelpButton.gameObject.SetActive(false);
			coloursHelpButton.gameObject.transform.localScale = Vector3.one;
		}
	}

	// update valid buttons with a call to this method
	public void UpdateValidHelpButtons()
	{
		foreach (UISprite validButton in validHelpButtons)
		{
			if (!validButton) continue;
			if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears)
			{ // Hide Gears Shear button while tutorial in effect
				if (validButton.transform.parent.name.Contains("Shear"))
				{
					continue;
				}
			}

			bool result = false;
			TweenColor[] matches = validButton.GetComponents<TweenColor>();

			foreach(TweenColor match in matches)
			{
				if (_tweenColours.Contains(match))
				{
					result = true;
				}
			}

			if (!result)
			{
				_tweenColours.Add(AttachColourTweener(validButton.gameObject));
			}
		}
	}

	/// <summary>
	/// Reports the view only when the panel is open and the device is online. The watch time is
	/// truncated to whole seconds (12.7 becomes 12), and the id is the competition or challenge id,
	/// or 0 otherwise. A scroll value above 0.9, meaning more than 90% watched, counts as finished.
	/// </summary>
	public void CloseMoviePanel()
	{
		if (currentMoviePanel.activeSelf && SocialManager.Instance.m_bIsConnectedToInternet)
		{
			int watchTime = (int)(Time.time - _playbackStartTime);
			SocialManager.Instance.UserPlayedVideo(
				_currentMovie.videoType.ToString().ToLower(), // challenge, competition
				(_currentMovie.videoType == EnuVideoType.Competition ? Competition.Instance.currentCompetitionDetails.id : (_currentMovie.videoType == EnuVideoType.Challenge ? ChallengeManager.Instance.lastClickedChallenge.id : 0)),
				watchTime,
				null);

			AnalyticsManager.Instance.LogEvent("Video:" + _currentMovie.title + ":" + watchTime);
			// An int formatted with "F1" always ends in ".0", e.g. "12.0".
			SocialManager.Instance.HitFunnelEvent("Video:Close:" + _currentMovie.title, watchTime.ToString("F1"));
			if (ChallengeManager.Instance.currentLocation == ChallengeManager.ChallengeLocation.videoRoom)
			{
				if (videoScrollBar.value > 0.9f)
				{
					TODOList.Instance.DidTask(TODOList.Objective.WatchVideo, 1);
				}
			}
		}



		currentMoviePanel.SetActive(false);
		overlay.SetActive(false);
		HomeMenu.Instance.overlay.SetActive(false);

		if (helping)
		{
			OnHelpButtonClicked();
		}

		if (_requestInProgress)
		{
			AnalyticsManager.Instance.LogEvent("Video:Player:CancelBeforeLoad");
			_cancelRequest = true;
		}


		// Challenge-related
		if (ChallengeManager.Instance.activeChallenge != null &&
			ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.video  && ChallengeManager.Instance.currentLoadedChallenges == ChallengeManager.ChallengeLocation.curriculumChallenges)
		{
			if (videoScrollBar.value > 0.9f)
			{
				int challengeID = ChallengeManager.Instance.activeChallenge.id;
				ChallengeManager.Instance.CompleteActiveChallenge();
				ChallengeManager.Instance.CenterOnChallengeObject(challengeID);
			}
			else
			{
				// Only display watch more message when challenge is not already complete
				if (ChallengeManager.Instance.activeChallenge.Status != "complete")
				{
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupWatchMoreTitle"), lm.GetTextValue("PopupWatchMoreBody"), lm.GetTextValue("ButtonOk"));
				}
				// Clearing the active challenge means a later OnVideoEnd or error no longer treats
				// this video as a challenge.
				ChallengeManager.Instance.activeChallenge = null;
			}
		}
	}

	/// <summary>
	/// Needs at least two flashColours; the tweener ping-pongs between entries 0 and 1.
	/// </summary>
	TweenColor AttachColourTweener(GameObject obj)
	{
		TweenColor tweener = obj.gameObject.AddComponent<TweenColor>();
		tweener.from = flashColours[0];
		tweener.to = flashColours[1];
		tweener.style = UITweener.Style.PingPong;
		return tweener;
	}

	/// <summary>
	/// Pulses between normal scale and 110%.
	/// </summary>
	public TweenScale AttachScaleTweener(GameObject obj)
	{
		TweenScale tweener = obj.gameObject.AddComponent<TweenScale>();
		tweener.from = Vector3.one;
		tweener.to = Vector3.one * 1.1f;
		tweener.style = UITweener.Style.PingPong;
		return tweener;
	}

	private bool IsManipulationControl(UISprite sprite)
	{
		return sprite != null && sprite.transform.parent.tag == "ManipulationControls";
	}

	/// <summary>
	/// Flips the intended state, always pauses, then plays again only when play is now intended.
	/// The icons show the intended state, not what the player reports.
	/// </summary>
	public void ToggleVideoPlayback()
	{

		shouldBePlayingVideo = !shouldBePlayingVideo;

		bool wasPlaying = false;

		var mover = (_currentMovie.videoType == EnuVideoType.Recorded) ? avProMovieForCaptures : avProMovie;

		wasPlaying = (mover.Control != null && mover.Control.IsPlaying());
		mover.Pause();

		if (shouldBePlayingVideo)
		{
			Debug.Log("_avProMovie: " + (mover == null ? "NULL" : "non null") + ". control: " + (mover == null || mover.Control == null ? "NULL" : "Not null"));

			if (mover != null && mover.Control != null)
			{
				// If we try to play a video that has already completed
				//  previously, it will not ever play again.
				if (mover.Control.IsFinished())
				{
					mover.Control.Rewind();
				}
				mover.Play();
			}
		}

		Debug.Log("ToggleVideoPlayback shouldBePlayingVideo (after toggle) " + shouldBePlayingVideo + " wasPlaying (before toggle) " + wasPlaying);

		// HOPEFULLY, this should solve problem when pausing video when you select delete video
		CompleteStepsHandler.Instance.deleteVideoWarningObject.SetActive(false);

		playButtonPlayIcon.SetActive(!shouldBePlayingVideo);
		playButtonPauseIcon.SetActive(shouldBePlayingVideo);
	}

	/// <summary>
	/// Only the streaming player is muted, and the choice is saved for Awake.
	/// </summary>
	public void MuteVideo()
	{
		avProMovie.Control.MuteAudio(true);
		avProMovie.m_Muted = true;
		PlayerPrefs.SetInt("videoMuted", 1);
	}

	public void UnMuteVideo()
	{
		avProMovie.Control.MuteAudio(false);
		avProMovie.m_Muted = false;
		PlayerPrefs.SetInt("videoMuted", 0);
	}

	/// <summary>
	/// Example: t = 30000 ms and d = 120000 ms give slider 0.25 and label "00:30/02:00". Nothing
	/// happens while the duration is unknown (0) or the player is paused.
	/// </summary>
	public void OnVideoPlaying()
	{
		var mover = (_currentMovie.videoType == EnuVideoType.Recorded) ? avProMovieForCaptures : avProMovie;

		if (mover.Info != null && mover.Info.GetDurationMs() > 0 &&
			mover.Control != null && mover.Control.IsPlaying())
		{
			float t = mover.Control.GetCurrentTimeMs();
			float d = mover.Info.GetDurationMs();
			_setVideoSeekSliderValue = Mathf.Clamp(t / d, 0, 1);

			videoScrollBar.value = _setVideoSeekSliderValue;

			if (!float.IsNaN(t) && !float.IsNaN(d))
			{
				System.TimeSpan f = System.TimeSpan.FromMilliseconds(t);
				System.TimeSpan g = System.TimeSpan.FromMilliseconds(d);

				labelTime.text =
					f.Minutes.ToString("00") + ":" + f.Seconds.ToString("00") + "/" +
					g.Minutes.ToString("00") + ":" + g.Seconds.ToString("00");
			}
		}
	}

	/// <summary>
	/// Seeks to value × duration, e.g. 0.5 of 120000 ms goes to 60000 ms. A value equal to the last
	/// one OnVideoPlaying set is ignored.
	/// </summary>
	public void OnVideoScrollChanged()
	{
		var mover = (_currentMovie.videoType == EnuVideoType.Recorded) ? avProMovieForCaptures : avProMovie;

		if (mover && videoScrollBar && videoScrollBar.value != _setVideoSeekSliderValue)
		{
			mover.Control.Seek(videoScrollBar.value * mover.Info.GetDurationMs());

			var secs = mover.Control.GetCurrentTimeMs();
			var dur = mover.Info.GetDurationMs();

			if (!float.IsNaN(secs) && !float.IsNaN(dur))
			{
				System.TimeSpan f = System.TimeSpan.FromMilliseconds(secs);
				System.TimeSpan g = System.TimeSpan.FromMilliseconds(dur);

				labelTime.text =
					f.Minutes.ToString("00") + ":" + f.Seconds.ToString("00") + "/" +
					g.Minutes.ToString("00") + ":" + g.Seconds.ToString("00");
			}
		}
	}

	/// <summary>
	/// Only the streaming texture is re-shown, because PlayVideo hid only that one.
	/// </summary>
	void OnVideoPlayerReady()
	{
		if (_currentMovie.videoType != EnuVideoType.Recorded)
		{
			avProVideoTexture.SetActive(true);
		}

		StartCoroutine(HideLoadingIndicator());

		if (shouldBePlayingVideo)
		{
			playButtonPlayIcon.SetActive(false);
			playButtonPauseIcon.SetActive(true);
		}
	}

	/// <summary>
	/// Keeps the indicator up until the playhead passes 1 ms; it stops waiting if the player or its
	/// Control goes null.
	/// </summary>
	IEnumerator HideLoadingIndicator()
	{
		var _avProMovie = (_currentMovie.videoType == EnuVideoType.Recorded) ? avProMovieForCaptures : avProMovie;

		while (_avProMovie != null &&  (_avProMovie.Control != null && _avProMovie.Control.GetCurrentTimeMs() < 1))
		{
			yield return null;
		}

		loadingIndicator.SetActive(false);
	}

	/// <summary>
	/// Runs for both FinishedPlaying and Closing. The icons reset only when the player reports
	/// finished, and a curriculum video challenge watched past 90% closes the panel by itself.
	/// </summary>
	void OnVideoEnd()
	{
		var tex = (_currentMovie.videoType == EnuVideoType.Recorded) ? avProMovieForCaptures : avProMovie;

		Debug.Log("OnVideoEnd - playing " + (tex.Control != null && tex.Control.IsPlaying()));

		if (tex.Control != null && tex.Control.IsFinished())
		{
			shouldBePlayingVideo = false;

			playButtonPlayIcon.SetActive(true);
			playButtonPauseIcon.SetActive(false);
		}

		if (!_videoEnding && ChallengeManager.Instance.activeChallenge != null
		    && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.video
		    && ChallengeManager.Instance.currentLoadedChallenges == ChallengeManager.ChallengeLocation.curriculumChallenges
		    && videoScrollBar.value > 0.9f)
		{
			_videoEnding = true;
			CloseMoviePanel();
			_videoEnding = false;
		}
 	}

	/// <summary>
	/// Started moves loadingUrl into _startedUrl. The first error on a pending load reopens it once
	/// on the player that raised the error. Later errors on a video-room URL or during a video
	/// challenge hide the panel and offer a yes/no popup that calls back "SkipVideo". Any other
	/// errors are only logged.
	/// </summary>
	public void OnVideoEvent(MediaPlayer mp, MediaPlayerEvent.EventType et, ErrorCode errorCode)
	{
		switch (et)
		{
			case MediaPlayerEvent.EventType.Started:
				{
					if (loadingUrl != "")
					{
						_startedUrl = loadingUrl;
					}
					loadingUrl = "";
				}
				break;
			case MediaPlayerEvent.EventType.FirstFrameReady:
				{
					OnVideoPlayerReady();
				}
				break;
			case MediaPlayerEvent.EventType.FinishedPlaying:
				{
					OnVideoEnd();
				}
				break;
			case MediaPlayerEvent.EventType.Closing:
				{
					OnVideoEnd();
				}
				break;
			case MediaPlayerEvent.EventType.Error:
				Debug.Log("Error code " + errorCode + "loadingUrl " + loadingUrl);

				if (loadingUrl != "" && attempts == 0)
				{
					Debug.Log("Retrying once - " + loadingUrl);
					mp.OpenVideoFromFile(MediaPlayer.FileLocation.AbsolutePathOrURL, loadingUrl, true);
					attempts++;
					break;
				}
				else if(loadingUrl.Contains("video_room") || (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.video))
				{
					currentMoviePanel.SetActive(false);
					overlay.SetActive(false);
					HomeMenu.Instance.overlay.SetActive(false);

					if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.video)
					{
						PopupManager.Instance.ShowYesNoPopup(
							LanguageManager.Instance.GetTextValue("PopupTitleVideoFail"),
							LanguageManager.Instance.GetTextValue("PopupContentVideoFail"),
							LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "SkipVideo", PopupType.message,  10);
					}
					else
					{
						PopupManager.Instance.ShowYesNoPopup(
							LanguageManager.Instance.GetTextValue("PopupTitleVideoFail"),
							LanguageManager.Instance.GetTextValue("PopupContentVideoRoomFail"),
							LanguageManager.Instance.GetTextValue("ButtonYes"),
							LanguageManager.Instance.GetTextValue("ButtonNo"),
							gameObject, "SkipVideo", PopupType.message, 10);
					}
				}
				break;
			case MediaPlayerEvent.EventType.ReadyToPlay:
				break;
		}

		Debug.Log("Event: " + et.ToString());
	}

	void SkipVideoChallenge()
	{
		SkipVideo(true);
	}

	/// <summary>
	/// Opens the pending URL, or else the last started one, in the system's default handler, and
	/// completes the active video challenge as if it had been watched.
	/// </summary>
	void SkipVideo(bool confirmed)
	{
		if (confirmed)
		{
			Application.OpenURL(loadingUrl != "" ? loadingUrl : _startedUrl);
			if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.video)
			{
				int challengeID = ChallengeManager.Instance.activeChallenge.id;
				ChallengeManager.Instance.CompleteActiveChallenge();
				ChallengeManager.Instance.CenterOnChallengeObject(challengeID);
			}
		}
	}
}
