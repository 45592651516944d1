/*
 * Hides its own GameObject when clicked, if it is active.
 */
using UnityEngine;

public class ClickToDismiss : MonoBehaviour
{
  public void OnClickDisable()
  {
    if (gameObject && gameObject.activeSelf)
    {
      gameObject.SetActive(false); //disable the alpha background
    }
  }
}
