/*
 * One cell in a design's photo strip, bound to a PhotoInfo. SetPhotoInfo subscribes to the photo's
 * change event, starts a thumbnail download when needed, then draws through OnPhotoChanged, which
 * centre-crops the thumbnail to the widget's aspect. OnPress, OnDrag and Update together turn a
 * short, still press into a tap: on a cell showing the plus sprite it offers an image upload,
 * otherwise it requests the full-size photo. The accept and remove buttons send requests for the
 * selected design, and Reset unbinds the photo and returns the cell to its empty look.
 */
using UnityEngine;
using SmartLocalization;

public class PhotoSelector : MonoBehaviour {
    public PhotoInfo photoInfo;

    public UITexture textureObject;
    public UISprite backgroundSprite;
    public UISprite plusSprite;
    public UISprite selectionSprite;
    public GameObject acceptButton;
    public GameObject removeButton;

    /// <summary>
    /// Tap state: set on press, and cleared on release or, without a drag, once the press lasts
    /// longer than MAX_TIME_FOR_TAP.
    /// </summary>
    private bool isPressed;
    private Vector2 mouseDownLocation;
    private bool dragged;
    private float timePressed;


    /// <summary>
    /// Pixels of pointer movement allowed in a tap; OnDrag compares squared distance against 10 *
    /// 10 = 100.
    /// </summary>
    private static float MAX_DRAG_THRESHOLD_FOR_TAP = 10f;
    /// <summary>
    /// Seconds; a longer still press is not a tap.
    /// </summary>
    private static float MAX_TIME_FOR_TAP = 1f;

    public LoadingIndicator loadingIndicator;

    /// <summary>
    /// Button handlers are wired once here and unassigned buttons are skipped, though SetPhotoInfo,
    /// Reset and OnAcceptButtonClicked call SetActive on both buttons directly.
    /// </summary>
    void Awake() {
        if (removeButton != null) {
            UIEventListener.Get(removeButton).onClick += OnRemoveButtonClicked;
        }

        if (acceptButton != null) {
            UIEventListener.Get(acceptButton).onClick += OnAcceptButtonClicked;
        }
    }

    /// <summary>
    /// Unsubscribes so the PhotoInfo's event no longer calls into this destroyed selector.
    /// </summary>
    void OnDestroy() {
        if (photoInfo != null) {
            photoInfo.onPhotoChangedE -= OnPhotoChanged;
        }
    }

    public void SetPhotoInfo(PhotoInfo info) {
        photoInfo = info;

        // Subscribed before the download starts, so later raises of onPhotoChangedE redraw this
        // cell.
        photoInfo.onPhotoChangedE += OnPhotoChanged;

        if (photoInfo.photoThumbnail == null && !string.IsNullOrEmpty(info.thumbnailUrl)) {
            // Runs on MakerAssets, so the download is not tied to this object's active state; the
            // spinner stays up until OnPhotoChanged finds a texture.
            MakerAssets.Instance.StartCoroutine(SocialManager.Instance.LoadTextureWWW(photoInfo.thumbnailUrl, photoInfo.photoUID.ToString(),
                DesignManager.Instance.selectedDesign.globalUID, false, true, true));
            ShowLoadingIndicator();
        }

        // Draws immediately with whatever thumbnail already exists.
        OnPhotoChanged();

        // check whether we should show the accept/remove buttons or not
        if (photoInfo != null) {
            // Buttons appear only for an unaccepted photo on a design authored by the logged-in
            // user. Nothing here hides them; Reset is what clears them.
            if (!photoInfo.isAccepted && DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID) {
                acceptButton.SetActive(true);
                removeButton.SetActive(true);
            }
        }
    }

    void Update() {
        // A still press held past MAX_TIME_FOR_TAP stops counting as a tap.
        if (!dragged && isPressed && Time.time - timePressed > MAX_TIME_FOR_TAP) {
            isPressed = false;
        }
    }

    /// <summary>
    /// Recycles the cell: unsubscribes, hides the spinner and buttons, and shows only the
    /// background sprite.
    /// </summary>
    public void Reset() {
        if (photoInfo != null) {
            photoInfo.onPhotoChangedE -= OnPhotoChanged;
            photoInfo = null;
        }

        HideLoadingIndicator();

        textureObject.mainTexture = null;
        textureObject.enabled = false;
        backgroundSprite.enabled = true;
        plusSprite.enabled = false;
        selectionSprite.enabled = false;

        acceptButton.SetActive(false);
        removeButton.SetActive(false);
    }

    private void OnPress(bool pressed) {
        if (pressed) {
            isPressed = true;
            mouseDownLocation = UICamera.currentTouch.pos;
            timePressed = Time.time;
        } else {
            // A tap means the press was released without dragging and before it timed out.
            if (!dragged && isPressed) {
                // The plus sprite marks an empty cell, so a tap offers an image upload, passing
                // this object and the name ChooseImage to the popup.
                if (plusSprite.enabled) {
                    
                    LanguageManager lm = LanguageManager.Instance;

                    PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("InfoLincense3DPrint", true).ToUpper(),
                        lm.GetTextValue("PopupContentImageUpload", true), lm.GetTextValue("ButtonOk", true), lm.GetTextValue("ButtonCancel", true),
                        gameObject, "ChooseImage", PopupType.upload_image, 10, false, false);

                } else if (photoInfo != null && photoInfo.photoHiRes == null && !string.IsNullOrEmpty(photoInfo.photoUrl)) {
                    // A cell with a photo loads the full-size image only if it is not loaded yet
                    // and has a URL.
                    MakerAssets.Instance.StartCoroutine(SocialManager.Instance.LoadTextureWWW(photoInfo.photoUrl, photoInfo.photoUID.ToString(),
                        DesignManager.Instance.selectedDesign.globalUID, false, false, true));
                }

            }

            // Cleared on every release, whether or not it was a tap.
            isPressed = false;
            dragged = false;
        }
    }

    /// <summary>
    /// Opens the photo file picker only when passed true.
    /// </summary>
    public void ChooseImage(bool displayBrowser) {
        if (displayBrowser) {
            MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Photo, 0));
        }
    }

    private void OnDrag(Vector2 delta) {
        if (isPressed && !dragged) {
            // Squared distance avoids a square root. For example, a 6x8 px move gives 100, which
            // is not over 100, so it is still a tap.
            float magnitude = (mouseDownLocation - UICamera.currentTouch.pos).sqrMagnitude;
            if (magnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) {
                dragged = true;
            }
        }
    }

    void OnRemoveButtonClicked(GameObject go) {
        // Removal needs a login and a connection; each missing one shows its own info popup.
        if (SocialManager.IsLoggedIn) {
            if (SocialManager.IsConnectedToInternet)
            {
                if (DesignManager.Instance.selectedDesign != null)
                {
                    SocialManager.Instance.RemoveDesignPhoto(DesignManager.Instance.selectedDesign.globalUID, photoInfo.photoUID, HandleSocialEvents.Instance.gameObject);
                }
            }
            else
            {
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle66", true),
                    lm.GetTextValue("ConnectionError", true), lm.GetTextValue("ButtonOk", true));
            }
        } else {
            LanguageManager lm = LanguageManager.Instance;

            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle66", true),
                lm.GetTextValue("PopupContent8", true), lm.GetTextValue("ButtonOk", true));
        }
    }

    void OnAcceptButtonClicked(GameObject go) {
        // Both buttons are hidden at once, before the accept request is sent.
        acceptButton.SetActive(false);
        removeButton.SetActive(false);

        if (DesignManager.Instance.selectedDesign != null) {
            SocialManager.Instance.AcceptDesignPhoto(DesignManager.Instance.selectedDesign.globalUID, photoInfo.photoUID, HandleSocialEvents.Instance.gameObject);
        }
    }

    void OnPhotoChanged() {
        if (photoInfo != null) {
            textureObject.mainTexture = photoInfo.photoThumbnail;

            if (textureObject.mainTexture != null) {
                textureObject.name = "PhotoSelector PhotoImage:" + photoInfo.photoUID + " w: " + textureObject.mainTexture.width + " h: " + textureObject.mainTexture.height;
                textureObject.enabled = true;
                backgroundSprite.enabled = false;
                HideLoadingIndicator();

                // maintain aspect
                float w = (float) textureObject.width / textureObject.mainTexture.width;
                float h = (float) textureObject.height /  textureObject.mainTexture.height;

                if (w > 0 || h > 0) {
                    if (w > h) {
                        h = h / w;
                        w = 1;
                    } else {
                        w = w / h;
                        h = 1;
                    }
                }

                // Centres the visible window: x = 0.5 * (1 - w) and y = 0.5 * (1 - h); the example
                // above gives (0, 0.25, 1, 0.5).
                textureObject.uvRect = new Rect(0.5f * (1-w), 0.5f * (1-h), w, h);
            }
            

            // When this cell is the selected one, the selected-item view gets the new image too.
            if (selectionSprite.enabled) {
                SelectedGalleryItem.Instance.RefreshPhotoImage(photoInfo);
            }
        }
    }

    public void HideLoadingIndicator()
    {
        // Uses Unity's object truth test, so a destroyed indicator is skipped as well.
        if (loadingIndicator)
            loadingIndicator.gameObject.SetActive(false);
    }

    public void ShowLoadingIndicator()
    {
        if (loadingIndicator != null)
            loadingIndicator.gameObject.SetActive(true);
    }
}
