using UnityEngine;

public class ReportPopup : MonoBehaviour
{
    public static ReportPopup Instance;
}
