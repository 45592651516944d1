using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows the TODO tasks that were just given to the player, one label line each.
/// </summary>
public class PopupTODONew : MonoBehaviour
{
    public UILabel tasksLabel;

    public List<TODOTask> tasks = new List<TODOTask>();

    public void AddTasks(List<TODOTask> newTasks)
    {
        tasks.AddRange(newTasks);
        if (tasksLabel != null)
        {
            List<string> lines = new List<string>();
            foreach (TODOTask task in tasks)
            {
                lines.Add(task.title + " (" + task.points + " XP)");
            }
            tasksLabel.text = string.Join("\n", lines);
        }
    }

    public void Close()
    {
        if (TODOList.Instance != null && TODOList.Instance.ui.currentNewTaskPopup == this)
        {
            TODOList.Instance.ui.currentNewTaskPopup = null;
        }
        Destroy(gameObject);
    }
}
