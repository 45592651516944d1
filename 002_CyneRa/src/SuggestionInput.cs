using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SuggestionInput : MonoBehaviour
{
    /// <summary>
    /// The UIInput the script is attached to
    /// </summary>
    private UIInput _input;

    private SL_NGUIInput _slInput;

    /// <summary>
    /// the index of the last position the cursor was at in the input
    /// </summary>
    private int _lastCursorIdx;

    /// <summary>
    /// The length of the contents of _input the last time it updated
    /// </summary>
    private int _previousLength;

    /// <summary>
    /// Debugging value, used to see if/when text is changed without OnValueChanged being called
    /// </summary>
    private string _previousString = string.Empty;

    /// <summary>
    /// The index of the suggestion to approve when submitting the comment
    /// </summary>
    private int _selectedIdx = -1;

    /// <summary>
    /// whether or not we're currently suggesting people to @
    /// </summary>
    private bool _suggesting;

    /// <summary>
    /// We ignore the space completion (because we use space after @userName to close the suggestion menu without autocompleting)
    /// </summary>
    private bool _ignoreSpace;

    /// <summary>
    /// Stores all the known valid @ tags, along with their indexes
    /// </summary>
    private List<ValidAt> _validAts = new List<ValidAt>();

    /// <summary>
    /// The buttons in the suggestion menu
    /// </summary>
    private List<AtUserButton> _atUserButtons = new List<AtUserButton>();

    /// <summary>
    /// the panel that holds the suggestions
    /// </summary>
    public GameObject suggestionPanel;

    /// <summary>
    /// the UIGrid that holds the buttons
    /// </summary>
    public UIGrid suggestionGrid;

    /// <summary>
    /// the prefab for each suggestion button `
    /// </summary>
    public GameObject suggestionButtonPrefab;

    /// <summary>
    /// the most number of suggestion buttons to display
    /// </summary>
    public int maxSuggestions;

    // Use this for initialization
    void Awake ()
    {
        _input = GetComponent<UIInput>();
        _slInput = GetComponent<SL_NGUIInput>();
        // The input is told suggestions exist, and text is not fully selected on focus, so the
        // cursor stays where the student clicks.
        _input.hasSuggestions = true;
        _input.onSelect.Add(new EventDelegate(SelectedInput));
        _input.selectAllTextOnFocus = false;
        _input.onDeselect.Add(new EventDelegate(DeselectedInput));
    }

    private void Start()
    {
    }

    // Update is called once per frame
    void Update ()
    {
        if (_input.isSelected)
        {
            // Polling catches cursor moves made with the mouse or arrow keys, which change no
            // text.
            if (_input.cursorPosition != _lastCursorIdx && _input.value != string.Empty)
            {
                CursorMoved();
            }
            if (_suggesting)
            {
                if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    SelectDown();
                }
                else if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    SelectUp();
                }
                else if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
                {
                    SuggestSelected();
                }
            }
        }
    }

    /// <summary>
    /// Reacts to the cursor position being changed
    /// </summary>
    private void CursorMoved()
    {
        _lastCursorIdx = _input.cursorPosition;
        OnValueChanged();
    }

    /// <summary>
    /// Event called when the input changes
    /// </summary>
    public void OnValueChanged()
    {
        for (int i = 0; i < _validAts.Count; i++)
        {
            // Tags at or after a typed character (just before the cursor), or after a deleted one
            // (at the cursor), move by one; this assumes a single-character edit per update.
            if (_previousLength < _input.value.Length ? _input.cursorPosition - 1 <= _validAts[i].startIndex : _input.cursorPosition < _validAts[i].startIndex)
            {
                if (_previousLength < _input.value.Length)
                {
                    _validAts[i].startIndex++;
                }
                else if (_previousLength > _input.value.Length)
                {
                    _validAts[i].startIndex--;
                }
            }
        }

        var word = GetWordAtIndex(_input.value, _input.cursorPosition);
        // The character just before the cursor, or a space on empty input, tells whether a space
        // was just typed.
        char lastChar = (_input.value.Length > 0
            ? _input.value[_input.cursorPosition == 0 ? 0 : _input.cursorPosition - 1]
            : ' ');

        var deleted = false;
        if (_input.value.Length < _previousLength)
        {
            var startIdx = 0;
            var deletedValue = 0;
            // check if we're deleting a validAt
            foreach (var validAt in _validAts)
            {
                // A deletion inside a confirmed tag removes the whole tag rather than leaving part
                // of a name.
                if (_input.cursorPosition >= validAt.startIndex && _input.cursorPosition < validAt.endIndex)
                {
                    // The deleted character is already gone, so one character less than the tag
                    // length is removed; for "@sam" that is 3.
                    var newInput = _input.value.Remove(validAt.startIndex, validAt.text.Length - 1);
                    _input.value = newInput;
                    deleted = true;
                    startIdx = validAt.startIndex;
                    deletedValue = validAt.text.Length - 1;
                    _input.isSelected = true;
                    SetCursorPosition(validAt.startIndex);
                    _validAts.Remove(validAt);
                    break;
                }
            }

            if (deleted)
            {

                for (int i = 0; i < _validAts.Count; i++)
                {
                    var validAt = _validAts[i];

                    if (validAt.startIndex > startIdx)
                    {
                        // Tags after the removed one move left by the same count so their indexes
                        // still match the text.
                        validAt.startIndex -= deletedValue;
                    }
                }

                CloseSuggestions();
            }
        }


        if (!deleted)
        {
            // if we aren't suggesting names, and the current word starts with @, start suggesting
            if (!_suggesting && word.StartsWith("@"))
            {
                OpenSuggestions(word);
            }
            else if (_suggesting)
            {
                if (lastChar == ' ' && !_ignoreSpace)
                {
                    // The word before the space is checked, because the word at the cursor is now
                    // empty.
                    var prevWord = GetWordAtIndex(_input.value, _input.cursorPosition - 1);


                    // we clicked on a space, and we shouldn't ignore space
                    if (suggestionGrid.transform.childCount > 0 &&
                        prevWord.ToLower() == _atUserButtons[0].label.text.ToLower())
                    {
                        // if we typed the username exactly while it was the top suggestion, autocomplete
                        SuggestionPressed(_atUserButtons[0].label.text, true);
                    }
                    else
                    {
                        // no suggestions, or the word we typed isn't the top (EXACT) suggestion, so close the suggestions
                        CloseSuggestions();
                    }
                }
                else if (!word.StartsWith("@"))
                {
                    // we aren't trying to @ anyone, so close the suggestions
                    CloseSuggestions();
                }
                else
                {
                    // still have a chance  of @'ing someone, so update the suggestions to be names that start with whatever word we're on
                    UpdateSuggestionList(word);
                }
            }

        }
        // Saved last so the next call can tell typing from deleting.
        _previousLength = _input.value.Length;

        _previousString = _input.value;

        // The ignore applies to one change only, the space added by SuggestionPressed.
        if (_ignoreSpace)
        {
            _ignoreSpace = false;
        }
    }

    /// <summary>
    /// Converts any text that is in this type @[username] into color coded text so the user can see the @ tags
    /// </summary>
    private void SelectedInput()
    {
        bool completed = false;
        int iterations = 0;
        while (completed == false)
        {
            // Submitted text wraps each tag in this color markup; it is removed here and the tag
            // is recorded as old so it is not sent again.
            var index = _input.value.IndexOf("[c][9E58A2]");
            if (index == -1)
            {
                completed = true;
            }
            else
            {
                iterations++;
                var endIndex = index + "[c][9E58A2]".Length;
                // Assumes each opening marker has its closing marker after it; the first closing
                // marker is taken.
                var colonIndex = _input.value.IndexOf("[-][/c]");
                var parseString = _input.value.Substring(endIndex, (colonIndex - endIndex));
                var newInput = _input.value.Remove(colonIndex, "[-][/c]".Length);
                newInput = newInput.Remove(index, "[c][9E58A2]".Length);
                _input.value = newInput;

                // The index is where the marker was, and the marker has been removed, so it is now
                // where the tag starts in the cleaned text.
                _validAts.Add(new ValidAt(index, parseString, true));
            }
        }
    }

    /// <summary>
    /// Performs any suggestion-related tasks for when the user clicks away
    /// </summary>
    private void DeselectedInput()
    {
        CloseSuggestions();
    }

    /// <summary>
    /// Returns whether or not the user input resulted in a valid @ tag
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    private bool ContainsValidAt(string input)
    {
        foreach (ValidAt validAt in _validAts)
        {
            if (validAt.text == input)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the ValidAT that starts at a certain index
    /// </summary>
    /// <param name="startIndex"></param>
    private void RemoveValidAt(int startIndex)
    {
        foreach (ValidAt validAt in _validAts)
        {
            if (validAt.startIndex == startIndex)
            {
                _validAts.Remove(validAt);
                break;
            }
        }
    }

    /// <summary>
    /// Gets the ValidAt with the specified index (start character), or returns null
    /// </summary>
    /// <param name="idx"></param>
    /// <returns></returns>
    private ValidAt GetValidAtAtIndex(int idx)
    {
        foreach (ValidAt validAt in _validAts)
        {
            if (validAt.startIndex == idx)
            {
                return validAt;
            }
        }
        return null;
    }

    /// <summary>
    /// Event called when the message is submitted, to find and look through tags and request data
    /// </summary>
    public void OnSubmit()
    {
        var parseNames = new List<string>();
        bool finished = false;

        string scanString = _input.value;
        string newInput = _input.value;
        var iterations = 0;

        while (finished == false)
        {
            // Scanning from the last @ backwards means adding markup never moves the positions of
            // @ signs not yet handled.
            int atIdx = scanString.LastIndexOf('@');
            if (atIdx != -1)
            {
                var validAt = GetValidAtAtIndex(atIdx);
                if (validAt != null)
                {
                    // The closing marker is inserted before the opening one so the start index
                    // stays correct.
                    newInput = newInput.Insert(validAt.startIndex + validAt.text.Length, "[-][/c]");
                    newInput = newInput.Insert(validAt.startIndex, "[c][9E58A2]");
                    if (!validAt.old)
                    {
                        parseNames.Add(validAt.text.TrimStart(new char[] { '@' }));
                    }
                }
                else
                {
                    // An @ that was typed without a suggestion is still colored and its name still
                    // sent.
                    string word = GetWordAtIndex(scanString, atIdx);
                    newInput = newInput.Insert(atIdx + word.Length, "[-][/c]");
                    newInput = newInput.Insert(atIdx, "[c][9E58A2]");
                    parseNames.Add(word.TrimStart(new char[] { '@' }));
                }
                scanString = scanString.Substring(0, atIdx);
            }
            else
            {
                finished = true;
            }
            iterations++;
            // Caps the loop at 26 passes; with more @ signs the earlier ones are left without
            // color.
            if (iterations > 25)
            {
                Debug.Log("force exiting OnSubmit while loop\n"
                    + "atIdx = " + atIdx
                    + "\nscanString = " + scanString
                    + "\nnewInput = " + newInput);
                finished = true;
            }
        }
        _input.value = newInput;
        // The markup added above only shows as color when encoding is on.
        _input.label.supportEncoding = true;
        _slInput.OnTextChanged();

        CloseSuggestions();
        if (parseNames.Count == 0)
        {
            // null, not an empty list, means there are no names to notify.
            SelectedGalleryItem.Instance.SubmitComment(null);
        }
        else
        {
            SelectedGalleryItem.Instance.SubmitComment(parseNames);
        }
        _input.isSelected = false;
        _validAts.Clear();
    }

    /// <summary>
    /// Selects a down name to suggest to
    /// </summary>
    private void SelectDown()
    {
        // Stops at the last button; from -1 the first Down selects index 0.
        if (_selectedIdx == suggestionGrid.transform.childCount - 1)
        {
            return;
        }
        if (_selectedIdx > -1)
        {
            _atUserButtons[_selectedIdx].selected.SetActive(false);
        }
        _selectedIdx++;
        _atUserButtons[_selectedIdx].selected.SetActive(true);
    }

    /// <summary>
    /// Selects an up name to suggest to
    /// </summary>
    private void SelectUp()
    {
        // Stops at the first button, and with nothing selected (-1).
        if (_selectedIdx <= 0)
        {
            return;
        }
        if (_selectedIdx > -1)
        {
            _atUserButtons[_selectedIdx].selected.SetActive(false);
        }
        _selectedIdx--;
        _atUserButtons[_selectedIdx].selected.SetActive(true);
    }

    /// <summary>
    /// Returns the word at the specified index (defined by spaces)
    /// </summary>
    /// <param name="input"></param>
    /// <param name="cursorPosition"></param>
    /// <returns></returns>
    private string GetWordAtIndex(string input, int cursorPosition)
    {
        foreach (ValidAt validAt in _validAts)
        {
            // Inside a confirmed tag the whole tag counts as the word, even with spaces in it;
            // this checks the live cursor, not the position passed in.
            if (_input.cursorPosition > validAt.startIndex && _input.cursorPosition < validAt.endIndex)
            {
                return validAt.text;
            }
        }

        // The next space at or after the position ends the word; for "hi @jo x" at position 5 the
        // word is "@jo".
        int endOfWordIndex = (input.Length == 0 ? -1 : input.IndexOf(' ', cursorPosition)); // find the next space
        var word = string.Empty;
        if (endOfWordIndex != -1) // check if it was found
        {
            word = input.Substring(0, endOfWordIndex); // if it was, make the word everything up until the space
        }
        else
        {
            word = input; // if it wasn't found, we're at the end of the string, so the word is the whole string
        }

        if (word.LastIndexOf(' ') != -1) // remove any spaces before it
        {
            word = word.Substring(1 + word.LastIndexOf(' '));
        }
        return word;
    }

    /// <summary>
    /// Returns the starting index of the word at the specified index
    /// </summary>
    /// <param name="input"></param>
    /// <param name="cursorPosition"></param>
    /// <returns></returns>
    private int GetWordStartIndexAtIndex(string input, int cursorPosition)
    {
        // Same word bounds as GetWordAtIndex but returns the start; it does not look at confirmed
        // tags.
        int endOfWordIndex = input.IndexOf(' ', cursorPosition); // find the next space

        var word = string.Empty;
        if (endOfWordIndex != -1) // check if it was found
        {
            word = input.Substring(0, endOfWordIndex); // if it was, make the word everything up until the space
        }
        else
        {
            word = input; // if it wasn't found, we're at the end of the string, so the word is the whole string
        }

        if (word.LastIndexOf(' ') != -1) // remove any spaces before it
        {
            return (word.LastIndexOf(' ') + 1);
        }
        return 0;



    }

    /// <summary>
    /// Opens and populates the suggestion grid
    /// </summary>
    /// <param name="word"></param>
    private void OpenSuggestions(string word)
    {
        suggestionPanel.SetActive(true);

        UpdateSuggestionList(word);

        _suggesting = true;
    }

    /// <summary>
    /// Closes, clears and hides the suggestion grid
    /// </summary>
    private void CloseSuggestions()
    {
        ClearList();
        _selectedIdx = -1;
        suggestionPanel.SetActive(false);
        _suggesting = false;
    }

    /// <summary>
    /// Updates the suggestion list to the latest names that start with the specified word
    /// </summary>
    /// <param name="word"></param>
    private void UpdateSuggestionList(string word)
    {
        ClearList();
        word = word.TrimStart(new char[] { '@' });
        foreach (string name in SocialManager.Instance.userList.GetMatchingNames(word, maxSuggestions))
        {
            var suggestion = NGUITools.AddChild(suggestionGrid.gameObject, suggestionButtonPrefab);
            // Reset to zero; the grid sets the real positions one frame later.
            suggestion.transform.localPosition = Vector2.zero;
            var _button = suggestion.GetComponent<AtUserButton>();
            _button.SetUser(name, -1, "");

            var eventDelegate = new EventDelegate(this, "SuggestionPressed");
            // Each button carries its own name, so a click never depends on selection state.
            eventDelegate.parameters[0] = new EventDelegate.Parameter(name);
            suggestion.GetComponent<UIButton>().onClick.Add(eventDelegate);

            _atUserButtons.Add(_button);
        }

        // Destroy takes effect at frame end, so repositioning now would still count the old
        // buttons.
        StartCoroutine(RepositionGrid());
    }

    /// <summary>
    /// Repositions the suggestion grid, and sets selected to the right index
    /// </summary>
    /// <returns></returns>
    private IEnumerator RepositionGrid()
    {
        yield return null; // wait until next frame (let the UIGrid update),
        suggestionGrid.Reposition(); // then reposition
        if (_selectedIdx != -1)
        {
            // A shorter list moves the selection to its last item.
            if (_selectedIdx > suggestionGrid.transform.childCount - 1)
            {
                _selectedIdx = suggestionGrid.transform.childCount - 1;
            }
            else if (suggestionGrid.transform.childCount == 0)
            {
                _selectedIdx = -1;
            }
            if (_selectedIdx != -1)
            {
                _atUserButtons[_selectedIdx].selected.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Deletes all the suggestion buttons and clears the list
    /// </summary>
    private void ClearList()
    {
        for (int i = suggestionGrid.transform.childCount - 1; i >= 0; i--)
        {
            // Goes backwards so the child indexes stay valid while destroying.
            Destroy(suggestionGrid.GetChild(i).gameObject);
        }
        _atUserButtons.Clear();
    }

    /// <summary>
    /// Similar to SuggestionPressed, but grabs the string from the AtUserButton at the selectedIdx
    /// </summary>
    public void SuggestSelected()
    {
        if (_selectedIdx > -1)
        {
            // Set before inserting the name, so the input can tell this Enter picked a name and
            // did not submit.
            _input.justSuggested = true;
            string suggestion = _atUserButtons[_selectedIdx].label.text.TrimStart(new char[] { '@' });
            SuggestionPressed(suggestion);
        }
    }

    /// <summary>
    /// Event called whenever we select one of the suggested names. Adds the relevant text and validAt
    /// </summary>
    /// <param name="suggestion"></param>
    public void SuggestionPressed(string suggestion, bool pressedSpace = false)
    {
        // After a typed space the word sits one character before the cursor.
        var word = GetWordAtIndex(_input.value, pressedSpace ? _input.cursorPosition - 1 : _input.cursorPosition);
        var wordIndex = GetWordStartIndexAtIndex(_input.value, pressedSpace ? _input.cursorPosition - 1 : _input.cursorPosition);

        // Picking the same name twice at the same spot does nothing, so no second tag is added.
        if (ValidAtExists(wordIndex, (suggestion.StartsWith("@") ? "" : "@") + suggestion)) return;

        string newInput = _input.value.Remove(wordIndex, word.Length);
        // A trailing space is added unless the student typed one, so the cursor ends past the
        // name.
        newInput = newInput.Insert(wordIndex, (suggestion.StartsWith("@") ? "" : "@") + suggestion + ((pressedSpace ? "" : " ")));
        // Tags after the replaced word move by as many characters as the text grew.
        foreach (ValidAt validAt in _validAts)
        {
            if (validAt.startIndex > wordIndex)
            {
                validAt.startIndex += newInput.Length - _input.value.Length;
            }
        }
        
        // if we didn't press space when adding the name (which means we used the validAts method) then ignore space until someone hits enter
        if (!pressedSpace)
        {
            _ignoreSpace = true;
        }

        // set the text, add this ValidAt, focus the input, set the cursor to the end of the string, and close the suggestions
        _input.value = newInput;
        _validAts.Add(new ValidAt(wordIndex, (suggestion.StartsWith("@") ? "" : "@") + suggestion, false));
        _input.isSelected = true;
        // The cursor goes to the end of the text, even if the tag was placed in the middle.
        SetCursorPosition(_input.value.Length);
        CloseSuggestions();
    }

    /// <summary>
    /// Sets the cursor position
    /// </summary>
    /// <param name="idx"></param>
    private void SetCursorPosition(int idx)
    {
        _input.cursorPosition = idx;
        _input.selectionStart = idx;
        _input.selectionEnd = idx;
    }

    private bool ValidAtExists(int startIdx, string word)
    {
        foreach (ValidAt validAt in _validAts)
        {
            if (validAt.startIndex == startIdx && validAt.text == word)
            {
                return true;
            }
        }
        return false;
    }
}

public class ValidAt
{
    public int startIndex;
    public int endIndex
    {
        get { return (startIndex + text.Length); }
    }
    public string text;
    /// <summary>
    /// True for tags found in text that was already submitted; their names are not sent again.
    /// </summary>
    public bool old;
    public ValidAt(int startIndex, string text, bool old)
    {
        this.startIndex = startIndex;
        this.text = text;
        this.old = old;
    }
}
