// Stand-in of the Paint in 3D plugin: painting draws on the GPU, which the engine stand-in has not, so this keeps
// the state that the game reads and sets: a paintable texture activates into a render target of its texture's
// size, cleared to a colour (state history is dropped by ClearStates); brushes keep their radius, colour and
// texture. Linked behaviours count their live instances as the game's clean-up expects.
using System;
using UnityEngine;

namespace PaintIn3D
{
    /// <summary>Components of one type linked in a list: the first one and how many there are.</summary>
    public abstract class P3dLinkedBehaviour<T> : MonoBehaviour where T : P3dLinkedBehaviour<T>
    {
        public static T FirstInstance;
        public static int InstanceCount;
        [NonSerialized] public T NextInstance;

        protected virtual void OnEnable()
        {
            NextInstance = FirstInstance;
            FirstInstance = (T)this;
            InstanceCount++;
        }

        protected virtual void OnDisable()
        {
            if (FirstInstance == this) FirstInstance = NextInstance;
            else for (var i = FirstInstance; i != null; i = i.NextInstance) if (i.NextInstance == this) { i.NextInstance = NextInstance; break; }
            NextInstance = null;
            InstanceCount = Math.Max(0, InstanceCount - 1);
        }
    }

    [Serializable]
    public struct P3dSlot
    {
        public int Index;
        public string Name;
        public P3dSlot(int index, string name) { Index = index; Name = name; }
    }

    public class P3dPaintable : MonoBehaviour { }

    public class P3dPaintableTexture : P3dLinkedBehaviour<P3dPaintableTexture>
    {
        public P3dSlot Slot = new P3dSlot(0, "_MainTex");
        public Texture Texture;
        public Color Color = Color.white;
        public int Width = 512, Height = 512;
        public RenderTexture Current { get; private set; }
        public bool Activated { get; private set; }
        /// <summary>The colour that the target was last cleared to.</summary>
        public Color ClearedColor { get; private set; }
        public int StateCount { get; private set; }

        public void Activate()
        {
            if (Activated) return;
            int w = Texture != null && Texture.width > 0 ? Texture.width : Width, h = Texture != null && Texture.height > 0 ? Texture.height : Height;
            Current = new RenderTexture(w, h, 0);
            Activated = true;
            Clear(Color);
            var r = GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) r.sharedMaterial.SetTexture(Slot.Name ?? "_MainTex", Current);
        }

        public void Clear(Color color)
        {
            Color = color;
            ClearedColor = color;
            StateCount++;
        }

        public void ClearStates() { StateCount = 0; }
    }

    public class P3dPaintSphere : MonoBehaviour
    {
        public float Radius = 0.1f;
        public Color Color = Color.white;
        public float Opacity = 1f;
    }

    public class P3dPaintDecal : MonoBehaviour
    {
        public float Radius = 0.1f;
        public Color Color = Color.white;
        public Texture Texture;
        public float Opacity = 1f;
    }

    /// <summary>Plays a sound when painting happens; nothing is heard here.</summary>
    public class P3dTriggerAudio : MonoBehaviour { }
}
