using System;

using UnityEngine;

#region LocalData
/// <summary>
/// Holds fields for several notification kinds; unused fields keep their defaults.
/// </summary>
public class InAppNotification : ISearchable
{
	public int id;
	public string type;
	public string text;
	public string target_uid;
	public bool custom_icon;

	public string messageTitle;
	public string message;

	public string url = "";
	public string location = "";
	public string question = "";

	public int tokens;


	/// <summary>
	/// -1 is the default before a creator is assigned.
	/// </summary>
	public int creatorId = -1;
	public string name = "";
	public string language = "";

	/// <summary>
	/// -1 is the default before a target is assigned.
	/// </summary>
	public int targetId = -1;

	//swarm
	public bool isLocalized;
	public string pictureName;
	//chatbot
	public bool chatbotResponse;
	//social
	public int groupNum;

	public string textArgument; //swarm has one extra param in text!
	public string msgArgument; //swarm has one extra param in msg!
	public string msgArgument2; //swarm has one extra param in msg!
	//news
	public bool hasPoints;
	public int pointsValue;

	//ordering
	public DateTime createdAt;

	// ab testing key
	public int ab_key;

	/// <summary>
	/// Search key is the numeric id turned into text.
	/// </summary>
	public string GetId() { return id.ToString(); }
	public object GetValue() { return this; }
}
#endregion
