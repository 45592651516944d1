using System.Collections;
using UnityEngine;

/// <summary>
/// A door of the iso world: clicking it walks the hero to its entrance, and the hero goes in when
/// he gets there (unless another walk was started first). A character's door belongs to a guide
/// or trainer (meCharacter).
/// </summary>
public class DoorEnterTrigger : MonoBehaviour
{
    public DoorType doorType;
    public MECharacter meCharacter;
    public Transform entranceTransform;
    public float arrivalDistance = 1f;

    public void EnterWhenHeroArrives()
    {
        IsoWorld.Instance.doorToEnter = transform;
        StopAllCoroutines();
        StartCoroutine(WaitForHero());
    }

    IEnumerator WaitForHero()
    {
        // The hero is waited for where the click sent him, which the click marker marks (IsoWorld.MoveHeroToLocation): the
        // door's entrance, or for a guide the onboarding's engage position (DesktopInputManager.cs:1486-1500).
        Vector3 entrance = IsoWorld.Instance.clickMarker.transform.position;
        while (IsoWorld.Instance.doorToEnter == transform)
        {
            Vector3 offset = IsoWorld.Instance.hero.transform.position - entrance;
            offset.y = 0f;
            if (offset.magnitude <= arrivalDistance)
            {
                IsoWorld.Instance.doorToEnter = null;
                Enter();
                yield break;
            }
            yield return null;
        }
    }

    void Enter()
    {
        IsoWorld.Instance.heroLocation = doorType;
        switch (doorType)
        {
            case DoorType.daily:
                ChallengeManager.Instance.EnterDailyChallenges();
                break;
            case DoorType.curriculum:
                ChallengeManager.Instance.EnterCurriculumChallenges();
                break;
            case DoorType.academy:
                ChallengeManager.Instance.EnterTutorialChallenges();
                break;
            // The game cabinet opens the game browser on the maze, the first of the game maker's games.
            case DoorType.game:
                GameMaker.Instance.OpenGameBrowser(GameMaker.Instance.games[0]);
                break;
            // A character's door: the hero has come up to it, and they talk.
            case DoorType.MECharacter:
                meCharacter.Engage(IsoWorld.Instance.hero);
                break;
            default:
                Debug.Log("DoorEnterTrigger: entered " + doorType);
                break;
        }
    }
}
