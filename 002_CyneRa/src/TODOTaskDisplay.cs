using DarkTonic.MasterAudio;
using System.Linq;
using UnityEngine;

public class TODOTaskDisplay : MonoBehaviour 
{
    public UILabel label;
    public UIWidget backgroundSprite;
    public GameObject donePanel;
    public UILabel pointsLabel;
    public GameObject progressObject;
    public UISprite progressSprite;
    public UISprite iconSprite;
    public UISprite iconBackgroundSprite;
    /// <summary>
    /// Base local x of the icon, before the icon type's own offset is added.
    /// </summary>
    private const float iconOffsetX = 22;

    public Transform scaleRoot;

    public int todoTaskId; 

	public void SetValue(TODOTask task)
	{
        todoTaskId = task.TODOTaskId;
        label.text = task.title;
        pointsLabel.text = task.points.ToString() + " XP";
        donePanel.SetActive(task.done);
        label.color = task.done ? Colours.Instance.veryLightGrey : Colours.Instance.midGrey;

        // If no IconInfo matches, FirstOrDefault yields a default struct: clear colour, null
        // sprite name and zero size.
        TODOListUI.IconInfo iconInfo = TODOList.Instance.ui.iconInfos.Where(x => x.iconType == task.iconType).FirstOrDefault();
        iconBackgroundSprite.color = task.done ? Color.white : iconInfo.bgColour;
        iconSprite.spriteName = iconInfo.spriteName;
        iconSprite.width = (int)iconInfo.iconSize.x;
        iconSprite.height = (int)iconInfo.iconSize.y;
        iconSprite.transform.localPosition = new Vector2(iconOffsetX, 0) + iconInfo.iconOffset;
        UpdateProgress(task);
	}

    public void UpdateProgress(TODOTask task)
    {
        // The bar is shown only for tasks with a positive target (iValue) that are not done; this
        // also avoids dividing by zero.
        if(task.iValue > 0 && !task.done)
        {
            progressObject.SetActive(true);
            // Fraction of the target reached, e.g. progress 3 of iValue 4 gives 0.75.
            float fill = task.progress == 0 ? 0 : (float)task.progress / (float)task.iValue;
            progressSprite.fillAmount = fill;

            int idx = TODOList.Instance.ui.GetIndexInList(this);
            // Wraps the row index into the palette. With 4 colours, index 5 gives 1 and index -1
            // (row not in the list) gives 3.
            int wrapped = (idx + TODOList.Instance.ui.progressColours.Length) % TODOList.Instance.ui.progressColours.Length;
            Debug.Log("idx = " + idx + ", wrap = " + wrapped);

            progressSprite.color = TODOList.Instance.ui.progressColours[wrapped];
        }
        else
        {
            progressObject.SetActive(false);
        }
    }

    /// <summary>
    /// Mirrors the done branch of SetValue for a row that is already displayed.
    /// </summary>
    public void Done()
	{
        donePanel.SetActive(true);
        label.color = Colours.Instance.veryLightGrey;
        progressObject.SetActive(false);
        iconBackgroundSprite.color = Color.white;
    }
}
