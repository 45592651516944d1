using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using SmartLocalization;
using UnityEngine;
using System.Linq;

public class TODOListUI : MonoBehaviour
{
    public UILabel headerLabel;
    public Transform taskGrid;
    public enum IconType
    {
        Egg,
        Shaper,
        Blocker,
        Maze,
        Mission,
        Map,
        Eagle,
        Heart,
        Follow,
        Comment,
        Shop,
        Video,
        Competition,
        Edit,
        Hanger,
        Replay,
    }
    [System.Serializable]
    public struct IconInfo
    {
        public IconType iconType;
        public Color bgColour;
        public Vector2 iconSize;
        public string spriteName;
        public Vector2 iconOffset;
    }
    public float taskPadding;

    public GameObject taskDisplayPrefab;
    public GameObject dummyPaddingPrefab;

    public GameObject offlineLabel;
    public GameObject loadingIcon;
    public GameObject timePanel;
    public UILabel timeRemainingLabel;

    public float completeStingerDuration;

    public Color[] progressColours;
    public GameObject taskCompletePopupPrefab;
    public PopupTODOComplete currentTaskCompletePopup = null;

    public GameObject popupNewTaskPrefab;
    public PopupTODONew currentNewTaskPopup = null;

    /// <summary>
    /// Rows in the order they were added; a row's index here selects its progress colour.
    /// </summary>
    private List<TODOTaskDisplay> _taskDisplays = new List<TODOTaskDisplay>();
    private GameObject _dummyPadding;
    /// <summary>
    /// Set when a layout was requested while the grid was inactive; consumed by OnEnable.
    /// </summary>
    private bool _repositionNow;

    public enum UIState
    {
        Filled,
        Loading,
        Offline
    }

    public IconInfo[] iconInfos;


    void OnEnable()
    {
        // Runs a layout that was skipped while the grid was hidden.
        if (_repositionNow)
            StartCoroutine("RepositionTasks");
    }

    public void RefillTasks()
    {
        // After onboarding the daily task list is shown; before that the onboarding list is shown.
        FillTasks(TODOList.Instance.hasCompletedOnboardingTasks ? TODOList.Instance.tasks : TODOList.Instance.onboardingTasks);
    }

    public void FillTasks(TODOTask[] tasks)
    {
        // Everything is torn down and rebuilt, so calling this repeatedly does not duplicate rows.
        ClearTasks();

        loadingIcon.SetActive(false);
        
        foreach (TODOTask task in tasks)
        {
            // Child tasks are hidden unless their parent has been completed

            if(TODOList.Instance.hasCompletedOnboardingTasks || task.parentId <= 0 || TODOList.Instance.IsParentTaskComplete(task))
            {
                TODOTaskDisplay display = NGUITools.AddChild(taskGrid.gameObject, taskDisplayPrefab).GetComponent<TODOTaskDisplay>();
                display.SetValue(task);
                _taskDisplays.Add(display);
            }
        }

        // Added after all rows so it sits last in the grid.
        _dummyPadding = NGUITools.AddChild(taskGrid.gameObject, dummyPaddingPrefab);

        headerLabel.text = TODOList.Instance.hasCompletedOnboardingTasks ? LanguageManager.Instance.GetTextValue("TODODailyTasks") : LanguageManager.Instance.GetTextValue("TODOTrainingTasks");

        timePanel.SetActive(TODOList.Instance.hasCompletedOnboardingTasks);

        // If the grid is not active in the hierarchy, the layout is postponed to the next
        // OnEnable.
        if (taskGrid.gameObject.activeInHierarchy)
        {
            StartCoroutine("RepositionTasks");
        }
        else
        {
            _repositionNow = true;
        }

        SetState(UIState.Filled);
    }

    private IEnumerator RepositionTasks()
    {
        // Waits a frame because Destroy in ClearTasks is deferred to the end of the frame;
        // counting children immediately would still include the rows being removed.
        yield return null;

        // Rows stack downward from y = 0. With 80-high backgrounds and taskPadding 10, rows land
        // at 0, -90, -180.
        float position = 0;

        for (int i = 0; i < taskGrid.transform.childCount; i++)
        {
            Component c = taskGrid.transform.GetChild(i);
            c.transform.localPosition = new Vector2(0, position);

            TODOTaskDisplay display = c.GetComponent<TODOTaskDisplay>();
            if (display != null)
            {
                position -= display.backgroundSprite.height + taskPadding;
            }
        }

        _repositionNow = false;
    }

    public int GetIndexInList(TODOTaskDisplay display)
    {
        // Returns -1 when the display is not in the list.
        return _taskDisplays.IndexOf(display);
    }

    public void ClearTasks()
    {
        // Walks backwards over the children; Destroy is deferred, so the objects remain until the
        // end of the frame.
        for (int i = taskGrid.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(taskGrid.GetChild(i).gameObject);
        }

        _taskDisplays.Clear();

        if (_dummyPadding)
        {
            Destroy(_dummyPadding);
        }
    }

    public void ShowCompletePopup(TODOTask task)
    {
        GameObject taskCompleteGO = Instantiate(taskCompletePopupPrefab);
        taskCompleteGO.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        taskCompleteGO.transform.localPosition = Vector3.zero;
        taskCompleteGO.transform.localRotation = Quaternion.identity;
        taskCompleteGO.transform.localScale = Vector3.one;
        taskCompleteGO.name = taskCompletePopupPrefab.name;
        currentTaskCompletePopup = taskCompleteGO.GetComponent<PopupTODOComplete>();
        currentTaskCompletePopup.SetTask(task);
    }

    public bool IsTaskActive(TODOTask task) // iPad exception case
    {
        return _taskDisplays.Where(x => x.todoTaskId == task.TODOTaskId).FirstOrDefault() != null;
    }

    public void RefreshTask(TODOTask task) // iPad exception case
    {
        _taskDisplays.Where(x => x.todoTaskId == task.TODOTaskId).FirstOrDefault().UpdateProgress(task);
    }

    public void CompleteTask(TODOTask task)
    {
        // Rows are found by task id, matching the first display with that id.
        TODOTaskDisplay taskDisplay = _taskDisplays.Where(x => x.todoTaskId == task.TODOTaskId).FirstOrDefault();
        taskDisplay.Done();

        // Show any new tasks if onboarding has just been completed
        if (!TODOList.Instance.hasCompletedOnboardingTasks)
        {
            // Collects the completed task's direct children from the onboarding list; each is also
            // appended as a new row.
            List<TODOTask> newTasks = new List<TODOTask>();

            foreach (TODOTask newTask in TODOList.Instance.onboardingTasks)
            {
                if (newTask.parentId == task.TODOTaskId)
                {
                    TODOTaskDisplay display = NGUITools.AddChild(taskGrid.gameObject, taskDisplayPrefab).GetComponent<TODOTaskDisplay>();
                    display.SetValue(newTask);
                    _taskDisplays.Add(display);

                    newTasks.Add(newTask);
                }
            }

            if (newTasks.Count > 0)
            {
                TODOList.Instance.StartCoroutine(TODOList.Instance.ShowNewTasksWhenClear(newTasks));
            }

            // Children were appended at the end, so layout is redone now, or on the next enable if hidden.
            if (taskGrid.gameObject.activeInHierarchy)
            {
                StartCoroutine("RepositionTasks");
            }
            else
            {
                _repositionNow = true;
            }
        }
    }

    /// <summary>
    /// Loading and Offline each show only their own indicator; Filled hides both.
    /// </summary>
    public void SetState(UIState state)
    {
        loadingIcon.SetActive(state == UIState.Loading);
        offlineLabel.SetActive(state == UIState.Offline);
    }

    public void UpdateTimeRemaining(int hours, int minutes, int seconds)
    {
        // At an hour or more the format is hours and minutes, e.g. 2,5,40 gives "02h 05m". Under
        // an hour it is minutes and seconds, e.g. 0,3,9 gives "03m 09s".
        string timeString = hours > 0 ? hours.ToString("00") + "h " + minutes.ToString("00") + "m" : minutes.ToString("00") + "m " + seconds.ToString("00") + "s";
        // The localized template carries an "<arg>" placeholder that receives the formatted time.
        string labelString = LanguageManager.Instance.GetTextValue("TODOTimeRemains").Replace("<arg>", timeString);
        timeRemainingLabel.text = labelString;
    }

    public void ShowNewTask(TODOTask task)
    {
        List<TODOTask> newTask = new List<TODOTask>();
        newTask.Add(task);
        // A single task goes through the same popup path as a batch.
        ShowNewTasks(newTask);
    }

    public void ShowNewTasks(List<TODOTask> tasks)
    {
        GameObject taskCompleteGO = Instantiate(popupNewTaskPrefab);
        taskCompleteGO.transform.parent = ReferenceManagerSplash.Instance.popupHighRoot;
        taskCompleteGO.transform.localPosition = Vector3.zero;
        taskCompleteGO.transform.localRotation = Quaternion.identity;
        taskCompleteGO.transform.localScale = Vector3.one;
        taskCompleteGO.name = popupNewTaskPrefab.name;
        currentNewTaskPopup = taskCompleteGO.GetComponent<PopupTODONew>();
        // Keeps a reference to the spawned popup in currentNewTaskPopup, replacing any earlier
        // one.
        currentNewTaskPopup.AddTasks(tasks);
    }
}
