/*
 * Fills a recycled scroll row for one saved design, and clicking the row imports the design and
 * closes the parent design list. SetImage takes the thumbnail from the first source that has one:
 * the in-memory snapshot, a cached file on disk (.png, then .jpg), or a download, which it then
 * writes to disk. It then crops the texture to fit the widget and plays a pop-in sound if the row
 * lies inside the panel's clip area. Clear releases textures so the row can be reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.Rendering;
using CyneRa.Utilities;

public class DesignScrollItemDisplay : WrapObject {

  public UILabel titleLabel;
  public UITexture snapshotTexture;
  
  DesignInfo _designData;
  /// <summary>
  /// Texture created by this row from a disk file; it is destroyed when replaced and on Clear.
  /// </summary>
  Texture2D _loadedTexture;

  public override void SetData(ISearchable iSearchable) {
    DesignInfo designInfo = iSearchable as DesignInfo;
    _designData = designInfo;
    
    // A design with an empty title shows a localized default.
    titleLabel.text = designInfo.title == "" ? SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31") : designInfo.title;
    
    snapshotTexture.mainTexture = designInfo.GetThumbnailSnapshot();

    loadingIndicator.SetActive(false);
    
    // Set replaces any earlier handlers, so a recycled row does not also import the design it
    // showed before.
    EventDelegate.Set(gameObject.GetComponent<UIButton>().onClick, ImportDesign);
  }

  void ImportDesign() {
    ShapeManager.Instance.ImportDesign(_designData);
    // The row's parent must carry InfiniteScrollDesigns.
    transform.parent.GetComponent<InfiniteScrollDesigns>().Close();
  }

  public override void Clear() {
    if (PerfManager.Instance != null)
    {
      if (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15728640))
      {
        Destroy(snapshotTexture.mainTexture);
      }
    }

    snapshotTexture.mainTexture = null;
    if (_loadedTexture != null)
    {
      Destroy(_loadedTexture);
      _loadedTexture = null;
    }

    titleLabel.text = string.Empty;
    _designData = null;
  }

  public override IEnumerator SetImage(ISearchable iSearchable) {
    bool setThumbnailByData = false;
    if (_designData != null) 
    {
      if (_designData.snapshotThumbnail != null)
      {
        snapshotTexture.mainTexture = _designData.snapshotThumbnail;
        loadingIndicator.SetActive(false);
        setThumbnailByData = true;
      }
      else
      {
        // Cached thumbnails are named after the design's globalUID; the .png name is tried first,
        // then the same name ending in .jpg.
        string thumbFilePath = MakerAssets.PATH_DESIGNS + _designData.globalUID + "_thumb.png";
        FileInfo fileInfo = new FileInfo(thumbFilePath);
        //Check if jpg extension
        if (fileInfo.Exists == false)
        {
          thumbFilePath = thumbFilePath.Replace(".png", ".jpg");
          fileInfo = new FileInfo(thumbFilePath);
        }

        if (fileInfo.Exists)
        {
          if (_loadedTexture != null)
          {
            Destroy(_loadedTexture);
          }
          // A 4x4 placeholder; LoadImage resizes it to the image's real size.
          Texture2D tex = new Texture2D(4, 4);
          _loadedTexture = tex;
          FileStream binFileStream = fileInfo.OpenRead();
          byte[] bytes = new byte[fileInfo.Length];
          binFileStream.Read(bytes, 0, (int) fileInfo.Length);
          binFileStream.Close();
          tex.LoadImage(bytes);
          snapshotTexture.mainTexture = tex;
          loadingIndicator.SetActive(false);
          setThumbnailByData = true;
        }
      }
    }

    if (setThumbnailByData == false) //no texture yet.
    {
      loadingIndicator.SetActive(true);

      // Runs only when neither the snapshot nor a cached file was found.
      string location = _designData.thumbnailUrl;

      yield return SocialManager.Instance.LoadTexturePerformQuery(location);

      // The download result sits in SocialManager's shared dictionary, keyed by URL, and is
      // removed once read.
      Texture2D thumb = SocialManager.Instance.m_dRequestedTextures[location];
      SocialManager.Instance.m_dRequestedTextures.Remove(location);
      if (thumb != null)
      {
        string thumbFilePath = MakerAssets.PATH_DESIGNS + _designData.globalUID + "_thumb";
        // Written at quality 95 next to the other cached thumbnails, so later loads can find it on
        // disk.
        ImageCompression.EncodeJPGToFile(thumb, 95, thumbFilePath);

        snapshotTexture.mainTexture = thumb;
        loadingIndicator.SetActive(false);
      }
      else
      {
        loadingIndicator.SetActive(false);
      }
    }

    //Fix aspect ratio.
    if (snapshotTexture.mainTexture != null)
    {
      // Crops around the centre so the texture is shown at one pixel per widget unit. Example: a
      // 200x150 widget on a 400x300 texture gives ratios 0.5 and 0.5 and the rect (0.25, 0.25,
      // 0.5, 0.5), which is the middle half in each axis.
      float squashAspectWidth =(float)snapshotTexture.width / snapshotTexture.mainTexture.width;
      float squashAspectHeight = (float) snapshotTexture.height / snapshotTexture.mainTexture.height;
      snapshotTexture.uvRect = new Rect(0.5f * (1f - squashAspectWidth), 0.5f * (1f- squashAspectHeight), squashAspectWidth,squashAspectHeight);

      bool play = true;

      // The row spans its y position plus or minus half the item size, and the sound plays only if
      // that span overlaps the clip centre plus or minus half the clip height. Rows outside such a
      // layout always play it.
      if (transform.parent.GetComponent<UIWrapContent>() != null && transform.parent.parent.GetComponent<UIPanel>() != null)
      {
        //clipping height
        float clipHeight =  (transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.w);
        //center of clipping region
        float clipCenter =(transform.parent.parent.GetComponent<UIPanel>().finalClipRegion.y);
        // item y position
        float itemPos = (transform.localPosition.y + transform.parent.transform.localPosition.y);
        //bottom clip region shifted by half of size
        float bottom = itemPos + (0.5f* (transform.parent.GetComponent<UIWrapContent>().itemSize));
        //top
        float top = itemPos - (0.5f* (transform.parent.GetComponent<UIWrapContent>().itemSize));
        
        //only play when the item lies within the clip box
        play = ((top) < (clipCenter + (0.5f*clipHeight)))&&((bottom)> (clipCenter-(0.5f*clipHeight)));
      }
      
      if (play) 
      {
        // Each pop-in is played at a random musical pitch.
        MasterAudio.PlaySoundAndForget("ItemPopIn", 1f, (HelperExtension.GetRandomMusicalPitch()), 0f, null, null);
      }
    }
  }
}
