/*
 * Scores how closely the user's scene matches each replayed step, from 0 to 100, and keeps one
 * entry per scored action for the final total. CalculateCurrentScore picks a rule by action type
 * through GetScoreBasedOnAction. Per-shape actions compare each replay shape with its linked user
 * shape in GetScoreBasedOnActionForSingleShape, using GetPositionScore and
 * GetColorSimilarityScore. CalculateTotalScore and GetNumScoreValues read the dictionary back.
 * InitReplayerScores must run first, because the dictionary is created only there.
 */
using DataModel;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ReplayerActionScore
{
	public int actionID;
	public float actionScore;
}

public class ReplayerScoreManager : MonoBehaviour
{
	/// <summary>
	/// Keyed by action index; each entry holds the colour-ignoring score, not the returned one.
	/// </summary>
	public Dictionary<int, ReplayerActionScore> replayerMatchScoreDict;

	public void InitReplayerScores()
	{
		if (replayerMatchScoreDict == null)
		{
			replayerMatchScoreDict = new Dictionary<int, ReplayerActionScore>();
		}

		replayerMatchScoreDict.Clear();
	}

	public float CalculateCurrentScore(int actionIndex, DesignEditorState actionState, bool scoring = false)
	{
		float score = 0;

		var unignoredScore = 0f;

		// The returned score includes colour, while the stored entry uses the colour-free variant.
		score = GetScoreBasedOnAction(actionState.actionType, out unignoredScore, scoring);

		var scoreInfo =
			new ReplayerActionScore()
			{
				actionID = actionIndex,
				actionScore = unignoredScore
			};

		// Boolean actions are scored but never stored. Any other repeated actionIndex makes
		// Dictionary.Add throw.
		if(actionState.actionType != UndoRedoType.Boolean)
		{
			replayerMatchScoreDict.Add(actionIndex, scoreInfo);

			Debug.Log($"Score {actionIndex} for state {actionState.actionType} is {scoreInfo.actionScore} scoring - {scoring}");

		}
		return score;
	}

	public float GetColorSimilarityScore(SerializableColor a, SerializableColor b)
	{
		float r = a.r - b.r;
		float g = a.g - b.g;
		float blue = a.b - b.b;
		// Euclidean distance over the primary colour channels. A difference of 10 in red alone
		// gives dist 10, a penalty of 3 and a score of 97.
		float dist = Mathf.Sqrt(r*r + g*g + blue*blue);

		return 100 - Mathf.Clamp(0.3f * dist,0, 100);
	}

	public float GetScoreBasedOnAction(UndoRedoType actionType, out float scoreIgnoringColour, bool scoring = false)
	{
		float score = 100;
		scoreIgnoringColour = 100; //doesn't matter in most cases

		int numErrors = 0;

		// Duplicate and remove actions are judged by grouping. With scoring set, this branch
		// leaves the score at 100.
		if (actionType == UndoRedoType.DuplicateShape ||
			actionType == UndoRedoType.RemoveShape)
		{
			if (!scoring)
			{
				// Zero while special mode is active or before the user has acted this step.
				if ((SpecialModeUIController.Instance != null && SpecialModeUIController.Instance.IsSpecialModeActive) || 
					!ReplayManager.Instance.HasActedThisStep)
				{
					score = 0;
					scoreIgnoringColour = 0;
				}
				else
				{
					var groupedShapesForUser = 0;
					var groupsUserToShape = new Dictionary<string, string>(); //will say what group the user put to instead
					var numForEachGroup = new Dictionary<string, int>();

					//Deduct points for each shape not grouped as intended
					if (ReplayManager.Instance.CurrentReplayerState != null)
					{
						foreach (UndoRedoState shapeState in ReplayManager.Instance.CurrentReplayerState.shapeStatesList)
						{
							var shape = shapeState.GetShape();
							if (shape != null)
							{
								var viewShape = shape.GetComponent<ViewShape>();
								var dataModelShape = viewShape.dataModelShape.modelBase;
								var userShapeLink = ReplayManager.Instance.GetUsersShapeLink(dataModelShape.shapeID);

								if(userShapeLink)
								{
									float d;
									GetScoreBasedOnActionForSingleShape(UndoRedoType.AddShape, viewShape, userShapeLink, out d);
									// d is the colour-free AddShape score: the position score, or
									// 0 when the meshes differ. Shapes at or below the auto-step
									// threshold are skipped, so they count toward neither errors
									// nor groups.
									if(d <= ReplayManager.Instance.autoStepThreshold)
									{
										//the shape isn't in the right place or proximity to where it was intended to be
										continue;
									}

									if (dataModelShape.groupUID != "" || userShapeLink.dataModelShape.modelBase.groupUID != "")
									{
										// A replay group the user left ungrouped counts as one
										// error.
										if (userShapeLink.dataModelShape.modelBase.groupUID == "")
										{
											groupedShapesForUser++;
										}

										// The first user group seen for each replay group becomes
										// the expected match. If that first group was empty, a
										// later non-empty user group replaces it, and every user
										// shape that differs from the match adds an error.
										if (!groupsUserToShape.ContainsKey(dataModelShape.groupUID))
										{
											groupsUserToShape.Add(dataModelShape.groupUID, userShapeLink.dataModelShape.modelBase.groupUID);
											numForEachGroup.Add(dataModelShape.groupUID, 1);
										}
										else
										{
											numForEachGroup[dataModelShape.groupUID]++;
											//Group was auto added.
											if (groupsUserToShape[dataModelShape.groupUID] == "" && userShapeLink.dataModelShape.modelBase.groupUID != "")
											{
												groupsUserToShape[dataModelShape.groupUID] = userShapeLink.dataModelShape.modelBase.groupUID;
											}

											if (groupsUserToShape[dataModelShape.groupUID] != userShapeLink.dataModelShape.modelBase.groupUID)
											{
												groupedShapesForUser++;
											}

										}
									}
								}
							}
						}
					}

					// For each matched user group, shapes on the user canvas in that group are
					// counted, and each shape too many or too few is one more error.
					foreach (var group in groupsUserToShape)
					{
						if (group.Value == "")
						{
							continue;
						}
						int expectedCount = numForEachGroup[group.Key];
						int actualCount = 0;

						foreach (var shape in ShapeManager.Instance.shapeCanvas.shapes)
						{
							if (shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == group.Value)
							{
								actualCount++;
							}
						}
						if (actualCount != expectedCount)
						{
							groupedShapesForUser += Mathf.Abs(actualCount - expectedCount);
						}

					}


					if (ReplayManager.Instance.CurrentReplayerState != null)
					{
						// Integer arithmetic: 1 error across 4 replay shapes gives 100 - 100/4 =
						// 75, and 3 errors across 4 give 100 - 300/4 = 25.
						score = 100 - 100 * groupedShapesForUser / ReplayManager.Instance.CurrentReplayerState.shapeStatesList.Count;
					}
					scoreIgnoringColour = score;
				}
			}
		}
		else if (actionType == UndoRedoType.Group)
		{
			// Grouping starts at 0 and scores only when the replay step and the user's latest step
			// relate the same number of shapes.
			score = 0;
			scoreIgnoringColour = 0;

			if (ReplayManager.Instance.CurrentReplayerState != null)
			{
				if(ShapeManager.Instance.shapeCanvas.undoStates.Count == 0)
				{
					Debug.Log("trying to access non-existent undo step");
				}
				else
				{
					var userGroupedSceneState = ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count - 1];
					// A Boolean or UnBoolean entry on top of the user's undo stack is passed over
					// to reach the grouping step beneath it.
					if (userGroupedSceneState.actionType == UndoRedoType.Boolean || userGroupedSceneState.actionType == UndoRedoType.UnBoolean)
					{
						userGroupedSceneState = ShapeManager.Instance.shapeCanvas.undoStates[ShapeManager.Instance.shapeCanvas.undoStates.Count - 2];
					}

					if (ReplayManager.Instance.CurrentReplayerState.relatedShapeIDList.Count == userGroupedSceneState.relatedShapeIDList.Count)
					{
						//Deduct points for each shape not grouped or ungrouped
						foreach (UndoRedoState shapeState in ReplayManager.Instance.CurrentReplayerState.shapeStatesList)
						{
							if (shapeState.GetShape() != null)
							{
								var dataModelShape = shapeState.GetDataModelShape().modelBase;

								if (ReplayManager.Instance.shapeLinks.Exists(x => x.replayShapeId == dataModelShape.shapeID))
								{
									score += 100;
								}
								else
								{
									score += 0;
								}
								// numErrors counts every existing replay shape, not just errors.
								// Each shape with a link adds 100, so 2 linked shapes out of 3
								// average to about 66.7.
								numErrors++;
							}
						}

						if (numErrors > 0)
						{
							score /= numErrors;
						}
						scoreIgnoringColour = score;
					}
				}
			}
		}
		else if (actionType == UndoRedoType.Boolean)
		{

			// Outside scoring, a Boolean step earns 100 only when a boolean was applied and was
			// correct.
			if ((!ReplayManager.Instance.appliedBoolean || !ReplayManager.Instance.correctBoolean) && !scoring)
			{
				score = 0;
				scoreIgnoringColour = 0;
			}
		}
		else if (actionType == UndoRedoType.Mirror)
		{
			// Any leftover shape still waiting to be deleted zeroes a mirror step. Only a full
			// score clears the deleted shape links.
			foreach (GameObject toDelete in ReplayManager.Instance.shapesToDelete)
			{
				if (toDelete != null)
				{
					score = 0;
					scoreIgnoringColour = 0;
				}
			}

			if (score > 0)
			{
				ReplayManager.Instance.RemoveAllDeletedShapeLinks();
			}
		}
		else
		{
			score = 0;
			scoreIgnoringColour = 0;
			// Other actions score only on AddShape, after the user has acted, or while scoring.
			// Otherwise they stay 0.
			bool shapeEditing = (actionType == UndoRedoType.AddShape || ReplayManager.Instance.HasActedThisStep) ||
				   scoring;

			if (ReplayManager.Instance.CurrentReplayerState != null && shapeEditing)
			{
				foreach (UndoRedoState shapeState in ReplayManager.Instance.CurrentReplayerState.shapeStatesList)
				{
					var shape = shapeState.GetShape(); //in scene
					if (shape != null)
					{
						var viewShape = shape.GetComponent<ViewShape>(); //in replayer
						var userShapeLink = ReplayManager.Instance.GetUsersShapeLink(viewShape.dataModelShape.modelBase.shapeID); // user shape
						if (userShapeLink)
						{
							float s = 0;
							score += GetScoreBasedOnActionForSingleShape(actionType, viewShape, userShapeLink, out s);
							scoreIgnoringColour += s;
							numErrors++;
						}
					}
				}

				// Per-shape scores are summed and averaged only when more than one linked shape
				// was scored, since a single one is already its own average. With no linked shapes
				// the score stays 0.
				if (numErrors > 1)
				{
					score /= numErrors;
					scoreIgnoringColour /= numErrors;
				}
			}
		}
		return score;
	}


	public float GetPositionScore(Vector3 targetPos, Vector3 matchedPos, bool precision = false)
	{
		if (precision)
		{
			// Distance is scaled by 4 in precision mode and by 2 otherwise, so a distance of 10
			// gives 60 or 80.
			return Mathf.Clamp(100 - 4 * Vector3.Distance(targetPos, matchedPos), 0, 100);
		}
		else
			return Mathf.Clamp(100 - 2 * Vector3.Distance(targetPos, matchedPos), 0, 100);

	}

	public float GetScoreBasedOnActionForSingleShape(UndoRedoType actionType, ViewShape targetViewShape, ViewShape matchedViewShape, out float scoreIgnoringColour)
	{
		if (!targetViewShape || !matchedViewShape)
		{
			scoreIgnoringColour = 0;
			return 0;
		}

		float score = 0;
		switch (actionType)
		{
			case UndoRedoType.MoveTo:
				// Precision applies whenever the current replay state's precision type is anything
				// but Normal.
				score = GetPositionScore(targetViewShape.dataModelShape.GetPosition(), matchedViewShape.dataModelShape.GetPosition(), (ReplayManager.Instance.CurrentReplayerState == null ? false : ReplayManager.Instance.CurrentReplayerState.precisionType != PrecisionType.Normal));
				scoreIgnoringColour = score;
				return score;
			case UndoRedoType.RotateTo:
			case UndoRedoType.MoveOffset:
				// The angle is taken as a fraction of a full turn, so 90 degrees gives 0.25 and a
				// score of 75.
				var angleDiff = Quaternion.Angle(targetViewShape.dataModelShape.GetCombinedRotation(), matchedViewShape.transform.rotation) / 360f;
				score += Mathf.Clamp(100 - (angleDiff * 100), 0, 100); //shaving off some points for error in rotation
				if (actionType == UndoRedoType.RotateTo)
				{
					scoreIgnoringColour = score;
					return score;
				}
				var moveScore = GetPositionScore(targetViewShape.dataModelShape.GetPosition(), matchedViewShape.dataModelShape.GetPosition(), (ReplayManager.Instance.CurrentReplayerState == null ? false : ReplayManager.Instance.CurrentReplayerState.precisionType != PrecisionType.Normal));
				// MoveOffset averages the rotation score and the position score equally.
				score = score * 0.5f + moveScore * 0.5f;
				scoreIgnoringColour = score;
				return score;
			case UndoRedoType.ResizeTo:
			case UndoRedoType.ResizeOffset:
				var originalSize = matchedViewShape.dataModelShape.GetScale();
				// The penalty is the raw distance between the scale vectors. Image meshes get 50
				// back before clamping.
				float scalediff = 100 - Vector3.Distance(targetViewShape.dataModelShape.GetScale(), originalSize);
				if (matchedViewShape.dataModelMesh.meshType == MeshType.Image)
				{
					scalediff += 50f; //give back points lost for size
				}
				score = Mathf.Clamp(scalediff, 0, 100);
				scoreIgnoringColour = score;
				return score;



			case UndoRedoType.UpdateColor:
				score = GetColorSimilarityScore(targetViewShape.dataModelShape.modelBase.keyframes[0].colorPrimary, matchedViewShape.dataModelShape.modelBase.keyframes[0].colorPrimary);
				// Colour updates never lower the colour-free score.
				scoreIgnoringColour = 100;
				return score;

			case UndoRedoType.AddShape:

				// Shapes match when their mesh names are equal or both meshes are generated; a
				// mismatch scores 0 in both outputs.
				if (targetViewShape.dataModelMesh.meshName == matchedViewShape.dataModelMesh.meshName ||
					(targetViewShape.dataModelMesh.isGenerated && matchedViewShape.dataModelMesh.isGenerated))
				{
					Vector3 targetPos = targetViewShape.dataModelShape.GetPosition();
					Vector3 matchedPos = matchedViewShape.dataModelShape.GetPosition();

					// Half position and half colour. The colour half counts as 100 when the next
					// replay step is itself a colour update.
					score =
						0.5f * GetPositionScore(targetPos, matchedPos)
						+ 0.5f * (ReplayManager.Instance.NextReplayerState != null &&
					ReplayManager.Instance.NextReplayerState.actionType == UndoRedoType.UpdateColor ?
					100 : //don't take score for color for first one 
					GetColorSimilarityScore(targetViewShape.dataModelShape.modelBase.keyframes[0].colorPrimary,
					matchedViewShape.dataModelShape.modelBase.keyframes[0].colorPrimary));

					scoreIgnoringColour = GetPositionScore(targetPos, matchedPos);
				}
				else
				{
					scoreIgnoringColour = 0;
				}

				return score;
			case UndoRedoType.BooleanEdit:


				// Full marks only while the boolean mode is Add.
				score = (ShapeManager.Instance.booleanMode == ModifierType.Add ? 100 : 0);
				scoreIgnoringColour = score;
				return score;
			case UndoRedoType.UpdateText:


				(score) = (ReplayManager.Instance.fontChange ?

						(targetViewShape.dataModelShape.modelBase.fontName == matchedViewShape.dataModelShape.modelBase.fontName ? 100 : 0) :
						(targetViewShape.dataModelShape.modelBase.text.ToLower() == matchedViewShape.dataModelShape.modelBase.text.ToLower() ? 100 : 0));

				scoreIgnoringColour = score;
				return score;
			default:
				score = 100;
				scoreIgnoringColour = score;
				return score;
		}

	}

	public int CalculateTotalScore()
	{
		if (replayerMatchScoreDict == null)
		{
			return 0;
		}

		float score = 0;
		foreach (KeyValuePair<int, ReplayerActionScore> entry in replayerMatchScoreDict)
		{
			score += entry.Value.actionScore;
		}

		// Sums the colour-free scores and truncates the total toward zero.
		return (int)score;
	}

	public int GetNumScoreValues()
	{
		if (ReplayManager.Instance._startIdx != -1)
		{
			// When a start index is set, that many entries are left out of the count.
			return replayerMatchScoreDict.Count() - ReplayManager.Instance._startIdx;
		}
		return replayerMatchScoreDict.Count();
	}

	/// <summary>
	/// Finds the user shape nearest to targetPos, preferring shapes with a matching mesh.
	/// </summary>
	public static GameObject GetClosestShape(Vector3 targetPos,  string meshUid, List<GameObject> userShapes)
	{
		GameObject closestObject = null;
		float closest = float.PositiveInfinity;
		foreach (GameObject s in userShapes)
		{
			ViewShape vs = s.GetComponent<ViewShape>();

			// Shapes already consumed by CSG, or merged in any mode other than Add, are never
			// candidates.
			if(vs.appliedCSG || vs.mergedByCSG != ModifierType.Add)
			{
				continue;
			}

			Vector3 offset = s.transform.position - targetPos;

			float dist = offset.sqrMagnitude; //sqrMagnitude is faster computationally

			if (vs.dataModelMesh.uniqueID != meshUid)
			{
				// Squared distance plus a 0.1 penalty when the mesh differs. A matching mesh at
				// 0.05 beats a different mesh at 0, which scores 0.1.
				dist += 0.1f;
			}

			if (dist < closest)
			{

				closest = dist;
				closestObject = s;
			}

		}

		// Returns null when the list is empty or every shape is skipped.
		return closestObject;
	}
}
