using System.Collections.Generic;

//lightweight class containing data needed to run and store dialogues in a tree
public class Dialogue
{
    public enum Condition { Default, Offline, WorldLocked, MazeLocked, NoTutorials, StartedTutorials, FinishedTutorials, FirstVisitMaze, NewUser, CurriculumIntro, WaitingForCurriculum, WorldUnlockedIntro, WorldUnlockedIntro2, WaitingForLevel3NotStarted, WaitingForLevel3Started, AdvancedTutorialIntro, WorldUnlockedIntroNoSchool, WorldUnlockedIntroNoSchool2, NoRocket, TeacherMission };

    public Condition condition;
    public List<DialogueNode> nodes = new List<DialogueNode>();

    private int _currentIdx = -1;
    /// <summary>
    /// Only valid between Start and End, since -1 is out of range and throws.
    /// </summary>
    public DialogueNode CurrentNode { get { return nodes[_currentIdx]; } }


    public DialogueNode Start()
    {
        _currentIdx = 0;
        return nodes[0];
    }

    public DialogueNode CustomButtonPressed(DialogueNode.Button customButton)
    {
        // The button's index selects the entry in nextIndexes, so it must fall inside that array.
        _currentIdx = nodes[_currentIdx].nextIndexes[customButton.index];
        return nodes[_currentIdx];
    }

    public DialogueNode PositivePressed()
    {
        // Slot 0 is the positive or next target and slot 1 is the negative one.
        _currentIdx = nodes[_currentIdx].nextIndexes[0];
        return nodes[_currentIdx];
    }

    public DialogueNode NegativePressed()
    {
        _currentIdx = nodes[_currentIdx].nextIndexes[1];
        return nodes[_currentIdx];
    }

    public void End()
    {
        _currentIdx = -1;
    }

    public class DialogueNode
    {
        public enum NodeType { Next, YesNo, End, Buttons};

        //structure of a button in the dialogue node
        public struct Button
        {
            public string label, backgroundColour, iconName;
            public int iconWidth, iconHeight, index; //index so it knows which next index to go to
            public string callback, callbackTarget; //string call of method and an optional name of the object (else manager by default)
        }

        public string animName = string.Empty;
        public int unlockValue = -1;
        public string text;
        public NodeType nodeType;
        public bool animAll;
        public Button[] buttons; //labels of buttons, optional depending on type

        /// <summary>
        /// Entries are indexes into the owning dialogue's nodes list; a stored -1 is not rejected,
        /// so reading CurrentNode or pressing again afterwards throws.
        /// </summary>
        public int[] nextIndexes; //{positive/next, negative, -1, button1, button2...}; -1 means the dialogue ends
    }
}
