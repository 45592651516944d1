/*
 * Keeps a per-object script of events, each with an ordered list of commands and their typed
 * parameters, and runs those commands when one of the Trigger methods is called. The static event
 * and command type lists act as a shared name registry: UpdateUI fills the editor's popups from
 * them, and Deserialise maps saved names back to the same instances. UpdateUI rebuilds the GameKit
 * script editor grid from EventTriggers and binds each row's buttons and inputs to the live Event,
 * Command or Atom objects, so edits change the script directly. Serialise flattens the script into
 * a list of atoms, and Deserialise rebuilds EventTriggers from such a list, so both must agree on
 * the order: Event, then Command, then parameters.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PicaVoxel;
using UnityEngine;
using DataModel;

namespace GameKitScript
{
    /// <summary>
    /// A MonoBehaviour, so each scripted item carries its own instance, and the Trigger methods
    /// pass this GameObject to every command they invoke.
    /// </summary>
    public class Script : MonoBehaviour
    {

        /// <summary>
        /// Each Event pairs an event type e with its commands. Nothing here stops two entries of
        /// one type, but UpdateUI looks them up with SingleOrDefault, which throws when more than
        /// one entry matches.
        /// </summary>
        public List<Event> EventTriggers = new List<Event>();

        // Event types
        public static EventType OnLoad = new EventType("On Load");
        public static EventType OnReady = new EventType("On Ready");
        public static EventType OnTouch = new EventType("On Touch");
        public static EventType OnItemComplete = new EventType("On Item Complete");
        public static EventType OnEditorLoad = new EventType("On Editor Load");
        public static EventType OnCustom = new EventType("On Custom");
        /// <summary>
        /// The string, not the field name, is what gets shown and saved, so this event is stored as
        /// "On Back Button".
        /// </summary>
        public static EventType OnExit = new EventType("On Back Button");

        /// <summary>
        /// Event names matter when loading: Deserialise finds events by name in this list and RobotEventTypes.
        /// </summary>
        public static List<EventType> EventTypes = new List<EventType>
        {
            OnLoad,
            OnReady,
            OnTouch,
            OnItemComplete,
            OnEditorLoad,
            OnCustom,
            OnExit
        };
        
        // Command types
        public static CommandType CommandNOP = new CommandType("Do Nothing", new List<DataType>(), false);
        /// <summary>
        /// Each CommandType takes a name, the DataTypes of its parameters in order, and a flag that
        /// is true only for Move Camera.
        /// </summary>
        public static CommandType CommandDestoyColour = new CommandType("Destroy Colour", new List<DataType> { DataType.BlockerColour }, false);
        public static CommandType CommandAddPoints = new CommandType("Add Points", new List<DataType> { DataType.Int }, false);
        public static CommandType CommandSay = new CommandType("Say", new List<DataType> { DataType.String }, false);
        public static CommandType CommandCheckpoint = new CommandType("Set Checkpoint", new List<DataType>(), false);
        public static CommandType CommandWin = new CommandType("Win Game", new List<DataType>(), false);
        public static CommandType CommandLose = new CommandType("Lose Game", new List<DataType>(), false);
        public static CommandType CommandLoadDesign = new CommandType("Load Design", new List<DataType> { DataType.String }, false);
        public static CommandType CommandImage = new CommandType("Display Image", new List<DataType> { DataType.String }, false);
        public static CommandType CommandDisplayDesign = new CommandType("Display Design", new List<DataType> { DataType.String }, false);
        public static CommandType CommandDisplayChallenge = new CommandType("Display Challenge", new List<DataType> { DataType.Int }, false);
        public static CommandType CommandGotoChallenge = new CommandType("Go To Challenge", new List<DataType>(), false);
        public static CommandType CommandHide = new CommandType("Hide", new List<DataType>(), false);
        public static CommandType CommandReveal = new CommandType("Reveal", new List<DataType>(), false);
        public static CommandType CommandNewDesign = new CommandType("New Design", new List<DataType> { DataType.Int }, false);
        public static CommandType CommandShowQuizQuestion = new CommandType("Show Quiz Question", new List<DataType> { DataType.Int }, false);
        public static CommandType CommandMove = new CommandType("Move By", new List<DataType>(new[] { DataType.OneVector }), false);
        /// <summary>
        /// Its parameters are String, Float, String, ThreeVectors. UpdateUI gives the ThreeVectors
        /// entries camera point rows, and TriggerCommandID can pick a Move Camera command by its
        /// first String.
        /// </summary>
        public static CommandType CommandMoveCamera = new CommandType(
            "Move Camera",
            new List<DataType> { DataType.String, DataType.Float, DataType.String, DataType.ThreeVectors },
            true);
        public static CommandType CommandSetTransform = new CommandType("Set Transform", new List<DataType> { DataType.Float, DataType.ThreeVectors }, false);

        /// <summary>
        /// Saved scripts store command names, and Deserialise looks them up in this list and RobotCommandTypes.
        /// Renaming a type here stops older saves from loading.
        /// </summary>
        public static List<CommandType> CommandTypes = new List<CommandType>
        {
            CommandNOP,
            CommandDestoyColour,
            CommandAddPoints,
            CommandSay,
            CommandCheckpoint,
            CommandWin,
            CommandLose,
            CommandLoadDesign,
            CommandImage,
            CommandDisplayDesign,
            CommandDisplayChallenge,
            CommandGotoChallenge,
            CommandHide,
            CommandReveal,
            CommandNewDesign,
            CommandShowQuizQuestion,
            CommandMove,
            CommandMoveCamera,
            CommandSetTransform
        };

        // Additional command types for robot
        public static CommandType CommandForward = new CommandType("Go Forward", new List<DataType>(), false);
        public static CommandType CommandBackward = new CommandType("Go Backward", new List<DataType>(), false);
        public static CommandType CommandLeft = new CommandType("Turn Left", new List<DataType>(), false);
        public static CommandType CommandRight = new CommandType("Turn Right", new List<DataType>(), false);
        public static CommandType CommandRepeat = new CommandType("Repeat", new List<DataType> { DataType.Int }, false);
        public static CommandType CommandUntilBlocked = new CommandType("Repeat Until Blocked", new List<DataType>(), false);
        
        /// <summary>
        /// "Do Nothing" appears in both lists as the same instance, so Deserialise, which searches
        /// both lists, resolves it to the same type either way.
        /// </summary>
        public static List<CommandType> RobotCommandTypes = new List<CommandType>
        {
            CommandNOP,
            CommandForward,
            CommandBackward,
            CommandLeft,
            CommandRight,
            CommandRepeat,
            CommandUntilBlocked
        };

        // Additional event types for robot
        public static EventType OnRun = new EventType("Program");
        /// <summary>
        /// Robot scripts offer only this one event, shown as "Program" in the editor and saved
        /// under that name.
        /// </summary>
        public static List<EventType> RobotEventTypes = new List<EventType>
        {
            OnRun
        };

        public ItemObject itemObject;
        
        // "Global" variables
        public static bool deserialising = false;
        /// <summary>
        /// UpdateUI only ever sets this to true; nothing here sets it back to false.
        /// </summary>
        public bool isRobot = false;    // set when the item's name contains "robot"

        /// <summary>
        /// Cached by UpdateUI so that later calls without a GameKit argument reuse it.
        /// </summary>
        private GameKit gameKit;
        
        /// <summary>
        /// Runs as a coroutine on this component, so the trigger is lost if the GameObject is
        /// deactivated or destroyed before the delay ends.
        /// </summary>
        public void TriggerEventAfterDelay(EventType eType, float delay) => StartCoroutine(TriggerAfterDelay(eType, delay));

        IEnumerator TriggerAfterDelay(EventType etype, float delay)
        {
            // WaitForSeconds uses scaled time, so a time scale of zero holds the trigger back
            // until time runs again.
            yield return new WaitForSeconds(delay);
            TriggerEvent(etype);
        }
        
        /// <summary>
        /// Runs every command of every Event whose type matches, in list order and synchronously,
        /// and logs when none matches. Commands must not add or remove entries in EventTriggers or
        /// in the commands list being run, because changing a List during foreach throws.
        /// </summary>
        public void TriggerEvent(EventType etype)
        {
            Debug.Log("[" + this.name + "]: Event " + etype.name + " triggered");

            bool triggered = false;

            foreach (var tEvent in EventTriggers)
            {
                if (tEvent.e == etype)
                {
                    triggered = true;
                    Debug.Log("[" + this.name + "]: running " + tEvent.commands.Count + " commands:");
                    foreach (var command in tEvent.commands)
                    {
                        Debug.Log("InvokingCommand " + command.command.name + " on script with parent " + gameObject.name + " at " + transform.position);
                        command.InvokeCommand(this.gameObject);
                    }
                }
            }

            if (!triggered)
            {
                Debug.Log("[" + this.name + "]: ... but we didn't have a trigger for that.");
            }

        }

        /// <summary>
        /// Like TriggerEvent, but only commands whose first parameter string equals commandID run,
        /// and commands with no parameters are skipped. For example, a Move Camera command whose
        /// first String is "intro" runs for commandID "intro" and for no other.
        /// </summary>
        public void TriggerCommandID(EventType etype, string commandID)
        {
            Debug.Log("[" + this.name + "]: Event " + etype.name + " triggered for command ID " + commandID);

            bool triggered = false;

            foreach (var tEvent in EventTriggers)
            {
                if (tEvent.e == etype)
                {
                    foreach (var command in tEvent.commands)
                    {
                        if (command.parameters.Count > 0 && command.parameters[0].str == commandID)
                        {
                            triggered = true;
                            Debug.Log("InvokingCommand " + command.command.name + " on script " + gameObject.name + " at " + transform.position);
                            command.InvokeCommand(this.gameObject);
                        }
                    }
                }
            }

            if (!triggered)
            {
                Debug.Log("[" + this.name + "]: ... but we didn't find the command.");
            }

        }
        
        /// <summary>
        /// Picks commands of the given event type by linkFilterID rather than by parameter. String
        /// equality means a null linkID matches commands whose linkFilterID is also null.
        /// </summary>
        public void TriggerLinkedCommand(EventType etype, string linkID)
        {
            Debug.Log("[" + this.name + "]: Event " + etype.name + " triggered for link ID " + linkID);

            bool triggered = false;

            foreach (var tEvent in EventTriggers)
            {
                if (tEvent.e == etype)
                {
                    foreach (var command in tEvent.commands)
                    {
                        // Matches on linkFilterID, whether or not the command has parameters.
                        if (command.linkFilterID == linkID)
                        {
                            triggered = true;
                            Debug.Log("InvokingCommand " + command.command.name + " on script " + gameObject.name + " at " + transform.position);
                            command.InvokeCommand(this.gameObject);
                        }
                    }
                }
            }

            if (!triggered)
            {
                Debug.Log("[" + this.name + "]: ... but we didn't find the command.");
            }

        }

        /// <summary>
        /// Invokes one command directly, with no event lookup. The camera editor's Play buttons
        /// bind to it through an EventDelegate that names the method as a string, so renaming it
        /// breaks those buttons.
        /// </summary>
        public void TriggerCommand(Command c)
        {
            Debug.Log("InvokingCommand " + c.command.name + " on script " + gameObject.name + " at " + transform.position);
            c.InvokeCommand(this.gameObject);
        }
        
        /// <summary>
        /// Returns true at the first Event of the type, even if that Event has no commands. Because
        /// UpdateUI adds an empty Event for every listed type, this returns true for all of them
        /// once UpdateUI has run.
        /// </summary>
        public bool RespondsToEvent(EventType etype)
        {
            foreach (var tEvent in EventTriggers)
            {
                if (tEvent.e == etype)
                {
                    Debug.Log("[" + this.name + "]: responds to events of type " + tEvent.e.name);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the events in order and returns the first command of that type found, or null
        /// if there is none.
        /// </summary>
        public Command GetCommandOfType(CommandType ctype)
        {
            foreach (var tEvent in EventTriggers)
            {
                Debug.Log("[" + this.name + "]: searching " + tEvent.commands.Count + " commands of type " + tEvent.e.name + " :");
                foreach (var command in tEvent.commands)
                {
                    if (command.command == ctype)
                    {
                        return command;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the script editor grid and builds one of three layouts chosen by the GameObject
        /// name: checkpoint-level buttons, camera path rows, or the general event and command
        /// editor. Each control is bound to a live Event, Command or Atom, and rows exist only for
        /// what the lists held when this ran.
        /// </summary>
        public void UpdateUI(bool isRobot = false, GameKit setGameKit = null)
        {

            Debug.Log("[" + this.name + "]: Updater UI");
            
            // The parameter shadows the field. The name check updates the parameter, the loops
            // below read the parameter, and the field is only set from it further down.
            if (name.ToUpper().Contains("ROBOT"))
            {
                isRobot = true;
            }

            // The GameKit comes from the argument first, then from the cached field, then from the
            // active game. The as-cast gives null when the active game is not a GameKit, which
            // ends the call with an error before the grid is touched.
            if (setGameKit != null)
            {
                gameKit = setGameKit;
            }

            if (gameKit == null)
            {
                gameKit = GameMaker.Instance.activeGame as GameKit;
            }

            if (gameKit == null)
            {
                Debug.LogError("gameKit was null. Gamekit not active or some other game selected?");
                return;
            }
            
            if (isRobot)
            {
                this.isRobot = true;
            }

            // Children are destroyed immediately and from the last index down, so the indices
            // still to visit stay valid and the old rows are gone before new ones are added and
            // positioned.
            for (int i = gameKit.scriptEditorGrid.transform.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(gameKit.scriptEditorGrid.transform.GetChild(i).gameObject);
            }

            // The list is emptied, and each new row's transform is then appended in creation
            // order.
            var updaterGridList = gameKit.scriptEditorGrid.GetChildList();
            updaterGridList.Clear();
            
            // Checkpoint items are recognised by a GameObject name equal to the enum member's
            // name.
            if (gameObject.name == ItemType.CheckpointLevel.ToString())
            {
                // With no events yet, this offers Create Design, a text box that links a design on
                // submit, and Set Previous Design, which appears only when previous designs exist.
                if (this.EventTriggers.Count == 0)
                {
                    UIButton createButton = Instantiate(gameKit.scriptOpenLevelButtonUIPrefab, gameKit.scriptEditorGrid.transform).GetComponent<UIButton>();

                    if (createButton != null)
                    {
                        // EventDelegate finds the GameKit method by name, so the parameters here
                        // follow that method's signature; index 0 is this GameObject.
                        EventDelegate dele = new EventDelegate(gameKit, "CheckpointCreateDesign");
                        dele.parameters[0].value = gameObject;
                        createButton.onClick.Add(dele);
                        createButton.GetComponentInChildren<UILabel>().text = "Create Design";
                    }

                    UIInput inputBox = Instantiate(gameKit.scriptLinkLevelInputUIPrefab, gameKit.scriptEditorGrid.transform).GetComponent<UIInput>();

                    if (inputBox != null)
                    {
                        EventDelegate dele = new EventDelegate(gameKit, "CheckpointLinkDesign");
                        dele.parameters[0].value = gameObject;
                        // The second argument is the input box itself, sent along with this
                        // GameObject when the box is submitted.
                        dele.parameters[1].value = inputBox;
                        inputBox.onSubmit.Add(dele);
                    }

                    if (gameKit.previousDesigns.Count > 0)
                    {
                        UIButton previousButton = Instantiate(gameKit.scriptOpenLevelButtonUIPrefab, gameKit.scriptEditorGrid.transform).GetComponent<UIButton>();

                        if (previousButton != null)
                        {
                            EventDelegate dele = new EventDelegate(gameKit, "CheckpointSetPrevious");
                            dele.parameters[0].value = gameObject;
                            previousButton.onClick.Add(dele);
                            previousButton.GetComponentInChildren<UILabel>().text = "Set Previous Design";
                        }
                    }
                    
                }
                else
                {
                    UIButton loadButton = Instantiate(gameKit.scriptOpenLevelButtonUIPrefab, gameKit.scriptEditorGrid.transform).GetComponent<UIButton>();

                    if (loadButton != null)
                    {
                        EventDelegate dele = new EventDelegate(gameKit, "CheckpointLoadDesign");
                        // Assumes that the first event's first command has a first parameter
                        // holding the design uid. An Event with no commands, or a command with no
                        // parameters, makes this indexing throw.
                        string uid = this.EventTriggers[0].commands[0].parameters[0].str;
                        dele.parameters[0].value = uid;
                        Debug.Log("Added CheckpointLoadDesign button to UI with uid " + uid);
                        loadButton.onClick.Add(dele);
                    }

                    // Offered only on this branch, where events already exist.
                    UIButton detachButton = Instantiate(gameKit.scriptOpenLevelButtonUIPrefab, gameKit.scriptEditorGrid.transform).GetComponent<UIButton>();

                    if (detachButton != null)
                    {
                        EventDelegate dele = new EventDelegate(gameKit, "CheckpointDetachDesign");
                        dele.parameters[0].value = gameObject;
                        detachButton.onClick.Add(dele);
                        detachButton.GetComponentInChildren<UILabel>().text = "Detach Design";
                    }
                }

            }
            else if (gameObject.name == ItemType.CameraWaypoints.ToString())
            {

                // Every listed event type gets an Event if it is missing, so the editor always
                // shows one row per type. Here the Add button calls CameraPathAdd rather than
                // Event.NewCommand.
                foreach (var etype in isRobot ? RobotEventTypes : EventTypes)
                {
                    // SingleOrDefault throws if two Events share this type, so EventTriggers must
                    // hold at most one Event per type, and Deserialise does not check this.
                    Event eType = this.EventTriggers.SingleOrDefault(x => x.e == etype);

                    if (eType == null)
                    {
                        Debug.Log("Didn't find an event for " + etype.name + ", creating");
                        eType = new Event(this, etype);
                        this.EventTriggers.Add(eType);
                    }

                    GameObject eventGO = Instantiate(gameKit.scriptEventUIPrefab, gameKit.scriptEditorGrid.transform);
                    eventGO.GetComponentInChildren<UILabel>().text = etype.name;
                    
                    EventDelegate dele = new EventDelegate(gameKit, "CameraPathAdd");
                    dele.parameters[0].value = this.gameObject;
                    dele.parameters[1].value = eType;
                    eventGO.GetChildByName("button (Add)").GetComponent<UIButton>().onClick.Add(dele);
                    eventGO.GetChildByName("button (Clear)").GetComponent<UIButton>().onClick.Add(new EventDelegate(eType.ClearCommands));
                    

                    updaterGridList.Add(eventGO.transform);

                    if (eType != null)
                    {
                        foreach (var c in eType.commands)
                        {
                            // Each camera command row gets Add, Clear and Play buttons bound to
                            // the command itself, and Play calls TriggerCommand to run it at once.
                            GameObject commandGO = Instantiate(gameKit.scriptCommandUIMoveCameraPrefab, gameKit.scriptEditorGrid.transform);

                            var waypointName = c.parameters[0].str;
                            
                            dele = new EventDelegate(gameKit, "CameraPathAddPoint");
                            dele.parameters[0].value = this.gameObject;
                            dele.parameters[1].value = c;
                            commandGO.GetChildByName("button (Add)").GetComponent<UIButton>().onClick.Add(dele);

                            dele = new EventDelegate(gameKit, "CameraPathClearPoints");
                            dele.parameters[0].value = this.gameObject;
                            dele.parameters[1].value = c;
                            commandGO.GetChildByName("button (Clear)").GetComponent<UIButton>().onClick.Add(dele);
                            
                            dele = new EventDelegate(this, "TriggerCommand");
                            dele.parameters[0].value = c;
                            commandGO.GetChildByName("button (Play)").GetComponent<UIButton>().onClick.Add(dele);
                            
                            updaterGridList.Add(commandGO.transform);

                            Debug.Log(".COMMAND: " + c.command.name);
                            // Indexed so that each camera point row can pass its parameter index
                            // to the delete, show and set handlers. The indices are fixed when the
                            // row is built, so they match only while the parameter list keeps that
                            // order.
                            for (int paramIndex = 0; paramIndex < c.parameters.Count; paramIndex++)
                            {
                                var atom = c.parameters[paramIndex];

                                if (atom.type == DataType.ThreeVectors)
                                {
                                    GameObject pointGO = Instantiate(gameKit.scriptDataTypeUICameraPointPrefab, gameKit.scriptEditorGrid.transform);

                                    dele = new EventDelegate(gameKit, "CameraPathDeletePoint");
                                    dele.parameters[0].value = this.gameObject;
                                    dele.parameters[1].value = c;
                                    dele.parameters[2].value = paramIndex;
                                    pointGO.GetChildByName("button (Clear)").GetComponent<UIButton>().onClick.Add(dele);

                                    dele = new EventDelegate(gameKit, "CameraPathShowPoint");
                                    dele.parameters[0].value = this.gameObject;
                                    dele.parameters[1].value = c;
                                    dele.parameters[2].value = paramIndex;
                                    pointGO.GetChildByName("button (Show)").GetComponent<UIButton>().onClick.Add(dele);

                                    dele = new EventDelegate(gameKit, "CameraPathSetPoint");
                                    dele.parameters[0].value = this.gameObject;
                                    dele.parameters[1].value = c;
                                    dele.parameters[2].value = paramIndex;
                                    pointGO.GetChildByName("button (Set)").GetComponent<UIButton>().onClick.Add(dele);

                                    updaterGridList.Add(pointGO.transform);

                                }
                                else
                                {
                                    GameObject parameterGO = Instantiate(gameKit.scriptParameterUIPrefab, gameKit.scriptEditorGrid.transform);
                                    // The field is filled with the current value before the change
                                    // handler is attached, so filling it cannot write back through
                                    // SetParameter.
                                    parameterGO.GetComponentInChildren<UIInput>().value = atom.ToString();
                                    parameterGO.GetComponentInChildren<UIInput>()
                                        .onChange.Add(new EventDelegate(atom.SetParameter));
                                    updaterGridList.Add(parameterGO.transform);
                                }

                                Debug.Log("..ATOM: " + atom.ToString());


                            }
                        }
                    }
                }
            }
            else
            {
                // The general editor creates missing Events per type as the camera branch does,
                // but binds Add to Event.NewCommand.
                foreach (var etype in isRobot ? RobotEventTypes : EventTypes)
                {
                    Event eType = this.EventTriggers.SingleOrDefault(x => x.e == etype);

                    if (eType == null)
                    {
                        Debug.Log("Didn't find an event for " + etype.name + ", creating");
                        eType = new Event(this, etype);
                        this.EventTriggers.Add(eType);
                    }

                    GameObject eventGO = Instantiate(gameKit.scriptEventUIPrefab, gameKit.scriptEditorGrid.transform);
                    eventGO.GetComponentInChildren<UILabel>().text = etype.name;
                    eventGO.GetChildByName("button (Add)").GetComponent<UIButton>().onClick
                        .Add(new EventDelegate(eType.NewCommand));
                    eventGO.GetChildByName("button (Clear)").GetComponent<UIButton>().onClick
                        .Add(new EventDelegate(eType.ClearCommands));
                    updaterGridList.Add(eventGO.transform);

                    Debug.Log("EVENT: " + eType.e.name);

                    if (eType != null)
                    {
                        foreach (var c in eType.commands)
                        {
                            // Commands under "On Item Complete" use the prefab with a link button
                            // and a filter box. The test compares the event name string, so it
                            // depends on that exact name.
                            GameObject commandGO = Instantiate(
                                eType.e.name == "On Item Complete" ? 
                                    gameKit.scriptCommandUIPrefabWithLink : 
                                    gameKit.scriptCommandUIPrefab, 
                                gameKit.scriptEditorGrid.transform);

                            // The popup is filled from the robot or the standard command list, so
                            // a robot script offers only robot commands.
                            foreach (var ctype in isRobot ? RobotCommandTypes : CommandTypes)
                            {
                                commandGO.GetComponentInChildren<UIPopupListEx>().items.Add(ctype.name);
                            }

                            // The current command name is selected before Change is attached, so
                            // setting this initial selection cannot reach Change.
                            commandGO.GetComponentInChildren<UIPopupListEx>().value = c.command.name;
                            commandGO.GetComponentInChildren<UIPopupListEx>().onChange.Add(new EventDelegate(c.Change));

                            if (eType.e.name == "On Item Complete")
                            {
                                var linkDelegate = new EventDelegate(gameKit, "StartSelectingLinkedItemForParameter");
                                linkDelegate.parameters[0].value = c;
                                commandGO.GetChildByName("button (Link)").GetComponent<UIButton>().onClick
                                    .Add(linkDelegate);
                                // The link button shows "Linked" whenever the command holds a link
                                // point.
                                commandGO.GetChildByName("button (Link)").GetComponent<MEButton>()
                                    .SetState(c.link != null ? "Linked" : "Unlinked");

                                commandGO.GetComponentInChildren<UIInput>().value = c.linkFilterID;
                                commandGO.GetComponentInChildren<UIInput>()
                                    .onChange.Add(new EventDelegate(c.SetLinkFilterID));
                            }
                            
                            updaterGridList.Add(commandGO.transform);
                            
                            Debug.Log(".COMMAND: " + c.command.name);
                            // Parameters are edited as text rows, one per Atom in order, through
                            // Atom.SetParameter.
                            foreach (var atom in c.parameters)
                            {
                                GameObject parameterGO = Instantiate(gameKit.scriptParameterUIPrefab, gameKit.scriptEditorGrid.transform);
                                parameterGO.GetComponentInChildren<UIInput>().value = atom.ToString();
                                parameterGO.GetComponentInChildren<UIInput>()
                                    .onChange.Add(new EventDelegate(atom.SetParameter));
                                updaterGridList.Add(parameterGO.transform);
                                
                                Debug.Log("..ATOM: " + atom.ToString());
                            }
                        }
                    }
                }
            }

            // Lays out the grid's children once all rows have been added.
            gameKit.scriptEditorGrid.Reposition();
        }
        
        /// <summary>
        /// Writes each Event as an Event atom, then each of its commands as a Command atom followed
        /// by one atom per parameter. For example, On Touch with Add Points 5 becomes three atoms:
        /// Event "On Touch", Command "Add Points", and an Int atom whose i is 5.
        /// </summary>
        public List<DataModelGameKitAtom> Serialise()
        {
            List<DataModelGameKitAtom> atomList = new List<DataModelGameKitAtom>();

            foreach (var e in EventTriggers)
            {
                Debug.Log("EVENTTRIGGER: " + e.e.name);
                DataModel.DataModelGameKitAtom atom = new DataModelGameKitAtom();
                atom.type = DataModelGameKitDataType.Event;
                atom.str = e.e.name;
                atomList.Add(atom);

                foreach (var c in e.commands)
                {
                    Debug.Log( " COMMAND: " + c.command.name);
                    DataModel.DataModelGameKitAtom catom = new DataModelGameKitAtom();
                    catom.type = DataModelGameKitDataType.Command;
                    catom.str = c.command.name;
                    // A link is saved only when present, as its X, Y, Z in v0 with the filter ID
                    // in str2. A filter ID on an unlinked command is not saved.
                    if (c.link != null)
                    {
                        catom.v0 = new DataModel.SerializableVector3(c.link.X, c.link.Y, c.link.Z);
                        catom.str2 = c.linkFilterID;
                    }
                    atomList.Add(catom);

                    foreach (var p in c.parameters)
                    {
                        Debug.Log("  PARAM: " + p.type + ": " + p.ToString());
                        DataModel.DataModelGameKitAtom patom = new DataModelGameKitAtom();
                        // The DataType value is cast straight to the data model enum, so the two
                        // enums must keep matching numbers. No DataType may share a number with
                        // Event or Command, or Deserialise would misread the atom.
                        patom.type = (DataModelGameKitDataType)p.type;
                        patom.str = p.str;
                        patom.i = p.i;
                        patom.f = p.f;
                        // v0, v1 and v2 are written for parameters. The str, i and f fields are
                        // copied for every parameter whatever its type.
                        patom.v0 = new SerializableVector3(p.v0.x, p.v0.y, p.v0.z);
                        patom.v1 = new SerializableVector3(p.v1.x, p.v1.y, p.v1.z);
                        patom.v2 = new SerializableVector3(p.v2.x, p.v2.y, p.v2.z);
                        atomList.Add(patom);
                    }
                }
            }

            return atomList;

        }

        /// <summary>
        /// Rebuilds EventTriggers from a list in Serialise's order and resolves each name to the
        /// shared type instance. A null list leaves the script unchanged. An unknown name or a
        /// misplaced atom logs an error and returns, keeping whatever was built so far.
        /// </summary>
        public void Deserialise(List<DataModelGameKitAtom> list)
        {
            if (list == null)
            {
                Debug.Log("No list to deserialise.");
                return;
            }

            deserialising = true;

            // Existing triggers are dropped first, so the result holds only what the list
            // describes.
            this.EventTriggers.Clear();

            Event currentEvent = null;
            Command currentCommand = null;

            foreach (var atom in list)
            {
                if (atom.type == DataModelGameKitDataType.Event)
                {
                    currentEvent = null;

                    // Names are matched against EventTypes and RobotEventTypes.
                    foreach (var e in EventTypes.Concat(RobotEventTypes))
                    {
                        // The loop does not stop at a match, so if a name appeared in both lists
                        // the last match would win.
                        if (e.name == atom.str)
                        {
                            currentEvent = new Event(this, e);
                        }
                    }

                    if (currentEvent == null)
                    {
                        Debug.LogError("Unknown event name: " + atom.str);
                        return;
                    }

                    EventTriggers.Add(currentEvent);
                    Debug.Log("EVENT: " + currentEvent.e.name);
                }
                else if (atom.type == DataModelGameKitDataType.Command)
                {
                    if (currentEvent == null)
                    {
                        Debug.LogError("FATAL: Command with no event: " + atom.str);
                        return;
                    }

                    // Reset so that an unknown command name is caught below instead of the
                    // previous command being reused.
                    currentCommand = null;

                    // Names are matched against CommandTypes and RobotCommandTypes.
                    foreach (var c in CommandTypes.Concat(RobotCommandTypes))
                    {
                        if (c.name == atom.str)
                        {
                            currentCommand = new Command(currentEvent, c, null);

                            // Coordinates come back through an int cast, which drops any fraction,
                            // so 4.0 gives 4; str2 restores the filter ID saved with the link.
                            if (atom.v0 != null)
                            {
                                currentCommand.link =
                                    new PicaVoxelPoint(
                                        (int)atom.v0.x,
                                        (int)atom.v0.y,
                                        (int)atom.v0.z);
                                currentCommand.linkFilterID = atom.str2;
                            }
                        }
                    }

                    if (currentCommand == null)
                    {
                        Debug.LogError("Unknown command name: " + atom.str);
                        return;
                    }
                    
                    currentEvent.commands.Add(currentCommand);
                    Debug.Log( " COMMAND: " + currentCommand.command.name);

                }
                else
                {
                    if (currentEvent == null)
                    {
                        Debug.LogError("FATAL: Param with no event: " + atom.ToString());
                        return;
                    }

                    if (currentCommand == null)
                    {
                        Debug.LogError("FATAL: Command with no event: " + atom.ToString());
                        return;
                    }

                    // The type is cast back from the data model enum, mirroring Serialise, and the
                    // fields below are copied whatever the type.
                    Atom param = new Atom(currentCommand, (DataType)atom.type);

                    param.i = atom.i;
                    param.f = atom.f;
                    param.str = atom.str;

                    // Each vector is set only when present, so a missing one leaves the Atom's own
                    // value.
                    if (atom.v0 != null)
                    {
                        param.v0 = new Vector3(atom.v0.x, atom.v0.y, atom.v0.z);
                    }

                    if (atom.v1 != null)
                    {
                        param.v1 = new Vector3(atom.v1.x, atom.v1.y, atom.v1.z);
                    }

                    if (atom.v2 != null)
                    {
                        param.v2 = new Vector3(atom.v2.x, atom.v2.y, atom.v2.z);
                    }

                    // Parameters are appended in saved order. UpdateUI and the Trigger methods
                    // depend on this order because they read parameters by index.
                    currentCommand.parameters.Add(param);

                    Debug.Log("  ATOM: " + param.ToString());

                }
            }

            deserialising = false;
        }
    }
}
