// Stand-in for NGUI's widgets (the NGUI UI plugin, in the game's locally modified copy): rects, widgets,
// labels, sprites, textures, panels. Nothing is drawn; each keeps what is set and reads it back, and sizes
// and corners follow the transform.
using UnityEngine;

public abstract partial class UIRect : MonoBehaviour
{
    // One side's anchor: the target it follows, a relative point of that target and a pixel offset.
    public class AnchorPoint
    {
        public Transform target;
        public float relative;
        public int absolute;
        public AnchorPoint() { }
        public AnchorPoint(float relative) { this.relative = relative; }
        public void Set(float relative, float absolute) { this.relative = relative; this.absolute = Mathf.FloorToInt(absolute + 0.5f); }
        public void Set(Transform target, float relative, float absolute) { this.target = target; Set(relative, absolute); }
    }

    public AnchorPoint leftAnchor = new AnchorPoint();
    public AnchorPoint rightAnchor = new AnchorPoint(1f);
    public AnchorPoint bottomAnchor = new AnchorPoint();
    public AnchorPoint topAnchor = new AnchorPoint(1f);

    public abstract float alpha { get; set; }
    public virtual float finalAlpha { get { var p = parent; return p != null ? p.finalAlpha * alpha : alpha; } }
    public abstract Vector3[] localCorners { get; }
    // The local corners carried into world space.
    public virtual Vector3[] worldCorners
    {
        get
        {
            var c = localCorners;
            for (int i = 0; i < 4; i++) c[i] = transform.TransformPoint(c[i]);
            return c;
        }
    }

    public UIRect parent { get { var t = transform.parent; return t != null ? t.GetComponentInParent<UIRect>() : null; } }
    public bool isAnchored { get { return leftAnchor.target != null || rightAnchor.target != null || bottomAnchor.target != null || topAnchor.target != null; } }

    public void SetAnchor(Transform t)
    {
        leftAnchor.target = rightAnchor.target = bottomAnchor.target = topAnchor.target = t;
        leftAnchor.relative = bottomAnchor.relative = 0f;
        rightAnchor.relative = topAnchor.relative = 1f;
        UpdateAnchors();
    }
    public void SetAnchor(GameObject go) { SetAnchor(go != null ? go.transform : null); }
    public void SetAnchor(GameObject go, int left, int bottom, int right, int top)
    {
        SetAnchor(go);
        leftAnchor.absolute = left; bottomAnchor.absolute = bottom; rightAnchor.absolute = right; topAnchor.absolute = top;
        UpdateAnchors();
    }
    // Each side follows a relative point of the target plus a pixel offset.
    public void SetAnchor(GameObject go, float left, int leftOffset, float bottom, int bottomOffset, float right, int rightOffset, float top, int topOffset)
    {
        var t = go != null ? go.transform : null;
        leftAnchor.Set(t, left, leftOffset);
        bottomAnchor.Set(t, bottom, bottomOffset);
        rightAnchor.Set(t, right, rightOffset);
        topAnchor.Set(t, top, topOffset);
        UpdateAnchors();
    }
    /// <summary>
    /// Empty in the base, so a UIPanel's anchors are stored but never applied. In NGUI a panel
    /// follows its anchors by adjusting its clip region.
    /// </summary>
    public virtual void UpdateAnchors() { }
    public virtual Vector3[] GetSides(Transform relativeTo) { return worldCorners; }
}

public partial class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    [SerializeField] protected Color mColor = Color.white;
    [SerializeField] protected Pivot mPivot = Pivot.Center;
    [SerializeField] protected int mWidth = 100;
    [SerializeField] protected int mHeight = 100;
    [SerializeField] protected int mDepth;
    public int minWidth { get { return 2; } }
    public int minHeight { get { return 2; } }

    public virtual Color color { get { return mColor; } set { mColor = value; MarkAsChanged(); } }
    public override float alpha { get { return mColor.a; } set { mColor.a = value; MarkAsChanged(); } }
    public Pivot pivot { get { return mPivot; } set { mPivot = value; MarkAsChanged(); } }
    public virtual int width { get { return mWidth; } set { mWidth = Mathf.Max(value, minWidth); MarkAsChanged(); } }
    public virtual int height { get { return mHeight; } set { mHeight = Mathf.Max(value, minHeight); MarkAsChanged(); } }
    public int depth { get { return mDepth; } set { mDepth = value; } }
    public Vector2 localSize { get { return new Vector2(width, height); } }
    public bool isVisible { get { return enabled && gameObject.activeInHierarchy && finalAlpha > 0.001f; } }
    public Vector2 pivotOffset
    {
        get
        {
            int i = (int)mPivot;
            return new Vector2(i % 3 * 0.5f, 1f - i / 3 * 0.5f);
        }
    }

    /// <summary>
    /// Empty in this stub, so setters only store their values. NGUI marks the widget's geometry for
    /// rebuilding and its panel for redrawing here.
    /// </summary>
    public virtual void MarkAsChanged() { }
    /// <summary>
    /// Empty in this stub. NGUI rounds the widget's position and scale to whole pixels, and sprites
    /// and labels also resize to their content.
    /// </summary>
    public virtual void MakePixelPerfect() { }
    public void SetDimensions(int w, int h) { width = w; height = h; }

    // The four corners (bottom-left, top-left, top-right, bottom-right) in the widget's own space.
    public override Vector3[] localCorners
    {
        get
        {
            var po = pivotOffset;
            float x0 = -po.x * width, y0 = -po.y * height, x1 = x0 + width, y1 = y0 + height;
            return new[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
        }
    }
    public override Vector3[] GetSides(Transform relativeTo)
    {
        var c = localCorners;
        var sides = new Vector3[4];
        sides[0] = Vector3.Lerp(c[0], c[1], 0.5f);
        sides[1] = Vector3.Lerp(c[1], c[2], 0.5f);
        sides[2] = Vector3.Lerp(c[2], c[3], 0.5f);
        sides[3] = Vector3.Lerp(c[3], c[0], 0.5f);
        for (int i = 0; i < 4; i++)
        {
            sides[i] = transform.TransformPoint(sides[i]);
            if (relativeTo != null) sides[i] = relativeTo.InverseTransformPoint(sides[i]);
        }
        return sides;
    }

    // Anchored sides follow their target's sides (a target widget's corners, or the target's position).
    public override void UpdateAnchors()
    {
        if (!isAnchored) return;
        float l = Side(leftAnchor, true, -width * pivotOffset.x), r = Side(rightAnchor, true, width * (1f - pivotOffset.x));
        float b = Side(bottomAnchor, false, -height * pivotOffset.y), t = Side(topAnchor, false, height * (1f - pivotOffset.y));
        var p = transform.localPosition;
        var po = pivotOffset;
        mWidth = Mathf.Max(Mathf.RoundToInt(r - l), minWidth);
        mHeight = Mathf.Max(Mathf.RoundToInt(t - b), minHeight);
        transform.localPosition = new Vector3(l + mWidth * po.x, b + mHeight * po.y, p.z);
    }

    float Side(AnchorPoint a, bool horizontal, float current)
    {
        var pos = transform.localPosition;
        if (a.target == null) return (horizontal ? pos.x : pos.y) + current;
        var rect = a.target.GetComponent<UIRect>();
        var parentT = transform.parent;
        Vector3 lo, hi;
        var cam = rect == null ? a.target.GetComponent<Camera>() : null;
        if (rect != null) { var wc = rect.worldCorners; lo = wc[0]; hi = wc[2]; }
        else if (cam != null)
        {
            // A camera target: the corners of its view in the widget's plane.
            float dist = Vector3.Dot(transform.position - cam.transform.position, cam.transform.forward);
            lo = cam.ViewportToWorldPoint(new Vector3(0f, 0f, dist));
            hi = cam.ViewportToWorldPoint(new Vector3(1f, 1f, dist));
        }
        else lo = hi = a.target.position;
        if (parentT != null) { lo = parentT.InverseTransformPoint(lo); hi = parentT.InverseTransformPoint(hi); }
        float v = horizontal ? Mathf.Lerp(lo.x, hi.x, a.relative) : Mathf.Lerp(lo.y, hi.y, a.relative);
        return v + a.absolute;
    }
}

public partial class UIBasicSprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled, Advanced }

    [SerializeField] protected float mFillAmount = 1f;
    public Type type = Type.Simple;
    public Color gradientTop = Color.white;
    public Color gradientBottom = new Color(0.7f, 0.7f, 0.7f);
    public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); MarkAsChanged(); } }
}

public partial class UISprite : UIBasicSprite
{
    [SerializeField] string mSpriteName;
    public UIAtlas atlas;
    public string spriteName { get { return mSpriteName; } set { mSpriteName = value; MarkAsChanged(); } }
}

public partial class UITexture : UIBasicSprite
{
}

// The sprite atlas and bitmap font assets: only their names are kept.
public class UIAtlas : MonoBehaviour { }
public class UIFont : MonoBehaviour { }

public partial class UILabel : UIWidget
{
    public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

    [SerializeField] string mText = "";
    [SerializeField] int mFontSize = 16;
    [SerializeField] NGUIText.Alignment mAlignment = NGUIText.Alignment.Automatic;
    [SerializeField] Overflow mOverflow = Overflow.ShrinkContent;
    public UIFont bitmapFont;
    public bool supportEncoding = true;
    public int spacingY;
    // The game's copy of NGUI: the font size used when laying out Arabic text, and the text as it was
    // before the Arabic reshaping.
    public int ArabicFontSize;
    public string textBeforeFixes;

    public string text
    {
        get { return mText; }
        set
        {
            value = value ?? "";
            if (mText == value) return;
            mText = value;
            if (mOverflow == Overflow.ResizeFreely) { var s = printedSize; mWidth = Mathf.Max(minWidth, Mathf.RoundToInt(s.x)); mHeight = Mathf.Max(minHeight, Mathf.RoundToInt(s.y)); }
            else if (mOverflow == Overflow.ResizeHeight) mHeight = Mathf.Max(minHeight, Mathf.RoundToInt(printedSize.y));
            MarkAsChanged();
        }
    }
    public int fontSize { get { return mFontSize; } set { mFontSize = Mathf.Clamp(value, 0, 256); MarkAsChanged(); } }
    public NGUIText.Alignment alignment { get { return mAlignment; } set { mAlignment = value; MarkAsChanged(); } }
    public Overflow overflowMethod { get { return mOverflow; } set { mOverflow = value; MarkAsChanged(); } }

    // The text as printed: the encoding tags such as [ff0000] and [-] taken out.
    public string printedText { get { return supportEncoding ? NGUIText.StripSymbols(mText) : mText; } }

    // A plain measure, as nothing is rendered: half the font size a character, the font size a line.
    public Vector2 printedSize
    {
        get
        {
            var lines = printedText.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            float w = longest * mFontSize * 0.5f;
            if (mOverflow != Overflow.ResizeFreely && w > mWidth) w = mWidth;
            int wrapped = 0;
            foreach (var l in lines) wrapped += mOverflow == Overflow.ResizeFreely || mWidth <= 0 ? 1 : Mathf.Max(1, Mathf.CeilToInt(l.Length * mFontSize * 0.5f / mWidth));
            return new Vector2(w, wrapped * (mFontSize + spacingY));
        }
    }
    /// <summary>
    /// Sets only size, alignment and rect size. NGUI's UILabel also loads the font, final size,
    /// spacing, encoding, effect and line limits into NGUIText before printing or measuring.
    /// </summary>
    public void UpdateNGUIText() { NGUIText.fontSize = mFontSize; NGUIText.alignment = mAlignment; NGUIText.rectWidth = mWidth; NGUIText.rectHeight = mHeight; }
}

public partial class UIPanel : UIRect
{
    [SerializeField] float mAlpha = 1f;
    [SerializeField] int mDepth;
    [SerializeField] UIDrawCall.Clipping mClipping = UIDrawCall.Clipping.None;
    [SerializeField] protected float mClipX, mClipY, mClipW = 300f, mClipH = 200f;
    [SerializeField] Vector2 mClipOffset = Vector2.zero;

    public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
    public int depth { get { return mDepth; } set { mDepth = value; } }
    public UIDrawCall.Clipping clipping { get { return mClipping; } set { mClipping = value; } }
    /// <summary>
    /// Counts ConstrainButDontClip as clipping, so IsVisible tests the clip rectangle for it. In
    /// NGUI, hasClipping holds only for SoftClip and TextureMask, and IsVisible returns true under
    /// ConstrainButDontClip.
    /// </summary>
    public bool hasClipping { get { return mClipping != UIDrawCall.Clipping.None; } }
    public Vector2 clipOffset { get { return mClipOffset; } set { mClipOffset = value; } }
    public float width { get { return GetViewSize().x; } }
    public float height { get { return GetViewSize().y; } }

    public Vector2 GetViewSize() { return hasClipping ? new Vector2(mClipW, mClipH) : new Vector2(Screen.width, Screen.height); }

    // Centre of the clipped view in the panel's own space (the clip centre moved by the clip offset).
    Vector2 ViewCentre { get { return hasClipping ? new Vector2(mClipX + mClipOffset.x, mClipY + mClipOffset.y) : Vector2.zero; } }

    public override Vector3[] localCorners
    {
        get
        {
            var s = GetViewSize(); var c = ViewCentre;
            float x0 = c.x - s.x * 0.5f, y0 = c.y - s.y * 0.5f, x1 = x0 + s.x, y1 = y0 + s.y;
            return new[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
        }
    }

    // Sets the clip region from its bottom-left corner and size.
    public void SetRect(float x, float y, float width, float height)
    {
        mClipW = width; mClipH = height;
        mClipX = x + width * 0.5f; mClipY = y + height * 0.5f;
    }

    // Nothing is drawn, so there is no draw call to rebuild.
    public void Refresh() { }

    public bool IsVisible(Vector3 worldPos)
    {
        if (mAlpha < 0.001f) return false;
        if (!hasClipping) return true;
        var c = worldCorners;
        return worldPos.x >= c[0].x && worldPos.y >= c[0].y && worldPos.x <= c[2].x && worldPos.y <= c[2].y;
    }
}

public class UIDrawCall : MonoBehaviour
{
    public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }
}

public class UIRoot : MonoBehaviour { }
