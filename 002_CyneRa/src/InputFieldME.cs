using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.Serialization;

/* made to have unity input fiels behave like ngui input fields
 * they needed to have there style changed after pressing in an out of the field 
 */ 
public class InputFieldME: InputField{
	/// <summary>
	/// Left empty on purpose, so base Start does not run.
	/// </summary>
	protected override void Start()
	{
	}
	
	public override void OnSelect (BaseEventData eventData)
	{
		base.OnSelect(eventData);
		// The field is activated when selected, so it takes key input and shows its active style
		// at once, the way NGUI inputs do.
		base.ActivateInputField();
	}

	/// <summary>
	/// Deselect the input field.
	/// </summary>
	
	public override void OnDeselect (BaseEventData eventData)
	{
		base.OnDeselect(eventData);
		// Deactivating when focus is lost restores the inactive style.
		base.DeactivateInputField();			
	}
	
	public override void	OnUpdateSelected	(BaseEventData eventData){
		// for console input if the keyboard is open
		if(UIInput.selection == null){
			base.OnUpdateSelected(eventData);
		}
	}
}
