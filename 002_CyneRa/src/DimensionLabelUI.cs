/*
 * A SceneUIBase that adds one squashDetection widget reference.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public class DimensionLabelUI : SceneUIBase {

  public UIWidget squashDetection;
}
