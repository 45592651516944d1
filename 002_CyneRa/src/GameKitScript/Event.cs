/*
 * Keeps one event type's ordered commands for a parent script. Adding or clearing commands
 * refreshes the parent's UI and, for non-robot scripts, saves the parent's serialised form into
 * the game item at its voxel position. Trigger passes the event type back to the parent.
 */
using System;
using System.Collections.Generic;
using PicaVoxel;
using UnityEngine;

namespace GameKitScript {
	[Serializable]
	public class Event {
		public Script parent;
		public EventType e;
		public PicaVoxelPoint point;
		public List<Command> commands;

		public Event(Script parent, EventType e) {
			this.parent = parent;
			this.e = e;
			commands = new List<Command>();
		}

		public void NewCommand() {
			NewCommand(null, null);
		}

		public void NewCommand(CommandType ct = null, List<Atom> initialParameters = null) {
			commands.Add(new Command(this, ct, initialParameters));
			parent.UpdateUI();
			// The save is skipped while Script.deserialising is set.
			if (!Script.deserialising) {
				if(parent.isRobot == false) {
					GameMaker.Instance.activeGame.GetItemAtPoint(World.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(parent.transform.position)).itemAtoms = parent.Serialise();
				}
			}
		}

		public void ClearCommands() {
			commands.Clear();
			parent.UpdateUI();
			if (!Script.deserialising) {
				if(parent.isRobot == false) {
					GameMaker.Instance.activeGame.GetItemAtPoint(World.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(parent.transform.position)).itemAtoms = parent.Serialise();
				}
			}
		}

		public void Trigger() {
			parent.TriggerEvent(e);
		}
	}
}
