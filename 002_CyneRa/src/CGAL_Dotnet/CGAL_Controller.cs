/*
 * Drives CGAL mesh work from Unity. It turns shape GameObjects into OFF-format strings, hands them
 * to the CGAL_ThreadJob component for boolean, union or mesh-processing tasks, and shows a
 * progress popup while a task runs. The IsBooleanRunning and IsMeshProcessRunning flags are shared
 * state: each entry point sets one before starting its task, and the progress coroutine keeps
 * cycling until both are false. Preview GameObjects built from results are kept in a list so
 * ClearPredictResults can destroy them. That clear also runs on disable, on cancel and before each
 * mesh process. PredictBooleanOperation, MergeShapes and PerformMeshImportProcess each start the
 * task, then the progress cover, then work tracking, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CsgUnityMaster;
using PrintService;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace CGAL_Dotnet
{
    /// <summary>
    /// Inputs for a two-mesh boolean: both meshes as strings, the scene objects they came from, and
    /// which operation to run.
    /// </summary>
    public class BooleanOperationArg
    {
        // reference to visualized shape
        public string meshStr1;
        public string meshStr2;
        public GameObject baseShapeRef;
        public GameObject otherShapeRef;
        public CGALOperationType actionType;
    }

    /// <summary>
    /// Multi-mesh boolean input filled by PerformBooleanAction. Each list entry is one shape's OFF
    /// text, already in that shape's transform; shapes lacking a filter or mesh are left out.
    /// </summary>
    public class BooleanArg
    {
        // reference to visualized shape
        public List<string> targetMeshList;
        public List<string> affectedMeshList;
        public GameObject refGO;
        public CGALOperationType actionType;
    }

    /// <summary>
    /// Outcome of a boolean run: the result mesh string, the source objects, and either a state or
    /// an error message to check before using meshRes.
    /// </summary>
    public class BooleanOperationResult
    {
        public string meshRes;
        public GameObject baseShapeRef;
        public GameObject otherShapeRef;
        public CGALOperationType actionType;
        public string errorMsg;
        public CGALOperationState operationState;
    }


    public class MeshOpArg
    {
        public string meshStr;
        public List<string> additionalArgs;
        public CGALOperationType doAction;
        public string errorMsg;
        public CGALOperationState operationState;
        public Action<string, CGALOperationType> toDO;
        public GameObject refShape;

        public string vertices;
        public string tri_index;
    }

    /// <summary>
    /// Pairs a result mesh with the base and other shapes that produced it.
    /// </summary>
    public class MeshResultContainer
    {
        public GameObject baseShapeRef;
        public GameObject offShapeRef;
        public Mesh resMesh;
    }

    public class CGAL_Controller : MonoBehaviour
    {
        /// <summary>
        /// Set by MEServiceManager when it creates the controller, and read there to decide whether
        /// a new one is needed.
        /// </summary>
        public static CGAL_Controller Instance;

        /// <summary>
        /// Error codes; TestAction logs _INVALID_MESH when the selected shape has no MeshFilter.
        /// </summary>
        public const string _INVALID_OPERATION = "invalid_op";
        public const string _UNKNOWN_OPERATION = "unknown_op";
        public const string _INVALID_MESH = "invalid_mesh";
        public const string _OPERATION_FAILED = "op_failed";
        public const string _OPERATION_CANCELLED = "op_cancelled";

        /// <summary>
        /// Result store keyed by an int; ClearPredictResults empties it together with the preview
        /// objects.
        /// </summary>
        private Dictionary<int, MeshResultContainer> _booleanPredictResult =
            new Dictionary<int, MeshResultContainer>();

        /// <summary>
        /// Preview objects created from results; ClearPredictResults destroys them in reverse
        /// order.
        /// </summary>
        private List<GameObject> _booleanPredictGOList = new List<GameObject>();

        /// <summary>
        /// True while either kind of task runs. ProgressCoverCoroutine loops on it, so both flags
        /// must be cleared before the progress popup closes.
        /// </summary>
        public bool IsRunning => IsBooleanRunning || IsMeshProcessRunning;
        public bool IsBooleanRunning { get; set; }
        public bool IsMeshProcessRunning { get; set; }

        /// <summary>
        /// Receives (progress, error) reports. PerformBooleanAction and ReplaceCSGResult call it
        /// with (0, true) on failure, and PredictBooleanOperation replaces it on each call.
        /// </summary>
        public CSGObject.ProgressUpdateDelegate progressUpdateDelegate;

        /// <summary>
        /// One instance reused by every wait in ProgressCoverCoroutine.
        /// </summary>
        private WaitForSeconds _halfSec = new WaitForSeconds(0.5f);

        private Coroutine _progressCoverCoroutine;

        /// <summary>
        /// Adds the job component to this GameObject on first access and caches it, so every task
        /// shares one CGAL_ThreadJob.
        /// </summary>
        public CGAL_ThreadJob CGAL_ThreadJob
        {
            get
            {
                if (_CGAL_ThreadJob == null)
                {
                    _CGAL_ThreadJob = NGUITools.AddMissingComponent<CGAL_ThreadJob>(gameObject);
                }

                return _CGAL_ThreadJob;
            }
        }

        private CGAL_ThreadJob _CGAL_ThreadJob;



        private GameObject _combineMeshContainer;
        private Mesh _combinedMeshResult;

        private CombineInstance _combineInstance;

        private MeshOpArg _testArgs;


        /// <summary>
        /// Disabling the controller drops pending thread jobs and preview objects so no result
        /// outlives it.
        /// </summary>
        private void OnDisable()
        {
            ClearPredictResults();
        }

        /// <summary>
        /// Validates the action, serializes both shape groups to OFF, sets IsBooleanRunning and
        /// starts the background boolean task. Only difference, intersection and union pass the
        /// check; anything else logs, reports an error through the delegate and returns before the
        /// flag is set.
        /// </summary>
        private void PerformBooleanAction(GameObject refGO, List<GameObject> targetShapes,
            List<GameObject> affectedShapes, CGALOperationType doAction)
        {
            if (doAction != CGALOperationType.difference && doAction != CGALOperationType.intersection &&
                doAction != CGALOperationType.union)
            {
                Debug.LogError("Invalid Boolean Action Type");
                progressUpdateDelegate?.Invoke(0f, true);
                return;
            }


            var boolOpInput =
                new BooleanArg {actionType = doAction, refGO = refGO, targetMeshList = new List<string>(), affectedMeshList = new List<string>()};
            // Shapes without a MeshFilter or mesh are logged and skipped, so the OFF lists can be
            // shorter than the input lists.
            foreach (var targetShape in targetShapes)
            {
                MeshFilter filter = targetShape.GetComponent<MeshFilter>();
                if (filter == null)
                {
                    Debug.LogError("Filter not found");
                    continue;
                }

                var mesh = filter.mesh;

                if (mesh)
                {
                    // Negative scale is checked on the base shape when one exists. If a flipped
                    // copy comes back, that copy is serialized instead of the original mesh.
                    var baseGo = CGALHelper.GetBaseShapeGO(targetShape);
                    var backupMesh = CGALHelper.CheckNegativeScaleThenFlip(baseGo ? baseGo : targetShape, mesh);
                    string offMesh = ObjectFileFormat.MeshToOff(
                        backupMesh != null ? backupMesh : mesh, targetShape.transform);
                    boolOpInput.targetMeshList.Add(offMesh);
                }
                else
                {
                    Debug.LogError("Mesh not found");
                }
            }

            foreach (var affectedShape in affectedShapes)
            {
                MeshFilter filter = affectedShape.GetComponent<MeshFilter>();
                if (filter == null)
                {
                    Debug.LogError("Filter not found");
                    continue;
                }

                var mesh = filter.mesh;

                if (mesh)
                {
                    var baseGo = CGALHelper.GetBaseShapeGO(affectedShape);
                    var backupMesh = CGALHelper.CheckNegativeScaleThenFlip(baseGo ? baseGo : affectedShape, mesh);
                    string offMesh =
                        ObjectFileFormat.MeshToOff(backupMesh != null ? backupMesh : mesh, affectedShape.transform);

                    boolOpInput.affectedMeshList.Add(offMesh);
                }
                else
                {
                    Debug.LogError("Mesh not found");
                }
            }

            // Set before the task starts so IsRunning is already true when DisplayProgressCover
            // runs right after.
            IsBooleanRunning = true;

            CGAL_ThreadJob.StartBooleanOperationTask(boolOpInput);

            Debug.Log("<color=green>Operation Called</color>");
        }

        /// <summary>
        /// Manages the shared progress popup. The first call with no bar creates it, later calls
        /// move the slider, and a progress of 1 or more deletes it. On error the bar is removed, a
        /// failure message is shown and special mode is cancelled.
        /// </summary>
        private void ProgressCover(float progress, bool error, bool allowCancel = false)
        {
            if (error)
            {
                ViewShape.progressBar.DeleteMe();
                ViewShape.progressBar = null;
                ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"));
                DesignManager.Instance.CancelSpecialMode();
            }

            // The loading indicator is hidden so only the popup shows; with allowCancel the popup
            // gets a cancel callback.
            if (!ViewShape.progressBar)
            {
                ShapeManager.Instance.HideLoadingIndicator();
                GameObject popup;
                if (allowCancel)
                {
                    popup = PopupManager.CreateUploadProgressBar(
                        ReferenceManagerSplash.Instance.popupsCamera.gameObject,
                        LanguageManager.Instance.GetTextValue("PopupContent4"),
                        () =>
                        {
                            Debug.Log("Cancel CGAL Operation");
                        });
                }
                else
                {
                    popup = PopupManager.CreateUploadProgressBar(
                        ReferenceManagerSplash.Instance.popupsCamera.gameObject,
                        LanguageManager.Instance.GetTextValue("PopupContent4"));
                }

                ViewShape.progressBar = popup.GetComponent<UploadProgressBar>();
            }
            else
            {
                ViewShape.progressBar.sliderValue = progress;
                if (progress >= 1f)
                {
                    ViewShape.progressBar.DeleteMe();
                    ViewShape.progressBar = null;
                }
            }
        }

        /// <summary>
        /// Does nothing unless a task is running. A coroutine already running is stopped and the
        /// bar reset to 0, so only one loop drives the popup. The cancel button is then scheduled
        /// to call CancelProcess.
        /// </summary>
        private void DisplayProgressCover()
        {
            if (IsRunning)
            {
                if (_progressCoverCoroutine != null)
                {
                    StopCoroutine(_progressCoverCoroutine);
                    _progressCoverCoroutine = null;
                    ProgressCover(0f, false);
                }
                _progressCoverCoroutine = StartCoroutine(ProgressCoverCoroutine());

                MEServiceManager.OperationCancelController.DelayShowCancelBtn(CancelProcess);
            }
        }

        /// <summary>
        /// The slider shows a random value between 0.01 and 0.99 every half second rather than real
        /// progress. Once IsRunning turns false, the final call with 1 closes the popup.
        /// </summary>
        private IEnumerator ProgressCoverCoroutine()
        {
            while (IsRunning)
            {
                ProgressCover(UnityEngine.Random.Range(0.01f, 0.99f), false);
                yield return _halfSec;
            }

            ProgressCover(1f, false);
        }


        /// <summary>
        /// Builds a preview object under the shape canvas, copying position and rotation from
        /// keyRenderer's transform and multiplying its scale by scale: localScale (2,2,2) with
        /// scale 0.5 gives (1,1,1). The object sits on the Shapes layer and gets a copy of the key
        /// material's shader and properties.
        /// </summary>
        public GameObject AddPredictMeshToScene(string name, Mesh mesh, Renderer keyRenderer, float scale = 1f)
        {
            var obj = new GameObject();
            obj.transform.parent = ShapeManager.Instance.shapeCanvas.canvas;
            obj.name = name;

            obj.transform.position = keyRenderer.transform.position;
            obj.transform.localScale = keyRenderer.transform.localScale * scale;
            obj.transform.rotation = keyRenderer.transform.rotation;
            var renderer = obj.AddMissingComponent<MeshRenderer>();
            var filter = obj.AddMissingComponent<MeshFilter>();

            obj.layer = LayerMask.NameToLayer("Shapes");
            filter.mesh = mesh;

            if (keyRenderer)
            {
                renderer.material.shader = keyRenderer.material.shader;
                renderer.material.CopyPropertiesFromMaterial(keyRenderer.material);
            }

            return obj;
        }


        /// <summary>
        /// Same placement as the other overload, but taken from refGo, named after this
        /// controller's GameObject, and with no material copied.
        /// </summary>
        public GameObject AddPredictMeshToScene(GameObject refGo, Mesh mesh, float scale = 1f)
        {
            var obj = new GameObject();
            obj.transform.parent = ShapeManager.Instance.shapeCanvas.canvas;
            obj.name = this.name;
            obj.transform.position = refGo.transform.position;
            obj.transform.localScale = refGo.transform.localScale * scale;
            obj.transform.rotation = refGo.transform.rotation;
            var renderer = obj.AddMissingComponent<MeshRenderer>();
            var filter = obj.AddMissingComponent<MeshFilter>();

            obj.layer = LayerMask.NameToLayer("Shapes");
            filter.mesh = mesh;

            return obj;
        }

        

        /// <summary>
        /// Removes every base shape from offGOs so no shape is both target and affected, then
        /// starts the boolean, the progress popup and work tracking in that order. The caller's
        /// offGOs list is changed in place.
        /// </summary>
        public void PredictBooleanOperation(CGALOperationType action, GameObject refGO, List<GameObject> baseGOs, List<GameObject> offGOs, CSGObject.ProgressUpdateDelegate progressHanlder)
        {
            progressUpdateDelegate = progressHanlder;
            foreach (var baseShape in baseGOs)
            {
                offGOs.Remove(baseShape);
            }
            PerformBooleanAction(refGO, baseGOs, offGOs, action);
            DisplayProgressCover();
            CGAL_ThreadJob.StartWorkTracking(action);
        }

        /// <summary>
        /// Serializes each live shape to OFF, falling back to a baked SkinnedMeshRenderer mesh when
        /// there is no MeshFilter mesh, then reads a number from the result pointer. An empty list
        /// returns -1 at once; -1 is also returned when parsing fails or an exception is thrown.
        /// </summary>
        public static double CalculateMultishapeVolume(List<GameObject> listOfShapes, bool unscaled=true)
        {
            if (listOfShapes.Count < 1)
            {
                Debug.LogError("Invalid Input");
                return -1;
            }

            List<string> listOfShapeMeshStr = new List<string>();
            for (int i = 0; i < listOfShapes.Count; i++)
            {
                if (listOfShapes[i])
                {
                    MeshFilter filter = listOfShapes[i].GetComponent<MeshFilter>();

                    if (filter && filter.mesh)
                    {
                        string offData;
                        // With unscaled set, the negative-scale check and the two-argument
                        // MeshToOff are used, as in PerformBooleanAction; otherwise MeshToOff is
                        // called with false.
                        if (unscaled)
                        {
                            var baseGo = CGALHelper.GetBaseShapeGO(listOfShapes[i]);
                            var backup = CGALHelper.CheckNegativeScaleThenFlip(
                                baseGo ? baseGo : listOfShapes[i], filter.mesh);
                            offData = ObjectFileFormat.MeshToOff(
                                backup != null ? backup : filter.mesh,
                                listOfShapes[i].transform);
                        }
                        else
                        {
                            offData = ObjectFileFormat.MeshToOff(filter.mesh, listOfShapes[i].transform, false);
                        }

                        listOfShapeMeshStr.Add(offData);
                    }
                    else
                    {
                        SkinnedMeshRenderer renderer = listOfShapes[i].GetComponent<SkinnedMeshRenderer>();
                        if (renderer)
                        {
                            var mesh = new Mesh();
                            renderer.BakeMesh(mesh);
                            var offData = ObjectFileFormat.MeshToOff(mesh, listOfShapes[i].transform, false);

                            listOfShapeMeshStr.Add(offData);
                        }
                        else
                        {
                            Debug.LogError("Mesh not found");
                        }
                    }
                }
                else
                {
                    Debug.Log("<color=red>Object not found</color>");
                }
            }

            // Each non-empty OFF string is copied to unmanaged ANSI memory; empty strings leave
            // IntPtr.Zero in their slot.
            IntPtr[] result = new IntPtr[listOfShapeMeshStr.Count];
            var shapeCountResult = IntPtr.Zero;
            var totalVolumeResult = IntPtr.Zero;

            for (int i = 0; i < listOfShapeMeshStr.Count; i++)
            {
                if (!string.IsNullOrEmpty(listOfShapeMeshStr[i]))
                {
                    var tmp = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(listOfShapeMeshStr[i]);
                    result[i] = tmp;
                }
            }

            try
            {
                shapeCountResult = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(listOfShapeMeshStr.Count.ToString());
                string val = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(totalVolumeResult);

                if (double.TryParse(val, out double volumeResult))
                {
                    return volumeResult;
                }
                
                Debug.LogError("Unable to read result: " + val);
                return -1;
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            finally
            {
                // The string buffers and the count were allocated by .NET and are freed that way;
                // the result pointer is freed as native memory.
                CGALHelper.FreeObject(result, PointerType.DotNet);
                CGALHelper.FreeObject(shapeCountResult, PointerType.DotNet);
                CGALHelper.FreeObject(totalVolumeResult, PointerType.CPlusPlus);
            }

            return -1;
        }


        /// <summary>
        /// Puts the baked mesh on the controller's own GameObject, adding a MeshFilter and
        /// MeshRenderer if missing.
        /// </summary>
        public void ShowBackedMesh(Mesh backedMesh)
        {
            var filter = NGUITools.AddMissingComponent<MeshFilter>(gameObject);
            var render = NGUITools.AddMissingComponent<MeshRenderer>(gameObject);
            filter.SetSharedMesh(backedMesh);
        }

        public void MergeShapes(List<GameObject> shapesToMerge, Action<string, CGALOperationType> toDoAfterComplete, bool unscaled=true, bool tryFix=false)
        {
            List<string> listOfShapeMeshStr = new List<string>();
            foreach (var o in shapesToMerge)
            {
                if (o)
                {
                    MeshFilter filter = o.GetComponent<MeshFilter>();

                    if (filter && filter.mesh)
                    {
                        string offData;
                        if (unscaled)
                        {
                            var baseGo = CGALHelper.GetBaseShapeGO(o);
                            var backup = CGALHelper.CheckNegativeScaleThenFlip(
                                baseGo ? baseGo : o, filter.mesh);
                            offData = ObjectFileFormat.MeshToOff(
                                backup != null ? backup : filter.mesh,
                                o.transform);
                        }
                        else
                        {
                            offData = ObjectFileFormat.MeshToOff(filter.mesh, o.transform, false);
                        }

                        listOfShapeMeshStr.Add(offData);
                    }
                    else
                    {
                        SkinnedMeshRenderer renderer = o.GetComponent<SkinnedMeshRenderer>();
                        if (renderer)
                        {
                            var mesh = new Mesh();
                            renderer.BakeMesh(mesh);
                            // Baked skinned meshes are also shown on the controller's GameObject
                            // before being serialized.
                            ShowBackedMesh(mesh);
                            var offData = ObjectFileFormat.MeshToOff(mesh, o.transform, false);

                            listOfShapeMeshStr.Add(offData);
                        }
                        else
                        {
                            Debug.Log("Mesh not found");
                        }
                    }
                }
                else
                {
                    Debug.Log("Object not found");
                }
            }

            IsBooleanRunning = true;
            
            CGAL_ThreadJob.StartUnionTask(shapesToMerge.First(), listOfShapeMeshStr, toDoAfterComplete, tryFix);

            DisplayProgressCover();
            CGAL_ThreadJob.StartWorkTracking(CGALOperationType.MultiShapeUnion);
        }


        /// <summary>
        /// Stops queued thread jobs, destroys every preview object and the combined-mesh container,
        /// and resets the cancel controller. The list is walked backwards so RemoveAt never shifts
        /// an index still to be visited.
        /// </summary>
        public void ClearPredictResults()
        {
            CGAL_ThreadJob.ClearThreadJobs();

            for (int i = _booleanPredictGOList.Count - 1; i >= 0; i--)
            {
                var go = _booleanPredictGOList[i];
                _booleanPredictGOList.RemoveAt(i);
                Destroy(go);
            }

            _booleanPredictGOList.Clear();
            _booleanPredictResult.Clear();
            
            if (_combineMeshContainer != null)
            {
                Destroy(_combineMeshContainer);
                _combineMeshContainer = null;
            }
            
            MEServiceManager.OperationCancelController.ResetController();
        }

        /// <summary>
        /// Clears earlier previews first so old results are not mixed with the new one, then flags
        /// the process as running before showing progress.
        /// </summary>
        public void PerformMeshImportProcess(CGALOperationType action, MeshOpArg meshOpArg)
        {
            MEServiceManager.CGAL_Controller.ClearPredictResults();
            IsMeshProcessRunning = true;
            CGAL_ThreadJob.StartMeshProcessTask(meshOpArg);

            DisplayProgressCover();
            CGAL_ThreadJob.StartWorkTracking(action);
        }

        /// <summary>
        /// A null mesh or shape reports an error through the delegate instead of rebuilding.
        /// </summary>
        public void ReplaceCSGResult(GameObject targetShape, Mesh newMesh)
        {
            if (newMesh == null || targetShape == null)
            {
                progressUpdateDelegate?.Invoke(0f, true);
                return;
            }

            CSGObject.ReconstructCSGObjectMesh(targetShape, newMesh);
        }

        public CGALOperationType testAction = CGALOperationType.Refine;
        public List<string> strArgs = new List<string>();

        /// <summary>
        /// Editor check from the context menu: runs testAction with strArgs on the first selected
        /// shape. Vertices are written one per line as "x y z", so a vertex (1,2,3) gives "1 2
        /// 3\n"; triangle indices go on one space-separated line.
        /// </summary>
        [ContextMenu("Do Test Action")]
        public void TestAction()
        {
            var shape = ShapeManager.Instance.selectedShapes[0];

            if (shape)
            {
                var filter = shape.GetComponent<MeshFilter>();
                if (filter)
                {
                    _testArgs = new MeshOpArg()
                    {
                        meshStr = ObjectFileFormat.MeshToOff(filter.sharedMesh, shape.transform),
                        additionalArgs = strArgs,
                        doAction = testAction,
                        toDO = TestCallBack,
                        refShape = shape
                    };

                    string vert = string.Empty;

                    for (int i = 0; i < filter.sharedMesh.vertices.Length; i++)
                    {
                        vert += filter.sharedMesh.vertices[i].x + " " + filter.sharedMesh.vertices[i].y + " " +
                                filter.sharedMesh.vertices[i].z + "\n";
                    }

                    string index = string.Empty;

                    for (int i = 0; i < filter.sharedMesh.triangles.Length; i++)
                    {
                        index += filter.sharedMesh.triangles[i] + " ";
                    }

                    _testArgs.vertices = vert;
                    _testArgs.tri_index = index;

                    MEServiceManager.CGAL_Controller.ClearPredictResults();
                    IsMeshProcessRunning = true;
                    CGAL_ThreadJob.StartMeshProcessTask(_testArgs);

                    DisplayProgressCover();
                    CGAL_ThreadJob.StartWorkTracking(testAction);
                    return;
                }
            }

            Debug.LogError(_INVALID_MESH);
        }

        /// <summary>
        /// Parses the OFF result, moves its vertices back into the reference shape's local space
        /// with InverseTransformPoint, and adds it as a preview object. IsMeshProcessRunning is
        /// cleared in finally, even on a parse error, so the progress loop can end.
        /// </summary>
        private void TestCallBack(string meshStr, CGALOperationType action)
        {
            string mesh = meshStr;
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(mesh));
            try
            {
                var resMesh = ObjectFileFormat.OffToMesh(new StreamReader(stream));
                var vertices = new Vector3[resMesh.vertices.Length];

                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = _testArgs.refShape.transform.InverseTransformPoint(resMesh.vertices[i]);
                }

                resMesh.vertices = vertices;
                resMesh.name = _testArgs.refShape.name + "_" + _testArgs.refShape.name;

                if (_testArgs != null)
                {
                    var renderer = _testArgs.refShape.GetComponent<Renderer>();

                    var reverse = false;
                    float RR = _testArgs.refShape.transform.localScale.x;
                    float SR = _testArgs.refShape.transform.localScale.y;
                    float TR = _testArgs.refShape.transform.localScale.z;
                    // A negative product of the scale axes means an odd number of mirrored axes,
                    // which flips winding. Reversing the whole index array restores it:
                    // [0,1,2,3,4,5] becomes [5,4,3,2,1,0], so each triangle's vertex order is
                    // reversed.
                    if (RR * SR * TR < 0)
                        reverse = true;

                    if (reverse)
                        resMesh.triangles = resMesh.triangles.Reverse().ToArray();
                    else
                        resMesh.triangles = resMesh.triangles;

                    var go = AddPredictMeshToScene(
                        _testArgs.refShape.name + "_" + testAction.ToString(),
                        resMesh,
                        renderer);

                    _booleanPredictGOList.Add(go);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            finally
            {
                IsMeshProcessRunning = false;
            }
        }

        /// <summary>
        /// Cancels running thread jobs, clears previews and resets both flags, which lets
        /// ProgressCoverCoroutine close the popup on its next pass. DisplayProgressCover also hands
        /// this method to the cancel button.
        /// </summary>
        [ContextMenu("Cancel Process")]
        public void CancelProcess()
        {
            _CGAL_ThreadJob.CancelThreadJobs();
            ClearPredictResults();
            IsMeshProcessRunning = false;
            IsBooleanRunning = false;
        }
    }
}
