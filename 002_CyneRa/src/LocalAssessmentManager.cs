using UnityEngine;

/// <summary>
/// Marking of curriculum challenges by the teacher on this machine: the teacher's password panel
/// and the marking panel. It is active where a teacher password is set.
/// </summary>
public class LocalAssessmentManager : MonoBehaviour
{
    public static LocalAssessmentManager Instance;

    public GameObject PasswordPanel;
    public GameObject LocalAssessmentPanel;

    void Awake()
    {
        Instance = this;
    }

    public bool LocalAssessmentActive()
    {
        return TeacherPasswordAccess.Instance.password != string.Empty;
    }
}
