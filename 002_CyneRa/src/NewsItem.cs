using UnityEngine;

public class NewsItem : MonoBehaviour
{
    public static NewsItem Instance;
}
