/*
 * Shows a chat message by setting the assigned label's text.
 */
using UnityEngine;

public class ChatBubble : MonoBehaviour 
{
	public UILabel msgLabel;

	public void SetText(string msg)
	{
		msgLabel.text = msg;
	}
}
