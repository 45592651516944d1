using UnityEngine;

public class LevelUpStinger : MonoBehaviour
{
    public static LevelUpStinger Instance;
}
