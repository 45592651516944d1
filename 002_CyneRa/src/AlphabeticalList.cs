/*
 * Builds a scrolling list from an alphabetically sorted array of names and keeps an A–Z strip
 * beside it for quick navigation. AddItemsToList creates one selectable row per item and records,
 * for each navigation letter, the vertical offset of its first row. Pressing or dragging on the
 * strip collider saves the pointer position. LateUpdate then maps that screen height to a letter,
 * and SelectLetterAt enlarges that letter and scrolls the panel to the stored offset. Clicks on
 * rows update currentItem, and SelectListItem sets the selection from code.
 */
using UnityEngine;

public class AlphabeticalList : MonoBehaviour {
	
    public GameObject itemPrefab;
    public float itemHeight;
	
    public UIScrollView listPanel;
    public UITable itemTable;
	/// <summary>
	/// Filled by AddItemsToList. SelectListItem cannot run before that, because it iterates this
	/// array.
	/// </summary>
	private UIButtonSelectable[] itemsInTable;
	
	//Left side navigation
	//Variables named following NGUI guidelines to avoid confusion
	public GameObject navigationCollider;
	public UILabel[] navigationLetters;
	/// <summary>
	/// Holds one offset per navigation letter, where -1 means no item starts under that letter.
	/// </summary>
	public float[] startPositionForLetter;
	public int marginSize = 20;
	/// <summary>
	/// A value of -1 means no letter is highlighted.
	/// </summary>
	private int currentLetterIndex = -1;
	private int letterDefaultSize = 1;
	
	private float navigationMin, navigationMax;
	private float navigationFactor;
	private bool calculatePosition = false;
	private Vector3 mousePosition;
	
	[HideInInspector] public string currentItem;
	private bool bInit = false;
	
	/// <summary>
	/// Init can already have run through AddItemsToList if that was called before Awake, so bInit
	/// keeps it from running twice.
	/// </summary>
	void Awake()
	{
		if(!bInit)
			Init();
	}
	
	void Init()
	{
		bInit = true;
		startPositionForLetter = new float[navigationLetters.Length];
		for( int i=0; i<startPositionForLetter.Length; ++i)
		{
			startPositionForLetter[i] = -1f;
		}
		
		if(navigationCollider != null)
		{
			UIEventListener colliderListener = UIEventListener.Get(navigationCollider);
			colliderListener.onPress += OnNavigationListPressed;
			colliderListener.onDrag += OnNavigationListDragged;
		}
		
		// Requires at least one navigation letter. Every letter is assumed to share this default
		// font size.
		letterDefaultSize = navigationLetters[0].fontSize;
	}
	
	void Start()
	{
		Camera cam = NGUITools.FindCameraForLayer(navigationCollider.layer);
		navigationMax = cam.WorldToScreenPoint(navigationCollider.GetComponent<Collider>().bounds.max).y - marginSize;
		navigationMin = cam.WorldToScreenPoint(navigationCollider.GetComponent<Collider>().bounds.min).y + marginSize;
		
		// Letters per screen pixel across the usable strip. For example, 26 letters between y=100
		// and y=500 gives a factor of 0.065.
		navigationFactor = navigationLetters.Length / (navigationMax - navigationMin);
	}
	
	void LateUpdate()
	{
		//Do this on LateUpdate to fix UIPanels clippings
		if(calculatePosition)
		{
			int letterIndex = 0;
			if(mousePosition.y <= navigationMin)
			{
				letterIndex = navigationLetters.Length-1;
			}
			else if(mousePosition.y < navigationMax)
			{
				// Letters are counted from the top. With the example above, a pointer at y=300
				// gives (500-300)*0.065 = 13, so index 13 is selected. A pointer at or above
				// navigationMax keeps index 0.
				letterIndex = (int)((navigationMax - mousePosition.y) * navigationFactor);
			}
			
			if(letterIndex != currentLetterIndex)
			{	
				SelectLetterAt(letterIndex);
			}
		}
	}
	
	// Control list when clicking on the navigation collider
	void OnNavigationListPressed(GameObject go, bool pressed)
	{
		if(pressed)
		{
			mousePosition = Input.mousePosition;
			calculatePosition = true;
			return;
		}
		
		calculatePosition = false;
		// Releasing the pointer only restores the highlighted letter's size and leaves the list
		// where it was scrolled.
		SelectLetterAt(-1);
	}
	
	void OnNavigationListDragged(GameObject go, Vector2 delta)
	{
		mousePosition = Input.mousePosition;
		calculatePosition = true;
	}
	
	void SelectLetterAt(int index)
	{
		if(currentLetterIndex >= 0 && currentLetterIndex < navigationLetters.Length)
			navigationLetters[currentLetterIndex].fontSize = letterDefaultSize;
		
		if(index >= 0 && index < navigationLetters.Length)
		{
			// The chosen letter is drawn at 1.5× size, so a default of 20 becomes 30.
			navigationLetters[index].fontSize = (int)(letterDefaultSize * 1.5f);
			
			Bounds listBounds = listPanel.bounds;
			Vector4 clipping = listPanel.panel.finalClipRegion;
			float finalPosition = listBounds.size.y;
			// An empty letter falls through to the next letter that has items. If no later letter
			// has items, the full list height is kept, which scrolls to the end.
			for(int i=index; i<startPositionForLetter.Length; ++i)
			{
				if(startPositionForLetter[i] >= 0)
				{
					finalPosition = startPositionForLetter[i];
					break;
				}
			}
			
			listPanel.DisableScroll();
			
			// When the target offset plus the clip height would reach past the list, the panel is
			// pinned to its end instead of scrolling beyond the content.
			if(finalPosition + clipping.w >= listBounds.size.y)
			{
				listPanel.PositionAtEnd();
			}
			else
			{
				// The current clip offset from the panel's base clip region is added to the target
				// offset before moving relatively.
				float movement = finalPosition + (clipping.y - listPanel.panel.baseClipRegion.y);
				listPanel.MoveRelative(new Vector3(0,movement,0));
			}
		}
		
		currentLetterIndex = index;
	}
	
	// Add newly discovered items to the list
	public void AddItemsToList(ref string[] items, ref string[] codes)
	{	
		if(!bInit)
			Init();
		
		itemsInTable = new UIButtonSelectable[items.Length];
		char currentLetter = ' ';
		int letterIndex = -1;
		for(int i=0; i<items.Length; ++i)
		{
			string label = items[i];
			char itemLetter = label.ToUpper()[0];
			if(currentLetter != itemLetter)
			{
				if(letterIndex < navigationLetters.Length-1)
				{
					//Find matching letter on navigation panel (if it doesn't exist, we use the last one)
					bool letterFound = false;
					// A letter's name is matched against the strip by the first character of its
					// GameObject name. Unmatched initials go to the last letter, and once the last
					// letter is reached no further offsets are recorded.
					for(int l=letterIndex+1; l<navigationLetters.Length; ++l)
					{
						if(navigationLetters[l].name[0] == itemLetter)
						{
							letterIndex = l;
							letterFound = true;
							break;
						}
					}
					
					if(!letterFound)
						letterIndex = navigationLetters.Length-1;
					
					// The row's offset is its index times the row pitch. For example, item 5 with
					// height 40 and padding 4 gives 5*44 = 220.
					startPositionForLetter[letterIndex] = i * (itemHeight + itemTable.padding.y);
				}
				currentLetter = itemLetter;
			}
			
			Transform itemTransform = ((GameObject)GameObject.Instantiate(itemPrefab)).transform;
			
			itemTransform.parent = itemTable.transform;
			itemTransform.localScale = Vector3.one;
			itemTransform.localPosition = Vector3.zero;
			// The row is named after its label, which is what SelectListItem matches on.
			itemTransform.name = label;
			
			itemTransform.Find("Items/Label").GetComponent<UILabel>().text = label;
			itemTransform.Find("Items/Icon").GetComponent<UISprite>().spriteName = codes[i];
			
			UIButtonSelectable buttonSelectable = itemTransform.GetComponent<UIButtonSelectable>();
			buttonSelectable.selectableButtonRoot = itemTable.transform;
			itemsInTable[i] = buttonSelectable;
			
			UIEventListener.Get(itemTransform.gameObject).onClick += OnListItemClicked;
		}
		// Asks the UITable to lay out the new rows.
		itemTable.repositionNow = true;
	}

	
    /// <summary>
    /// The button toggles itself before this runs, so a click that deselects leaves currentItem
    /// unchanged.
    /// </summary>
    void OnListItemClicked(GameObject go)
    {
		//If the button selectable has deselected itself, don't do anything
		if(go.GetComponent<UIButtonSelectable>().isSelected)
			currentItem = go.name;
    }
	
	/// <summary>
	/// Selects every row whose name equals newSelection and deselects all others. ChangeSelection
	/// is only called where the state actually differs.
	/// </summary>
	public void SelectListItem(string newSelection)
	{
        currentItem = newSelection;
        foreach (var item in itemsInTable)
        {
            if (item.name == newSelection)
            {
                if (!item.isSelected)
                {
                    item.ChangeSelection(true);
                }
            }
            else
            {
                if (item.isSelected)
                {
                    item.ChangeSelection(false);
                }
            }
        }
    }
}
