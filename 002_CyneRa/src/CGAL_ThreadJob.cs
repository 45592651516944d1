/*
 * Runs CGAL mesh jobs (CSG booleans, multi-shape unions and single-mesh processing) on the thread
 * pool and applies their results on Unity's main thread. Each Start*Task call registers a false
 * entry in _workTracker and a cancellation source, then queues a job. The job marshals its inputs
 * to unmanaged ANSI strings, records each pointer in _concurrentPointers, and reports through a
 * completion method that sets its tracker entry to true and stores the result. StartWorkTracking
 * polls once per second until every entry is true, then hands results to CGAL_Controller;
 * ClearThreadJobs tears all of this state down.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CGAL_Dotnet;
using PrintService;
using UnityEngine;

/// <summary>
/// Pairs an unmanaged pointer with the kind CGALHelper.FreeObject needs to release it: DotNet for
/// strings from Marshal.StringToHGlobalAnsi, CPlusPlus for result pointers.
/// </summary>
public class IntPointer
{
	public IntPtr obj;
	public CGAL_Dotnet.PointerType pointType;
}

public class CGAL_ThreadJob : MonoBehaviour
{
    /// <summary>
    /// Handle of the polling coroutine; StartWorkTracking and ClearThreadJobs stop it before
    /// replacing or dropping it, so at most one poll loop runs.
    /// </summary>
    private Coroutine _workTrackingCoroutine;
	/// <summary>
	/// Cached so every one-second poll step reuses one yield instruction instead of allocating a
	/// new one.
	/// </summary>
	private WaitForSeconds _oneSec = new WaitForSeconds(1.0f);
	/// <summary>
	/// Keyed by hash code, mapping to whether that job has finished; it is read and written from
	/// both worker and main threads under a lock on the dictionary itself.
	/// </summary>
	private Dictionary<int, Boolean> _workTracker = new Dictionary<int, Boolean>();
	/// <summary>
	/// Boolean results keyed by the base shape's hash code; TryAdd fails, and the completion method
	/// logs, if a result for that key is already stored.
	/// </summary>
	private ConcurrentDictionary<Int32,CGAL_Dotnet.BooleanOperationResult> _concurrentBooleanResultDict = new ConcurrentDictionary<int, BooleanOperationResult>();
	/// <summary>
	/// Union results keyed by the target GameObject itself; each carries the callback to invoke
	/// once all tracked work is done.
	/// </summary>
	private ConcurrentDictionary<GameObject,CGAL_Dotnet.MeshOpArg> _concurrentUnionResultDict = new ConcurrentDictionary<GameObject,CGAL_Dotnet.MeshOpArg>();
	/// <summary>
	/// Mesh-process results keyed by the MeshOpArg's hash code, the same key registered in
	/// _workTracker.
	/// </summary>
	private ConcurrentDictionary<Int32,CGAL_Dotnet.MeshOpArg> _concurrentMeshProcessResultDict = new ConcurrentDictionary<Int32,CGAL_Dotnet.MeshOpArg>();
	
	/// <summary>
	/// Maps each job's token to its source so cancellation and disposal can reach every queued job;
	/// guarded by a lock on itself.
	/// </summary>
	private Dictionary<CancellationToken, CancellationTokenSource> _cancellationTokens = new Dictionary<CancellationToken, CancellationTokenSource>();
	
	/// <summary>
	/// Every unmanaged allocation made by the jobs; they stay allocated until ClearThreadJobs pops
	/// and frees them.
	/// </summary>
	private ConcurrentStack<IntPointer> _concurrentPointers = new ConcurrentStack<IntPointer>();


	/// <summary>
	/// Signals every registered source without removing it. Jobs only look at the token when they
	/// start, so a job already past that check runs to completion.
	/// </summary>
	public void CancelThreadJobs()
	{
		lock (_cancellationTokens)
		if (_cancellationTokens != null && _cancellationTokens.Count > 0)
		{
			// Snapshot of the keys so the loop does not enumerate the dictionary it reads from.
			List<CancellationToken> keysToRemove = new List<CancellationToken>(_cancellationTokens.Keys);

			for (int i = keysToRemove.Count - 1; i >= 0; i--)
			{
				CancellationToken token = keysToRemove[i];
				
				if (!_cancellationTokens.ContainsKey(token))
				{
					continue;
				}
				
				// Cancel the operation
				try
				{
					_cancellationTokens[token].Cancel();
				}
				catch (ObjectDisposedException)
				{
					// A job that already saw the cancellation has disposed its own source.
				}
			}
		}
	}
	
	/// <summary>
	/// Disposes and forgets every source, stops polling, frees every recorded pointer, and empties
	/// the tracker plus the boolean and mesh-process results.
	/// </summary>
	public void ClearThreadJobs()
	{
		lock (_cancellationTokens)
		if (_cancellationTokens != null && _cancellationTokens.Count > 0)
		{
			List<CancellationToken> keysToRemove = new List<CancellationToken>(_cancellationTokens.Keys);

				for (int i = keysToRemove.Count - 1; i >= 0; i--)
				{
					CancellationToken token = keysToRemove[i];
					
					if (!_cancellationTokens.ContainsKey(token))
					{
						continue;
					}
					
					_cancellationTokens[token].Dispose();
				}

				_cancellationTokens.Clear();
		}
		
		if (_workTrackingCoroutine != null)
		{
			StopCoroutine(_workTrackingCoroutine);
			_workTrackingCoroutine = null;
		}
		
		if (_concurrentPointers != null && _concurrentPointers.Count > 0)
		{
			while (_concurrentPointers.Count > 0)
			{
				if (_concurrentPointers.TryPop(out IntPointer pointer))
				{
					// FreeObject chooses how to release the pointer from pointType.
					CGALHelper.FreeObject(pointer.obj, pointer.pointType);
				}
			}
			
			// Drain again after the pop loop to free anything pushed by a worker between the last
			// Count check and here.
			while (_concurrentPointers.TryPop(out IntPointer late))
			{
				CGALHelper.FreeObject(late.obj, late.pointType);
			}
		}
		
		// With the tracker empty, completion callbacks from jobs still running find no key and
		// store nothing.
		lock (_workTracker)
		{
			_workTracker.Clear();
		}
		_concurrentBooleanResultDict.Clear();
		_concurrentMeshProcessResultDict.Clear();
	}
	
	#region NEW_THREAD_POOL
	
	#region CSG_BOOLEAN_OP

	/// <summary>
	/// Keyed by refGO's hash code; Dictionary.Add throws if that object is still tracked, before
	/// any source or work item is created.
	/// </summary>
	public void StartBooleanOperationTask(BooleanArg booleanArg)
	{
		lock (_workTracker)
		{
			_workTracker.Add(booleanArg.refGO.GetHashCode(), false);
		}
				
		CancellationTokenSource cts = new CancellationTokenSource();
		CancellationToken token = cts.Token;
				
		lock (_cancellationTokens)
		{
			_cancellationTokens.Add(token, cts);
		}
		
		// The token is passed as the work-item state and cast back inside BooleanJob.
		ThreadPool.QueueUserWorkItem(
			ts => BooleanJob(ts, booleanArg, OnBooleanComplete),
			token
		);
	}

	/// <summary>
	/// Runs on the worker thread. Results whose base shape is no longer tracked, for example after
	/// ClearThreadJobs, are dropped without a log.
	/// </summary>
	private void OnBooleanComplete(BooleanOperationResult operationResult)
	{
		lock (_workTracker)
		if (_workTracker.ContainsKey(operationResult.baseShapeRef.GetHashCode()))
		{
			_workTracker[operationResult.baseShapeRef.GetHashCode()] = true;
			
			if (!_concurrentBooleanResultDict.TryAdd(
				    operationResult.baseShapeRef.GetHashCode(),
				    operationResult))
			{
				Debug.Log($"<color=red>Concurrent Update Failed: {operationResult.baseShapeRef.name}</color>");
			}
		}
	}

	/// <summary>
	/// Reports exactly once through OnComplete on every path (cancellation, error text, success or
	/// exception), each result carrying refGO and the action type.
	/// </summary>
	private void BooleanJob(object state, BooleanArg operationArg,
		Action<BooleanOperationResult> OnComplete)
	{
		try
		{
			#region CancellationSetup
			
			CancellationToken token = (CancellationToken)state;

			// Cancellation is seen only here, before any allocation; the job disposes its own
			// source, which is why CancelThreadJobs tolerates ObjectDisposedException.
			if (token.IsCancellationRequested)
			{
				lock (_cancellationTokens)
				{
					if (_cancellationTokens.ContainsKey(token))
					{
						_cancellationTokens[token].Dispose();
					}
				}
				
				BooleanOperationResult cancelRes =  new BooleanOperationResult
				{
					meshRes = string.Empty,
					baseShapeRef = operationArg.refGO,
					actionType = operationArg.actionType,
					operationState = CGALOperationState.Error,
					errorMsg = Message.op_cancelled.ToString(),
				};
				
				if (OnComplete != null)
				{
					OnComplete(cancelRes);
				}
				
				return;
			}
			
			#endregion

			#region P_Incoming

			//Before call C++ DLL function
			IntPtr voidRes = IntPtr.Zero;
			IntPtr targetListNbPtr = IntPtr.Zero;
			
			//mem alloc target mesh list nb
			IntPtr[] strArray = new IntPtr[operationArg.targetMeshList.Count];
			// Empty entries are skipped and leave IntPtr.Zero in their slot.
			for (int i = 0; i < operationArg.targetMeshList.Count; i++)
			{
				if (string.IsNullOrEmpty(operationArg.targetMeshList[i]))
					continue;
        
				IntPtr strPtr = Marshal.StringToHGlobalAnsi(operationArg.targetMeshList[i]);
				strArray[i] = strPtr;
				
				_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = strPtr});
			}
			//

			IntPtr meshListNbPtr = IntPtr.Zero;
			
			//mem alloc affected mesh list nb
			IntPtr[] strArray2 = new IntPtr[operationArg.affectedMeshList.Count];
			for (int i = 0; i < operationArg.affectedMeshList.Count; i++)
			{
				if (string.IsNullOrEmpty(operationArg.affectedMeshList[i]))
					continue;
        
				IntPtr strPtr = Marshal.StringToHGlobalAnsi(operationArg.affectedMeshList[i]);
				strArray2[i] = strPtr;
				
				_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = strPtr});
			}
			//

			targetListNbPtr = Marshal.StringToHGlobalAnsi(operationArg.targetMeshList.Count.ToString());
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = targetListNbPtr});
			
			meshListNbPtr = Marshal.StringToHGlobalAnsi(operationArg.affectedMeshList.Count.ToString());
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = meshListNbPtr});
			
			IntPtr doTypePtr = Marshal.StringToHGlobalAnsi(operationArg.actionType.ToString());
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = doTypePtr});
			#endregion
			
			#region PB_Gen
			
			//Set the result
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.CPlusPlus, obj = voidRes});
			
			string meshRes = Marshal.PtrToStringAnsi(voidRes);
			#endregion
			
			#region PA_Processing
						
			// Null, empty, or text equal to one of the Message error names counts as failure and
			// becomes errorMsg; any other text is kept as the mesh result.
			if (meshRes == Message.unknown_op.ToString() || meshRes == Message.invalid_op.ToString() 
			                                             || meshRes == Message.invalid_mesh.ToString() || 
			                                             meshRes == Message.op_failed.ToString() ||
			                                             string.IsNullOrEmpty(meshRes))
			{
				BooleanOperationResult errorRes =  new BooleanOperationResult
				{
					meshRes = string.Empty,
					baseShapeRef = operationArg.refGO,
					actionType = operationArg.actionType,
					operationState = CGALOperationState.Error,
					errorMsg = meshRes
				};
				
				if (OnComplete != null)
				{
					OnComplete(errorRes);
				}
			}
			else
			{
				BooleanOperationResult successRes = new BooleanOperationResult
				{
					meshRes = meshRes,
					baseShapeRef = operationArg.refGO,
					actionType = operationArg.actionType,
					operationState = CGALOperationState.HasCompleted,
					errorMsg = string.Empty
				};
				
				if (OnComplete != null)
				{
					OnComplete(successRes);
				}
			}
			
			#endregion
		}
		catch (Exception exp)
		{
			// Any exception, including one from marshalling, becomes an Error result so the
			// tracker entry still turns true and polling can finish.
			BooleanOperationResult res =  new BooleanOperationResult
			{
				meshRes = string.Empty,
				baseShapeRef = operationArg.refGO,
				actionType = operationArg.actionType,
				operationState = CGALOperationState.Error,
				errorMsg = exp.Message
			};
			
			if (OnComplete != null)
			{
				OnComplete(res);
			}
		}
	}
	#endregion

	
	#region MultiShape_Union

	public void StartUnionTask(GameObject targetShape, List<string> meshStrToMerge, Action<string, CGALOperationType> toDO, bool tryFix)
	{
		lock (_workTracker)
		{
			_workTracker.Add(targetShape.GetHashCode(), false);
		}
		
		CancellationTokenSource cts = new CancellationTokenSource();
		CancellationToken token = cts.Token;
		
		lock (_cancellationTokens)
		{
			_cancellationTokens.Add(token, cts);
		}
		
		ThreadPool.QueueUserWorkItem(
			ts => UnionMutipleShapesJob(ts, targetShape, meshStrToMerge, toDO, tryFix),
			token
		);
	}
	
	/// <summary>
	/// Keyed by the GameObject rather than a hash, so a second result for the same shape fails
	/// TryAdd and is logged.
	/// </summary>
	private void OnMultiShapeUnionComplete(MeshOpArg resArg)
	{
		lock (_workTracker)
		if (_workTracker.ContainsKey(resArg.refShape.GetHashCode()))
		{
			_workTracker[resArg.refShape.GetHashCode()] = true;
			if (!_concurrentUnionResultDict.TryAdd(resArg.refShape, resArg))
			{
				Debug.Log($"<color=red>Concurrent Update Failed: {resArg.refShape.name}</color>");
			}
		}
	}
	
	/// <summary>
	/// Reports once through OnMultiShapeUnionComplete; on exception meshStr is null and errorMsg
	/// holds the exception message.
	/// </summary>
	private void UnionMutipleShapesJob(object state, GameObject targetShape, List<String> meshToMerge, 
		Action<string, CGALOperationType> toDOAfterComplete, bool forceFix)
	{
		IntPtr[] strArray = new IntPtr[meshToMerge.Count];
		
		for (int i = 0; i < meshToMerge.Count; i++)
		{
			if (string.IsNullOrEmpty(meshToMerge[i]))
				continue;
        
			IntPtr strPtr = Marshal.StringToHGlobalAnsi(meshToMerge[i]);
			strArray[i] = strPtr;
			
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = strPtr});
		}
		
		#region Init_Pointers
		
		IntPtr voidRes = IntPtr.Zero;
		IntPtr shapeListSizePtr = IntPtr.Zero;
		IntPtr shouldfixMeshPtr = IntPtr.Zero;
		
		#endregion

		try
		{
			//mem alloc target mesh list nb
			shapeListSizePtr = Marshal.StringToHGlobalAnsi(meshToMerge.Count.ToString());
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = shapeListSizePtr});
			
			// forceFix crosses the boundary as "1" or "0".
			shouldfixMeshPtr = Marshal.StringToHGlobalAnsi(forceFix ? 1.ToString() : 0.ToString());
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = shouldfixMeshPtr});
			
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.CPlusPlus, obj = voidRes});
			
			string meshRes = Marshal.PtrToStringAnsi(voidRes);
				
			MeshOpArg arg = new MeshOpArg
			{
				meshStr = meshRes,
				refShape = targetShape,
				doAction = CGALOperationType.union,
				operationState = CGALOperationState.HasCompleted,
				toDO = toDOAfterComplete
			};

			OnMultiShapeUnionComplete(arg);
		}
		catch (Exception exp)
		{
			MeshOpArg errRes = new MeshOpArg
			{
				meshStr = null,
				refShape = targetShape,
				doAction = CGALOperationType.union,
				operationState = CGALOperationState.Error,
				errorMsg = exp.Message,
				toDO = toDOAfterComplete
			};
			
			OnMultiShapeUnionComplete(errRes);
		}
	}
	
	#endregion

	#region ALL_MESH_PROSECSING

	/// <summary>
	/// Keyed by meshOpArg.GetHashCode(); the job updates and returns this same object, and the
	/// completion method looks it up with the same call.
	/// </summary>
	public void StartMeshProcessTask(MeshOpArg meshOpArg)
	{
		lock (_workTracker)
		{
			_workTracker.Add(meshOpArg.GetHashCode(), false);
		}
				
		CancellationTokenSource cts = new CancellationTokenSource();
		CancellationToken token = cts.Token;
				
		lock (_cancellationTokens)
		{
			_cancellationTokens.Add(token, cts);
		}
		
		ThreadPool.QueueUserWorkItem(
			ts => MeshProcessJob(ts, meshOpArg, OnMeshProcessComplete),
			token
		);
	}
	
	/// <summary>
	/// When the key is missing, the result is not stored and the controller's mesh-process flag is
	/// cleared here.
	/// </summary>
	private void OnMeshProcessComplete(MeshOpArg operationResult)
	{
		lock (_workTracker)
		if (_workTracker.ContainsKey(operationResult.GetHashCode()))
		{
			_workTracker[operationResult.GetHashCode()] = true;
			
			if (!_concurrentMeshProcessResultDict.TryAdd(
				    operationResult.GetHashCode(),
				    operationResult))
			{
				Debug.Log($"<color=red>Concurrent Update Failed: {operationResult.GetHashCode()}</color>");
				return;
			}
		}
		else
		{
			CGAL_Controller.Instance.IsMeshProcessRunning = false;
			Debug.Log($"<color=red>Update Result Failed: {operationResult.GetHashCode()}</color>");
		}
	}
	
	/// <summary>
	/// Writes meshStr, errorMsg and operationState into the caller's MeshOpArg instead of building
	/// a new result; every error path empties meshStr.
	/// </summary>
	private void MeshProcessJob(object state, MeshOpArg operationArg, Action<MeshOpArg> OnComplete)
	{
		try
		{
			#region CancellationSetup
			
			CancellationToken token = (CancellationToken)state;

			if (token.IsCancellationRequested)
			{
				lock (_cancellationTokens)
				{
					if (_cancellationTokens.ContainsKey(token))
					{
						_cancellationTokens[token].Dispose();
					}
				}
				
				operationArg.meshStr = string.Empty;
				operationArg.errorMsg = Message.op_cancelled.ToString();
				operationArg.operationState = CGALOperationState.Error;
				
				if (OnComplete != null)
				{
					OnComplete(operationArg);
				}
				
				return;
			}
			
			#endregion
			
			#region P_Incoming

			IntPtr meshPtr = Marshal.StringToHGlobalAnsi(operationArg.meshStr);
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.DotNet, obj = meshPtr});

			IntPtr resPtr = IntPtr.Zero;
			_concurrentPointers.Push(new IntPointer(){pointType = CGAL_Dotnet.PointerType.CPlusPlus, obj = resPtr});
			
			string meshRes = Marshal.PtrToStringAnsi(resPtr);
				
			#endregion
			
			#region PA_Processing
						
			// Same failure rule as the boolean job; the success branch leaves errorMsg unchanged.
			if (meshRes == Message.unknown_op.ToString() || meshRes == Message.invalid_op.ToString() 
			                                             || meshRes == Message.invalid_mesh.ToString() || 
			                                             meshRes == Message.op_failed.ToString() ||
			                                             string.IsNullOrEmpty(meshRes))
			{
				operationArg.meshStr = string.Empty;
				operationArg.errorMsg = meshRes;
				operationArg.operationState = CGALOperationState.Error;
				
				if (OnComplete != null)
				{
					OnComplete(operationArg);
				}
			}
			else
			{
				operationArg.meshStr = meshRes;
				operationArg.operationState = CGALOperationState.HasCompleted;
				
				if (OnComplete != null)
				{
					OnComplete(operationArg);
				}
			}
			
			#endregion
		}
		catch (Exception exp)
		{
			operationArg.meshStr = string.Empty;
			operationArg.errorMsg = exp.Message;
			operationArg.operationState = CGALOperationState.Error;
			
			if (OnComplete != null)
			{
				OnComplete(operationArg);
			}
		}
	}

	#endregion
	
	/// <summary>
	/// Types not listed start no loop. Queue the jobs first: the first check runs as soon as the
	/// coroutine starts, and an empty tracker counts as finished and applies results at once.
	/// </summary>
	public void StartWorkTracking(CGALOperationType type)
	{
		if (_workTrackingCoroutine != null)
		{
			StopCoroutine(_workTrackingCoroutine);
			_workTrackingCoroutine = null;
		}
		
		switch (type)
		{
			case CGALOperationType.difference:
			case CGALOperationType.union:
			case CGALOperationType.intersection:
				_workTrackingCoroutine = StartCoroutine(TrackingBooleanWorkComplete());
				break;

			case CGALOperationType.Simplification:
			case CGALOperationType.Fair:
			case CGALOperationType.HoleFix:
			case CGALOperationType.Refine:
			case CGALOperationType.Repair:
			case CGALOperationType.ImportMerge:
			case CGALOperationType.Restruct:
				_workTrackingCoroutine = StartCoroutine(TrackMeshProcessComplete());
				break;
			
			case CGALOperationType.MultiShapeUnion:
				_workTrackingCoroutine = StartCoroutine(TrackingMultiShapeUnionWorkComplete());
				break;
			
		}
	}
	
	/// <summary>
	/// Checks before waiting, so the first check happens when the coroutine starts and later ones
	/// one second apart.
	/// </summary>
	private IEnumerator TrackMeshProcessComplete()
	{
		bool hasCompleted = false;
		
		while (!hasCompleted)
		{
			hasCompleted = CheckIfMeshProcessTasksCompleted();
			yield return _oneSec;
		}
	}

	private IEnumerator TrackingBooleanWorkComplete()
	{
		bool hasCompleted = false;
		
		while (!hasCompleted)
		{
			hasCompleted = CheckIfBooleanTasksCompletedThenCallback();
			yield return _oneSec;
		}
	}
	
	private IEnumerator TrackingMultiShapeUnionWorkComplete()
	{
		bool hasCompleted = false;
		
		while (!hasCompleted)
		{
			hasCompleted = CheckIfMultiShapeUnionTasksCompleted();
			yield return _oneSec;
		}
	}

	/// <summary>
	/// Returns false at the first unfinished entry; finished entries checked before it are removed,
	/// so later polls recheck only the rest. When all are done it invokes each union callback with
	/// its mesh string and action, clears the union and boolean results, resets the cancel
	/// controller and clears IsBooleanRunning.
	/// </summary>
	private bool CheckIfMultiShapeUnionTasksCompleted()
	{
		bool isCompleted = true;
		
		List<int> workTrackingKeys;
		lock (_workTracker)
		{
			workTrackingKeys = new List<int>(_workTracker.Keys);
		}
		
		// Keys added after the snapshot wait for the next poll; keys removed since it are skipped
		// by ContainsKey.
		lock (_workTracker)
		foreach (int trackingKey in workTrackingKeys)
		{
			if (_workTracker.ContainsKey(trackingKey))
			{
				if (_workTracker[trackingKey] == false)
				{
					isCompleted = false;
					break;
				}
				
				_workTracker.Remove(trackingKey);
			}
		}

		if (isCompleted)
		{
			List<GameObject> resKeys = new List<GameObject>(_concurrentUnionResultDict.Keys);
			
			foreach (GameObject key in resKeys)
			{
				if(_concurrentUnionResultDict.ContainsKey(key) 
				   && _concurrentUnionResultDict.TryGetValue(key, out MeshOpArg res))
				{
					res?.toDO?.Invoke(res.meshStr, res.doAction);
				}
			}
			
			_concurrentUnionResultDict.Clear();
			_concurrentBooleanResultDict.Clear();
			MEServiceManager.OperationCancelController.ResetController();
			CGAL_Controller.Instance.IsBooleanRunning = false;
		}

		return isCompleted;
	}
	
	private bool CheckIfMeshProcessTasksCompleted()
	{
		bool isCompleted = true;
		
		List<int> workTrackingKeys;
		lock (_workTracker)
		{
			workTrackingKeys = new List<int>(_workTracker.Keys);
		}
		
		lock (_workTracker)
		foreach (int trackingKey in workTrackingKeys)
		{
			if (_workTracker.ContainsKey(trackingKey))
			{
				if (_workTracker[trackingKey] == false)
				{
					isCompleted = false;
					break;
				}
				
				_workTracker.Remove(trackingKey);
			}
		}

		if (isCompleted)
		{
			List<int> resKeys = new List<int>(_concurrentMeshProcessResultDict.Keys);
			
			foreach (int key in resKeys)
			{
				if(_concurrentMeshProcessResultDict.ContainsKey(key) 
				   && _concurrentMeshProcessResultDict.TryGetValue(key, out MeshOpArg res))
				{
					res?.toDO?.Invoke(res.meshStr, res.doAction);
				}
			}
			
			_concurrentMeshProcessResultDict.Clear();
			CGAL_Controller.Instance.IsMeshProcessRunning = false;
		}

		return isCompleted;
	}

	/// <summary>
	/// Same polling rule; when done, only the first key in the dictionary's enumeration is applied,
	/// turning its OFF text into a mesh for its base shape.
	/// </summary>
	private bool CheckIfBooleanTasksCompletedThenCallback()
	{
		bool isCompleted = true;
		
		List<int> workTrackingKeys;
		lock (_workTracker)
		{
			workTrackingKeys = new List<int>(_workTracker.Keys);
		}
		
		lock (_workTracker)
		foreach (int trackingKey in workTrackingKeys)
		{
			if (_workTracker.ContainsKey(trackingKey))
			{
				if (_workTracker[trackingKey] == false)
				{
					isCompleted = false;
					break;
				}
				
				_workTracker.Remove(trackingKey);
			}
		}

		if (isCompleted)
		{
			//Update Mesh after Complete Boolean
			List<int> resKeys = new List<int>(_concurrentBooleanResultDict.Keys);
			// With no stored result, for example when the tracker was empty at the first poll,
			// ReplaceCSGResult is still called with a null shape and mesh.
			if (resKeys.Count <= 0)
			{
				Debug.LogError($"Result Not Found - Abort");
				CGAL_Controller.Instance.ReplaceCSGResult(null, null);
			}
			else
			{
				if (_concurrentBooleanResultDict.ContainsKey(resKeys[0])
				    && _concurrentBooleanResultDict.TryGetValue(resKeys[0], out BooleanOperationResult res)
				    && res != null)
				{
					switch (res.operationState)
					{
						case CGALOperationState.HasCompleted:
							String resStr = res.meshRes;
							// The result text is read as UTF-8 OFF data; a parse failure still
							// calls ReplaceCSGResult for the same shape with a null mesh.
							MemoryStream ds = new MemoryStream(Encoding.UTF8.GetBytes(resStr));

							try
							{
								UnityEngine.Mesh m = ObjectFileFormat.OffToMesh(new StreamReader(ds));

								GameObject go = res.baseShapeRef;

								CGAL_Controller.Instance.ReplaceCSGResult(go, m);
							}
							catch (Exception exp)
							{
								Debug.LogError($"{exp.Message}");
								CGAL_Controller.Instance.ReplaceCSGResult(res.baseShapeRef, null);
							}
							
							break;
						case CGALOperationState.Error:
						case CGALOperationState.None:
						default:
							Debug.Log($"<color=red>Error: {res.errorMsg}</color>");
							CGAL_Controller.Instance.ReplaceCSGResult(res.baseShapeRef, null);
							break;
					}
				}
			}
			
			_concurrentBooleanResultDict.Clear();
			MEServiceManager.OperationCancelController.ResetController();
			CGAL_Controller.Instance.IsBooleanRunning = false;
		}

		return isCompleted;
	}

	#endregion	
}
