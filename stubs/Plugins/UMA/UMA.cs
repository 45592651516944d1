// Stand-in of the UMA character plugin: an avatar's recipe (race, slots, DNA values) that UMATextRecipe saves to
// and loads from JSON text, the UMAData of a built avatar (its animator, renderer, generator state and skeleton)
// and the skeleton's bones, found by the hash of their names under the avatar's hierarchy. No mesh is built.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace UMA
{
    public class UMAContext : MonoBehaviour { }

    public class UMAGeneratorBase : MonoBehaviour
    {
        public bool animatorPlaying;
    }

    public abstract class UMARecipeBase : ScriptableObject
    {
        public abstract void Load(UMAData.UMARecipe umaRecipe, UMAContext context);
        public abstract void Save(UMAData.UMARecipe umaRecipe, UMAContext context);
    }

    /// <summary>A recipe kept as text.</summary>
    public class UMATextRecipe : UMARecipeBase
    {
        public string recipeString = "";
        static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };

        public override void Save(UMAData.UMARecipe umaRecipe, UMAContext context)
        {
            recipeString = umaRecipe == null ? "" : System.Text.Json.JsonSerializer.Serialize(umaRecipe, Options);
        }

        public override void Load(UMAData.UMARecipe umaRecipe, UMAContext context)
        {
            if (umaRecipe == null || string.IsNullOrEmpty(recipeString)) return;
            var read = System.Text.Json.JsonSerializer.Deserialize<UMAData.UMARecipe>(recipeString, Options);
            umaRecipe.raceName = read.raceName;
            umaRecipe.slots = read.slots ?? new List<string>();
            umaRecipe.dna = read.dna ?? new Dictionary<string, float>();
        }
    }

    /// <summary>The bones of an avatar, by the hash of their names.</summary>
    public class UMASkeleton
    {
        readonly Dictionary<int, GameObject> bones = new Dictionary<int, GameObject>();

        public UMASkeleton(Transform rootBone)
        {
            if (rootBone != null) Add(rootBone);
        }

        void Add(Transform t)
        {
            bones[UMAUtils.StringToHash(t.name)] = t.gameObject;
            foreach (Transform child in t) Add(child);
        }

        public IEnumerable<int> BoneHashes { get { return bones.Keys.ToList(); } }
        public GameObject GetBoneGameObject(int nameHash) { GameObject go; return bones.TryGetValue(nameHash, out go) ? go : null; }
    }

    public static class UMAUtils
    {
        public static int StringToHash(string name) { return Animator.StringToHash(name); }
    }

    public class UMAData : MonoBehaviour
    {
        [Serializable]
        public class UMARecipe
        {
            public string raceName = "";
            public List<string> slots = new List<string>();
            public Dictionary<string, float> dna = new Dictionary<string, float>();
        }

        public UMARecipe umaRecipe = new UMARecipe();
        public UMAGeneratorBase umaGenerator;
        public Animator animator;
        public SkinnedMeshRenderer myRenderer;
        public bool isTextureDirty;
        UMASkeleton builtSkeleton;

        /// <summary>The bones under the avatar's "Root" object.</summary>
        public UMASkeleton skeleton
        {
            get
            {
                if (builtSkeleton == null)
                {
                    var root = transform.Find("Root");
                    if (root != null) builtSkeleton = new UMASkeleton(root);
                }
                return builtSkeleton;
            }
            set { builtSkeleton = value; }
        }

        void Awake()
        {
            if (animator == null) animator = GetComponent<Animator>();
            if (myRenderer == null) myRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
        }
    }

    public class UMAAvatarBase : MonoBehaviour
    {
        /// <summary>The plain skeleton under "Root": the bones that the game names, by path, each placed from its parent
        /// (x, y, z); it stands along -z, the up of the editor's camera.</summary>
        static readonly string[] Skeleton = { "Global 0 0 0", "Global/Hips 0 0 -1", "Global/Hips/LowerBack 0 0 -1.5", "Global/Hips/LowerBack/Spine1Adjust 0 0 -1",
            "Global/Hips/LowerBack/Head 0 0 -2", "Global/Hips/RightFoot -2 0 1" };
        public UMAContext context;
        public UMAData umaData;
        public UMARecipeBase umaRecipe;
        public UMAGeneratorBase umaGenerator;

        /// <summary>Builds the avatar from the recipe as far as the stand-in can: its UMAData with the recipe read
        /// in, an animator, a "UMARenderer" child with a skinned renderer, a "Root" over the skeleton (when the avatar has
        /// none) and a generator (the scene's, else one on the avatar).</summary>
        public virtual void Load(UMARecipeBase recipe)
        {
            umaRecipe = recipe;
            if (umaData == null) umaData = GetComponent<UMAData>() ?? gameObject.AddComponent<UMAData>();
            if (umaGenerator == null) umaGenerator = FindObjectOfType<UMAGeneratorBase>() ?? gameObject.AddComponent<UMAGeneratorBase>();
            if (umaData.umaGenerator == null) umaData.umaGenerator = umaGenerator;
            if (umaData.animator == null) umaData.animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
            if (umaData.myRenderer == null)
            {
                var r = new GameObject("UMARenderer");
                r.transform.SetParent(transform, false);
                umaData.myRenderer = r.AddComponent<SkinnedMeshRenderer>();
                umaData.myRenderer.sharedMaterial = new Material(Shader.Find("Standard"));
            }
            if (transform.Find("Root") == null)
            {
                var root = new GameObject("Root").transform;
                root.SetParent(transform, false);
                foreach (var bone in Skeleton)
                {
                    var p = bone.Split(' ');
                    var t = new GameObject(p[0].Substring(p[0].LastIndexOf('/') + 1)).transform;
                    t.SetParent(root.Find(p[0].Substring(0, Math.Max(0, p[0].LastIndexOf('/')))), false);
                    t.localPosition = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture));
                }
            }
            recipe?.Load(umaData.umaRecipe, context);
        }
    }

    public class UMADynamicAvatar : UMAAvatarBase
    {
        public bool loadOnStart = true;
        void Start() { if (loadOnStart && umaRecipe != null) Load(umaRecipe); }
    }

    /// <summary>The scene object that makes random avatars; the game only keeps a reference to it.</summary>
    public class UMACrowd : MonoBehaviour
    {
        public UMAGeneratorBase generator;
    }

    /// <summary>The slots that avatars can be built from.</summary>
    public class SlotLibrary : MonoBehaviour
    {
    }
}
