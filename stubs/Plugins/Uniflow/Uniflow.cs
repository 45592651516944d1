// Stand-in of the Uniflow cover-flow gallery plugin (namespace gk), written from the game's UniflowGallery:
// thumbnails that face left, right, centre or the zoom view and move to their places, a zoom background that
// fades, the camera-frustum helpers, and a transform effect that moves its object by an offset along an ease over
// a duration and reports its end.
using System;
using UnityEngine;

namespace gk
{
    public static class gkInterpolate
    {
        public enum EaseType { Linear, EaseInSine, EaseOutSine, EaseInOutSine, EaseInQuad, EaseOutQuad, EaseInOutQuad, EaseInCirc, EaseOutCirc, EaseInOutCirc }

        public static float Ease(EaseType type, float t)
        {
            t = Mathf.Clamp01(t);
            switch (type)
            {
                case EaseType.EaseInSine: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case EaseType.EaseOutSine: return Mathf.Sin(t * Mathf.PI / 2f);
                case EaseType.EaseInOutSine: return -0.5f * (Mathf.Cos(Mathf.PI * t) - 1f);
                case EaseType.EaseInQuad: return t * t;
                case EaseType.EaseOutQuad: return -t * (t - 2f);
                case EaseType.EaseInOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case EaseType.EaseInCirc: return 1f - Mathf.Sqrt(1f - t * t);
                case EaseType.EaseOutCirc: return Mathf.Sqrt(1f - (t - 1f) * (t - 1f));
                case EaseType.EaseInOutCirc: return t < 0.5f ? 0.5f * (1f - Mathf.Sqrt(1f - 4f * t * t)) : 0.5f * (Mathf.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                default: return t;
            }
        }
    }

    public static class UniflowUtils
    {
        public static float HorizontalFOV(Camera camera)
        {
            float vertical = camera.fieldOfView * Mathf.Deg2Rad;
            return 2f * Mathf.Atan(Mathf.Tan(vertical / 2f) * camera.aspect) * Mathf.Rad2Deg;
        }

        public static float DistanceToCameraFromFrustumHeight(Camera camera, float height)
        {
            return height * 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        public static float DistanceToCameraFromFrustumWidth(Camera camera, float width)
        {
            return width * 0.5f / Mathf.Tan(HorizontalFOV(camera) * 0.5f * Mathf.Deg2Rad);
        }
    }

    public class UniflowThumbnail : MonoBehaviour
    {
        public enum EThumbnailFlippingAnimation { Left, Right, Centered, Zoom }

        /// <summary>The angle about the vertical axis that a side thumbnail turns to.</summary>
        public float flipAngle = 60f;
        public bool selected;
        public bool isZoomed;
        public int index;
        public EThumbnailFlippingAnimation facing = EThumbnailFlippingAnimation.Centered;
        public MonoBehaviour gallery;
        Vector3 placePosition;
        Quaternion placeRotation = Quaternion.identity;

        public void Init(MonoBehaviour gallery, int index, Material material)
        {
            this.gallery = gallery; this.index = index;
            var r = GetComponentInChildren<Renderer>();
            if (r != null && material != null) r.sharedMaterial = material;
        }

        public void Flip(EThumbnailFlippingAnimation animation, bool forceEndOfAnimation)
        {
            facing = animation;
            float angle = animation == EThumbnailFlippingAnimation.Left ? -flipAngle : animation == EThumbnailFlippingAnimation.Right ? flipAngle : 0f;
            transform.localRotation = Quaternion.Euler(0f, angle, 0f);
        }

        /// <summary>A click on the thumbnail: it becomes the gallery's selected one, which then opens.</summary>
        public void OnClickEvent()
        {
            if (gallery == null) return;
            if (!selected) gallery.SendMessage("ForceChangeSelectedIndex", index, SendMessageOptions.DontRequireReceiver);
            gallery.SendMessage("SelectedThumbnailClicked", SendMessageOptions.DontRequireReceiver);
        }

        public void Replace(Vector3 localPosition) { transform.localPosition = localPosition; }

        public void ZoomIn(Vector3 worldPosition, Quaternion worldRotation)
        {
            placePosition = transform.localPosition; placeRotation = transform.localRotation;
            transform.position = worldPosition; transform.rotation = worldRotation;
            isZoomed = true;
        }

        public void ZoomOut(Vector3 worldPosition, Quaternion worldRotation)
        {
            transform.localPosition = placePosition; transform.localRotation = placeRotation;
            isZoomed = false;
        }
    }

    public class UniflowZoomBackground : MonoBehaviour
    {
        public MonoBehaviour gallery;
        public bool visible;

        public void Init(MonoBehaviour gallery) { this.gallery = gallery; }
        public void FadeIn() { visible = true; gameObject.SetActive(true); }
        public void FadeOut() { visible = false; gameObject.SetActive(false); }
    }

    /// <summary>Moves its object from startPosition to startPosition + finalPositionOffset (local coordinates).</summary>
    public class UIEffectTransformRelativeCoords : MonoBehaviour
    {
        public delegate void EffectEnded(bool playedForward);

        public float duration = 0.5f;
        public float time;
        public gkInterpolate.EaseType easing = gkInterpolate.EaseType.Linear;
        public Vector3 startPosition;
        public Quaternion startRotation = Quaternion.identity;
        public Vector3 finalPositionOffset;
        public bool isPlaying { get; private set; }
        public EffectEnded effectEndedDelegate;

        public void Init()
        {
            startPosition = transform.localPosition;
            startRotation = transform.localRotation;
            time = 0f;
            isPlaying = false;
        }

        public void Restart() { time = 0f; isPlaying = true; Apply(); }
        public void Pause() { isPlaying = false; }

        void Apply()
        {
            float t = duration <= 0f ? 1f : time / duration;
            transform.localPosition = startPosition + finalPositionOffset * gkInterpolate.Ease(easing, t);
            transform.localRotation = startRotation;
        }

        void Update()
        {
            if (!isPlaying) return;
            time = Math.Min(duration, time + Time.deltaTime);
            Apply();
            if (time >= duration) { isPlaying = false; effectEndedDelegate?.Invoke(true); }
        }
    }
}
