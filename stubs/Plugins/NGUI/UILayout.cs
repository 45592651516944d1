// Stand-in for NGUI's layout and scrolling components (the NGUI UI plugin, in the game's locally modified
// copy): grids, tables, the wrap content that recycles rows and calls its item delegate for each, scroll
// views that move their content and panel clip, drag helpers.
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : UIWidgetContainer
{
    public enum Arrangement { Horizontal, Vertical, CellSnap }

    public Arrangement arrangement = Arrangement.Horizontal;
    public int maxPerLine;
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public bool hideInactive;
    [SerializeField] bool mReposition;

    public bool repositionNow { set { if (value) { mReposition = true; enabled = true; } } }

    // The children that take part in the layout, in their order.
    public List<Transform> GetChildList()
    {
        var list = new List<Transform>();
        var t = transform;
        for (int i = 0; i < t.childCount; i++)
        {
            var c = t.GetChild(i);
            if (!hideInactive || (c != null && c.gameObject.activeSelf)) list.Add(c);
        }
        return list;
    }

    public Transform GetChild(int index) { var list = GetChildList(); return index < list.Count ? list[index] : null; }
    public void AddChild(Transform t) { if (t == null) return; t.parent = transform; ResetPosition(GetChildList()); }
    public bool RemoveChild(Transform t)
    {
        var list = GetChildList();
        if (!list.Remove(t)) return false;
        ResetPosition(list);
        return true;
    }

    void Start() { Reposition(); }
    void Update() { if (mReposition) Reposition(); }

    // Places the children in cells, maxPerLine to a line (0: one line).
    public virtual void Reposition()
    {
        // Places the children in hierarchy order only. There is no sorting, pivot offset, smooth
        // animation or onReposition callback, which NGUI's UIGrid offers.
        mReposition = false;
        ResetPosition(GetChildList());
    }

    protected void ResetPosition(List<Transform> list)
    {
        int x = 0, y = 0;
        foreach (var t in list)
        {
            var p = t.localPosition;
            float depth = p.z;
            if (arrangement == Arrangement.CellSnap)
                t.localPosition = new Vector3(cellWidth > 0 ? Mathf.Round(p.x / cellWidth) * cellWidth : p.x, cellHeight > 0 ? Mathf.Round(p.y / cellHeight) * cellHeight : p.y, depth);
            else
                t.localPosition = arrangement == Arrangement.Horizontal ? new Vector3(cellWidth * x, -cellHeight * y, depth) : new Vector3(cellWidth * y, -cellHeight * x, depth);
            if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
        }
    }
}

public class UITable : UIWidgetContainer
{
    public int columns;
    public bool hideInactive = true;
    public Vector2 padding = Vector2.zero;
    bool mReposition;

    public bool repositionNow { set { if (value) { mReposition = true; enabled = true; } } }

    public List<Transform> GetChildList()
    {
        var list = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            var c = transform.GetChild(i);
            if (!hideInactive || c.gameObject.activeSelf) list.Add(c);
        }
        return list;
    }

    void Start() { Reposition(); }
    void LateUpdate() { if (mReposition) Reposition(); }

    // Stacks the children downwards by their widgets' sizes, `columns` to a row (0: one column), with padding.
    public virtual void Reposition()
    {
        // Sizes come only from a UIWidget on each child itself (0 when it has none), and each item
        // moves x on by its own width, so columns need not line up. NGUI's UITable measures each
        // child's whole widget bounds, aligns columns to their widest cell, and honours its
        // direction, sorting and pivot.
        mReposition = false;
        var list = GetChildList();
        int cols = columns > 0 ? columns : 1;
        float y = 0f;
        for (int i = 0; i < list.Count; i += cols)
        {
            float x = 0f, rowHeight = 0f;
            for (int j = i; j < i + cols && j < list.Count; j++)
            {
                var t = list[j];
                var w = t.GetComponent<UIWidget>();
                float width = w != null ? w.width : 0f, height = w != null ? w.height : 0f;
                t.localPosition = new Vector3(x + padding.x, -(y + padding.y), t.localPosition.z);
                x += width + padding.x * 2f;
                rowHeight = Mathf.Max(rowHeight, height);
            }
            y += rowHeight + padding.y * 2f;
        }
    }
}

// The game's copy of NGUI's wrap content: a pool of child rows laid out `columnCount` to a line every
// itemSize pixels (or at custom positions), each handed to onInitializeItem with the real index it shows.
public class UIWrapContent : MonoBehaviour
{
    public delegate void OnInitializeItem(GameObject go, int wrapIndex, int realIndex, bool changingGallery, bool down);

    public int itemSize = 100;
    public int columnCount = 1;
    public int minIndex;
    public int maxIndex;
    public int startIdx;
    public int endIdx;
    public Vector2 minContent;
    public bool customSizes;
    public List<float> itemPositions = new List<float>();
    public List<float> itemHeights = new List<float>();
    public OnInitializeItem onInitializeItem;
    protected UIScrollView mScroll;
    protected List<Transform> mChildren = new List<Transform>();

    protected virtual void Start()
    {
        mScroll = NGUITools.FindInParents<UIScrollView>(gameObject);
        ResetChildPositions();
    }

    void CollectChildren()
    {
        mChildren.Clear();
        for (int i = 0; i < transform.childCount; i++) mChildren.Add(transform.GetChild(i));
    }

    int Columns { get { return Mathf.Max(1, columnCount); } }

    // Rows go downwards: the y of the row that shows a real index.
    public float RowPosition(int realIndex)
    {
        if (customSizes && realIndex >= 0 && realIndex < itemPositions.Count) return itemPositions[realIndex];
        return -(realIndex / Columns) * itemSize;
    }

    // Lays the children out in order from the start index and hands each to the delegate.
    public void ResetChildPositions(bool changingGallery = false)
    {
        CollectChildren();
        for (int i = 0; i < mChildren.Count; i++)
        {
            var t = mChildren[i];
            int real = startIdx + i;
            t.localPosition = new Vector3((real % Columns) * itemSize, RowPosition(real), 0f);
        }
        WrapContent(changingGallery);
    }

    // Calls the item delegate for each active child with the real index of the cell it stands in.
    public void WrapContent(bool changingGallery = false)
    {
        if (mChildren.Count == 0) CollectChildren();
        for (int i = 0; i < mChildren.Count; i++)
        {
            var t = mChildren[i];
            if (t == null || !t.gameObject.activeSelf) continue;
            int real = RealIndex(t, i);
            if (!InRange(real)) continue;
            onInitializeItem?.Invoke(t.gameObject, i, real, changingGallery, true);
        }
    }

    int RealIndex(Transform t, int i)
    {
        if (customSizes) { int r = itemPositions.IndexOf(t.localPosition.y); return r < 0 ? startIdx + i : r; }
        int row = itemSize > 0 ? Mathf.RoundToInt(-t.localPosition.y / itemSize) : i;
        int col = itemSize > 0 ? Mathf.RoundToInt(t.localPosition.x / itemSize) : 0;
        return row * Columns + col;
    }

    bool InRange(int real) { return real >= 0 && (minIndex == maxIndex || (real >= minIndex * Columns && real <= maxIndex * Columns + Columns - 1)); }

    // After the scroll view moved: rows that left the view on one side move to the other side and
    // are handed to the delegate with their new real index (down: the view moved down the list).
    public void OnScrolled()
    {
        if (customSizes || itemSize <= 0) return;
        if (mScroll == null) mScroll = NGUITools.FindInParents<UIScrollView>(gameObject);
        if (mScroll == null || mScroll.panel == null) return;
        if (mChildren.Count == 0) CollectChildren();
        var c = mScroll.panel.worldCorners;
        var centre = transform.InverseTransformPoint((c[0] + c[2]) * 0.5f);
        int rows = Mathf.CeilToInt(mChildren.Count / (float)Columns);
        float extents = itemSize * rows * 0.5f;
        for (int i = 0; i < mChildren.Count; i++)
        {
            var t = mChildren[i];
            if (t == null) continue;
            var p = t.localPosition;
            float dy = p.y - centre.y;
            bool down = dy > extents;
            if (!down && dy >= -extents) continue;
            var moved = new Vector3(p.x, down ? p.y - extents * 2f : p.y + extents * 2f, p.z);
            t.localPosition = moved;
            int real = RealIndex(t, i);
            if (!InRange(real)) { t.localPosition = p; continue; }
            if (t.gameObject.activeSelf) onInitializeItem?.Invoke(t.gameObject, i, real, false, down);
        }
    }

    public int GetActiveChildCount()
    {
        int n = 0;
        for (int i = 0; i < transform.childCount; i++) if (transform.GetChild(i).gameObject.activeSelf) n++;
        return n;
    }

    public void ResetCustomSizes() { itemPositions.Clear(); itemHeights.Clear(); }

    // The height the custom-sized rows take, from the first to the end of the last.
    public float GetRelativeCustomSize()
    {
        if (itemPositions.Count == 0) return 0f;
        int last = itemPositions.Count - 1;
        return Mathf.Abs(itemPositions[last] - itemPositions[0]) + (last < itemHeights.Count ? itemHeights[last] : itemSize);
    }
}

public partial class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical, Unrestricted, Custom }
    public delegate void OnDragNotification();

    public Movement movement = Movement.Horizontal;
    public OnDragNotification onDragFinished;
    public bool disableDragIfFits;
    public float scrollWheelFactor = 0.25f;
    public UIProgressBar horizontalScrollBar;
    public UIProgressBar verticalScrollBar;
    public Vector3 currentMomentum = Vector3.zero;
    // The game's copy of NGUI: set to have the view reset its position on its next update.
    public bool resetPositionNow;
    protected UIPanel mPanel;
    protected bool mScrollDisabled;
    protected bool mCalculatedBounds;
    protected Vector3 mMin, mMax;

    public UIPanel panel { get { if (mPanel == null) mPanel = GetComponent<UIPanel>(); return mPanel; } }
    public bool isDragging { get; protected set; }
    public bool canMoveHorizontally { get { return movement == Movement.Horizontal || movement == Movement.Unrestricted; } }
    public bool canMoveVertically { get { return movement == Movement.Vertical || movement == Movement.Unrestricted; } }
    public virtual bool shouldMoveHorizontally { get { CalcBounds(); float size = mMax.x - mMin.x; return canMoveHorizontally && (!disableDragIfFits || panel == null || size > panel.GetViewSize().x); } }
    public virtual bool shouldMoveVertically { get { CalcBounds(); float size = mMax.y - mMin.y; return canMoveVertically && (!disableDragIfFits || panel == null || size > panel.GetViewSize().y); } }

    void Update() { if (resetPositionNow) { resetPositionNow = false; ResetPosition(); } }

    // Extents of the content in the view's own space.
    protected void CalcBounds()
    {
        if (mCalculatedBounds) return;
        mCalculatedBounds = true;
        NGUIMath.RelativeExtents(transform, transform, false, out mMin, out mMax);
    }

    public void InvalidateBounds() { mCalculatedBounds = false; }
    public void DisableScroll() { mScrollDisabled = true; currentMomentum = Vector3.zero; }
    /// <summary>
    /// Empty in this stub; NGUI's UIScrollView.StopSpring disables any SpringPanel on the view so
    /// that a running spring movement halts.
    /// </summary>
    public void StopSpring() { }

    // Moves the content: the view's transform goes one way, the panel's clip the other.
    public virtual void MoveRelative(Vector3 relative)
    {
        transform.localPosition += relative;
        var p = panel;
        if (p != null) { var co = p.clipOffset; p.clipOffset = new Vector2(co.x - relative.x, co.y - relative.y); }
        foreach (var wrap in GetComponentsInChildren<UIWrapContent>()) wrap.OnScrolled();
        UpdateScrollbars(false);
    }
    public void MoveAbsolute(Vector3 absolute)
    {
        var a = transform.InverseTransformPoint(absolute);
        var b = transform.InverseTransformPoint(Vector3.zero);
        MoveRelative(a - b);
    }

    // Places the view at a fraction of its content range (0: start, 1: end) on each axis.
    public virtual void SetDragAmount(float x, float y, bool updateScrollbars)
    {
        if (panel == null) return;
        InvalidateBounds(); CalcBounds();
        var view = panel.GetViewSize();
        var co = panel.clipOffset;
        float nx = co.x, ny = co.y;
        if (canMoveHorizontally) { float range = Mathf.Max(0f, mMax.x - mMin.x - view.x); nx = mMin.x + view.x * 0.5f + range * x; }
        if (canMoveVertically) { float range = Mathf.Max(0f, mMax.y - mMin.y - view.y); ny = mMax.y - view.y * 0.5f - range * y; }
        var delta = new Vector3(co.x - nx, co.y - ny, 0f);
        transform.localPosition += delta;
        panel.clipOffset = new Vector2(nx, ny);
        foreach (var wrap in GetComponentsInChildren<UIWrapContent>()) wrap.OnScrolled();
        if (updateScrollbars) UpdateScrollbars(true);
    }

    public void ResetPosition()
    {
        if (!NGUITools.GetActive(this)) return;
        InvalidateBounds();
        SetDragAmount(0f, 0f, false);
        SetDragAmount(0f, 0f, true);
    }
    public void PositionAtEnd() { SetDragAmount(1f, 1f, false); SetDragAmount(1f, 1f, true); }
    public virtual void UpdatePosition() { InvalidateBounds(); }

    public void UpdateScrollbars() { UpdateScrollbars(true); }
    public virtual void UpdateScrollbars(bool recalculateBounds)
    {
        if (recalculateBounds) InvalidateBounds();
        if (panel == null) return;
        CalcBounds();
        var view = panel.GetViewSize();
        var co = panel.clipOffset;
        if (verticalScrollBar != null)
        {
            float range = mMax.y - mMin.y - view.y;
            verticalScrollBar.Set(range > 0f ? Mathf.Clamp01((mMax.y - view.y * 0.5f - co.y) / range) : 0f, false);
        }
        if (horizontalScrollBar != null)
        {
            float range = mMax.x - mMin.x - view.x;
            horizontalScrollBar.Set(range > 0f ? Mathf.Clamp01((co.x - mMin.x - view.x * 0.5f) / range) : 0f, false);
        }
    }

    public void Press(bool pressed)
    {
        if (mScrollDisabled) return;
        isDragging = pressed;
        if (!pressed) onDragFinished?.Invoke();
    }
    /// <summary>
    /// Moves the content by the raw delta at once. It has no drag plane, momentum or restriction to
    /// the content bounds, all of which NGUI's UIScrollView applies while dragging and on release.
    /// </summary>
    public void Drag(Vector2 delta)
    {
        if (mScrollDisabled) return;
        MoveRelative(new Vector3(canMoveHorizontally ? delta.x : 0f, canMoveVertically ? delta.y : 0f, 0f));
    }
    public void Scroll(float delta) { if (!mScrollDisabled) Drag(new Vector2(0f, delta * scrollWheelFactor * 100f)); }
}

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;
    void Start() { if (scrollView == null) scrollView = NGUITools.FindInParents<UIScrollView>(gameObject); }
    void OnPress(bool pressed) { if (scrollView != null && enabled) scrollView.Press(pressed); }
    void OnDrag(Vector2 delta) { if (scrollView != null && enabled) scrollView.Drag(delta); }
    void OnScroll(float delta) { if (scrollView != null && enabled) scrollView.Scroll(delta); }
}

public class UIDragObject : MonoBehaviour
{
    public UIPanel panelRegion;
}

public class UICenterOnChild : MonoBehaviour
{
    public System.Action onFinished;

    // Moves the scroll view so that the child stands at the centre of the panel.
    public void CenterOn(Transform target)
    {
        var sv = NGUITools.FindInParents<UIScrollView>(gameObject);
        if (target == null || sv == null || sv.panel == null) return;
        var c = sv.panel.worldCorners;
        var centre = (c[0] + c[2]) * 0.5f;
        var t = sv.transform;
        var offset = t.InverseTransformPoint(target.position) - t.InverseTransformPoint(centre);
        if (!sv.canMoveHorizontally) offset.x = 0f;
        if (!sv.canMoveVertically) offset.y = 0f;
        offset.z = 0f;
        // Jumps at once and calls onFinished straight after. NGUI's UICenterOnChild instead starts
        // a SpringPanel toward the target and hands onFinished to it, so the move is animated and
        // the callback comes only when the spring ends.
        sv.MoveRelative(-offset);
        onFinished?.Invoke();
    }
}
