using UnityEngine;

/// <summary>
/// The teacher's password (the teacher PIN that SocialManager keeps) that unlocks the teacher-only
/// screens offline: the forgotten-password file input and the progress report.
/// </summary>
public class TeacherPasswordAccess : MonoBehaviour
{
    private static TeacherPasswordAccess _instance;

    public static TeacherPasswordAccess Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<TeacherPasswordAccess>();
                if (_instance == null)
                    _instance = new GameObject("TeacherPasswordAccess").AddComponent<TeacherPasswordAccess>();
            }
            return _instance;
        }
    }

    /// <summary>The stored teacher password; empty when none is set.</summary>
    public string password
    {
        get
        {
            SocialManager sm = SocialManager.Instance;
            return sm != null && sm.teacherPIN != null ? sm.teacherPIN : string.Empty;
        }
    }

    void Awake()
    {
        _instance = this;
    }

    /// <summary>True only when a password is set and the entered one matches it.</summary>
    public bool CheckPassword(string enteredPassword)
    {
        string stored = password;
        return stored != string.Empty && enteredPassword != null && enteredPassword.Trim() == stored;
    }
}
