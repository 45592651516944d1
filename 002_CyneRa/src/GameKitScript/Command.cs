/*
 * A game kit script is built from these classes: a Command holds its CommandType and a list of
 * Atom parameters, each typed by a DataType, and the parent links run from Atom to Command to
 * Event to the script. UI callbacks read the active widget (UIInput.current or
 * UIPopupListEx.current) and write into an atom or command. After each edit, unless
 * Script.deserialising is set or the script belongs to a robot, the whole script is serialised
 * into itemAtoms of the active game's item at the voxel holding the script's object. InvokeCommand
 * checks the parameters against the CommandType and then runs the GameKit handler registered under
 * the command's name.
 */
using CyneRa.OAuth2;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using System.Net.Http;
using System.Net.Sockets;
using CyneRa.Utilities;
using PicaVoxel;
using SmartLocalization;

namespace GameKitScript{
	[Serializable]
	public class Atom {

		public Command parent;

		public DataType type;

		public string str;
		public int i;
		public float f;
		public Vector3 v0, v1, v2;

		public Atom(Command parent, DataType type) {
			this.parent = parent;
			this.type = type;
		}

		/// <summary>
		/// The same input text fills every field, whatever this atom's type. TryParse leaves i or f
		/// at 0 when the text is not a number. For vectors, the parentheses are stripped and the
		/// text is split on commas, so "(1,2,3)" gives three values and sets v0 to (1,2,3). v1 and
		/// v2 keep their old values unless at least six or nine values are given.
		/// </summary>
		public void SetParameter() {
			Debug.Log("Set paramater to: " + UIInput.current.value);
			this.str = UIInput.current.value;
			int.TryParse(UIInput.current.value, out i);
			float.TryParse(UIInput.current.value, out f);
			string[] values = UIInput.current.value.Replace("(", "").Replace(")", "").Split(',');
			float[] floats = new float[values.Length];
			for (int valuesIndex = 0; valuesIndex < values.Length; valuesIndex++)
			{
				float.TryParse(values[valuesIndex], out floats[valuesIndex]);
			}
			if (values.Length >= 3)
			{
				v0 = new Vector3(floats[0], floats[1], floats[2]);
			}
			if (values.Length >= 6)
			{
				v1 = new Vector3(floats[3], floats[4], floats[5]);
			}
			if (values.Length >= 9)
			{
				v2 = new Vector3(floats[6], floats[7], floats[8]);
			}
			// parent.parent.parent is the script: atom, then command, then event, then script.
			if (!Script.deserialising && !parent.parent.parent.isRobot)
			{
				var script = parent.parent.parent;
				var blockContainingScript = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(script.gameObject.transform.position);
				GameMaker.Instance.activeGame.GetItemAtPoint(blockContainingScript).itemAtoms = script.Serialise();
			}
		}

		/// <summary>
		/// Vector3.ToString writes its own parentheses, so SetParameter can parse this text back
		/// into vectors. Any type not listed here gives an empty string.
		/// </summary>
		public override string ToString() {
			if (type == DataType.String || type == DataType.Object || type == DataType.Command) {
				return this.str;
			}
			if (type == DataType.Int || type == DataType.BlockerColour)
			{
				return this.i.ToString();
			}
			if (type == DataType.Float) {
				return this.f.ToString();
			}
			if (type == DataType.OneVector) {
				return this.v0.ToString ();
			}
			if (type == DataType.TwoVectors) {
				return this.v0.ToString() + ","  + this.v1.ToString () ;
			}
			if (type == DataType.ThreeVectors) {
				return this.v0.ToString() + "," + this.v1.ToString() + "," + this.v2.ToString();
			}
			return "";
		}

	}

	public class CommandType {

		public string name;
		public List<DataType> parameters;
		public bool extendableParameters;

		public CommandType(string name, List<DataType> parameters, bool extendableParameters) {
			this.name = name;
			this.parameters = parameters;
			this.extendableParameters = extendableParameters;
		}

	}

	[Serializable]
	public class Command {

		public Event parent;

		public CommandType command;

		public List<Atom> parameters;

		public PicaVoxelPoint link;

		public string linkFilterID = "";

		/// <summary>
		/// A missing command type becomes Script.CommandNOP. Given atoms are re-parented to this
		/// command.
		/// </summary>
		public Command(Event parent, CommandType ct = null, List<Atom> initialParameters = null) {
			if (ct == null) {
				ct = Script.CommandNOP;
			}
			this.parent = parent;
			command = ct;
			if (initialParameters != null) {
				foreach (var p in initialParameters) {
					p.parent = this;
				}
				parameters = initialParameters;
			}
			else {
				parameters = new List<Atom> ();
			}

			// Construction saves the script too, so commands built while a script loads need
			// Script.deserialising set, or each one would overwrite itemAtoms with a half-built
			// script.
			if(!Script.deserialising && !this.parent.parent.isRobot)
            {
				var script = this.parent.parent;
				var blockContainingScript = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(script.gameObject.transform.position);
				GameMaker.Instance.activeGame.GetItemAtPoint(blockContainingScript).itemAtoms = script.Serialise();
			}
		}

		public void Change() {
			Debug.Log("Change: " + UIPopupListEx.current.value);
			// Robots choose from their own command list. Choosing a different command clears the
			// parameters and adds one fresh atom for each parameter type. The script is saved even
			// when the command did not change.
			foreach (CommandType ct in parent.parent.isRobot? Script.RobotCommandTypes :Script.CommandTypes) {
				if (ct.name == UIPopupListEx.current.value && command != ct) {
					command = ct;
					parameters.Clear ();
					foreach (var t in ct.parameters) {
						parameters.Add (new Atom(this, t));
					}
					parent.parent.UpdateUI ();
					break;
				}
			}
			if (!Script.deserialising && !this.parent.parent.isRobot)
			{
				var script = this.parent.parent;
				var blockContainingScript = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(script.gameObject.transform.position);
				GameMaker.Instance.activeGame.GetItemAtPoint(blockContainingScript).itemAtoms = script.Serialise();
			}
		}

		public void InvokeCommand(GameObject sender) {
			Debug.Log("Invoke command: " + command.name);
			// Extendable commands may take extra parameters but never fewer. For example, with
			// expected (Int, Float) and extendable set, three atoms pass, and only the first two
			// types are checked.
			if ((parameters.Count != command.parameters.Count && !command.extendableParameters)||
				parameters.Count < command.parameters.Count) {
				Debug.LogError("  Wrong number of params! " + parameters.Count + " != " + command.parameters.Count);
				return;
			}
			for (int i = 0; i < command.parameters.Count; ++i) {
				if (parameters[i].type != command.parameters[i]) {
                    Debug.LogError("  Wrong parameter type at " + i + " -- got " + parameters[i].type + ", expected " + command.parameters[i] + " sent by " + sender.name);
					return;
				}
			}
			// When the active game is not a GameKit, or has no handler under this name, the call
			// does nothing and logs no error.
			if (GameMaker.Instance.activeGame is GameKit) {
				GameKit gameKit = GameMaker.Instance.activeGame as GameKit;
				if (gameKit.commandDictionary.ContainsKey (this.command.name)) {
					gameKit.commandDictionary [this.command.name] (parameters, sender);
				}
			}
		}

		public void SetLinkFilterID()
        {
			Debug.Log("Set link filter ID to: " + UIInput.current.value);
			linkFilterID = UIInput.current.value;
			if (!Script.deserialising && !this.parent.parent.isRobot)
			{
				var script = this.parent.parent;
				var blockContainingScript = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(script.gameObject.transform.position);
				GameMaker.Instance.activeGame.GetItemAtPoint(blockContainingScript).itemAtoms = script.Serialise();
			}
		}
	}

	public class EventType {

		public string name;

		public EventType(string name) {
			this.name = name;
		}

	}
}
