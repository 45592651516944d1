using System;
using System.Collections.Generic;

/// <summary>
/// One task of the TODO list, built from the server's task data or from the onboarding task
/// definitions, with the player's progress on it.
/// </summary>
public class TODOTask
{
    public int TODOTaskId;
    public string title;
    public TODOList.Objective objective;
    public int points;
    /// <summary>The count to reach; 0 or less means the task is not counted.</summary>
    public int iValue;
    /// <summary>The value that completes an uncounted task, when it has one.</summary>
    public string sValue;
    public int progress;
    public bool cumulative;
    public int parentId;
    public bool done;
    public TODOListUI.IconType iconType;
    /// <summary>The ids of the items already counted towards this task.</summary>
    public List<string> actionIds = new List<string>();

    public TODOTask(int id, string title, string objective, int points, int iValue, string sValue, int progress, bool cumulative, int parentId, bool done, string iconType)
    {
        TODOTaskId = id;
        this.title = title;
        this.objective = (TODOList.Objective)Enum.Parse(typeof(TODOList.Objective), objective, true);
        this.points = points;
        this.iValue = iValue;
        this.sValue = sValue;
        this.progress = progress;
        this.cumulative = cumulative;
        this.parentId = parentId;
        this.done = done;
        TODOListUI.IconType icon;
        this.iconType = Enum.TryParse(iconType, true, out icon) ? icon : default(TODOListUI.IconType);
    }
}
