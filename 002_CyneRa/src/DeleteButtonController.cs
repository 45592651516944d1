/*
 * Shows a delete button at the screen point where the painter reports a selected curve, and hides
 * it on unselect or after deleting. Handlers are attached on enable and detached on both disable
 * and destroy. Removing a handler that is not attached does nothing, so the double removal is
 * harmless.
 */
using UnityEngine;

public class DeleteButtonController : MonoBehaviour
{
    public PaintCurveMeshComponent painter;
    public UIButton button;

    private void OnEnable()
    {
        this.painter.OnSelectedCurve += new PaintCurveMeshComponent.SelectedCurve(this.OnSelected);
        this.painter.OnUnselectedCurve += new PaintCurveMeshComponent.UnselectedCurve(this.OnUnselected);
        UIEventListener.Get(this.button.gameObject).onClick += new UIEventListener.VoidDelegate(this.OnClick);
    }

    private void OnDisable()
    {
        this.painter.OnSelectedCurve -= new PaintCurveMeshComponent.SelectedCurve(this.OnSelected);
        this.painter.OnUnselectedCurve -= new PaintCurveMeshComponent.UnselectedCurve(this.OnUnselected);
        UIEventListener.Get(this.button.gameObject).onClick -= new UIEventListener.VoidDelegate(this.OnClick);
    }

    private void OnDestroy()
    {
        this.painter.OnSelectedCurve -= new PaintCurveMeshComponent.SelectedCurve(this.OnSelected);
        this.painter.OnUnselectedCurve -= new PaintCurveMeshComponent.UnselectedCurve(this.OnUnselected);
        UIEventListener.Get(this.button.gameObject).onClick -= new UIEventListener.VoidDelegate(this.OnClick);
    }

    private void Start()
    {
        this.button.gameObject.SetActive(false);
    }

    public void OnClick(GameObject go)
    {
        this.painter.DeleteSelection(true);
        this.button.gameObject.SetActive(false);
    }

    public void OnSelected(Vector2 pos)
    {
        // Shifts screen coordinates to an offset from screen centre: on 1920x1080, pos (1200,700)
        // gives localPosition (240,160).
        this.button.transform.localPosition = (Vector3)(pos - new Vector2(0.5f * Screen.width, 0.5f * Screen.height));
        this.button.gameObject.SetActive(true);
    }

    public void OnUnselected()
    {
        this.button.gameObject.SetActive(false);
    }
}
