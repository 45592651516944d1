/*
 * Shows one mesh's icon, name and cost in an editable row and keeps the cost within 0 to 50.
 * SetData must run before the other methods, which read the stored mesh, and SaveMesh writes the
 * cost back and, when online, reports the edit.
 */
using UnityEngine;

public class PartInfoRow : MonoBehaviour
{
    public UISprite icon;
    public UILabel titleLabel;
    public UIInput costInput;

    private DataModelMesh _dataModelMesh;

    private void Awake()
    {
        // Leaving the cost field always runs the clamp below.
        costInput.onDeselect.Add(new EventDelegate(new EventDelegate.Callback(CostInputDeselected)));

    }

    public void SetData(DataModelMesh dataModelMesh)
    {
        _dataModelMesh = dataModelMesh;
        icon.spriteName = HeroEditor.Instance.GetSpriteNameForHeroSlot((int)_dataModelMesh.meshType);
        titleLabel.text = _dataModelMesh.meshName;
        // A stored cost outside the range is shown clamped, e.g. 80 appears as 50.
        costInput.value = Mathf.Clamp(_dataModelMesh.cost, 0, 50).ToString();
    }

    public void CostInputDeselected()
    {
        // Empty or non-numeric text falls back to the stored cost.
        int val;
        if (!int.TryParse(costInput.value, out val))
        {
            val = _dataModelMesh.cost;
        }
        // Typed and fallback values are both clamped, e.g. 73 becomes 50 and -4 becomes 0.
        if (val > 50)
        {
            val = 50;
        }
        else if (val < 0)
        {
            val = 0;
        }

        costInput.value = val.ToString();
    }

    public void PlusButtonPressed()
    {
        int val = int.Parse(costInput.value);
        // Steps by one but stops at the 50 bound, as the minus button stops at 0.
        if (val < 50) ++val;

        costInput.value = val.ToString();

    }

    public void MinusButtonPressed()
    {
        int val = int.Parse(costInput.value);
        if (val > 0) --val;

        costInput.value = val.ToString();
    }

    public void SaveMesh()
    {
        // Applies the deselect handling first so the saved cost stays in the 0 to 50 range.
        CostInputDeselected();
        var cost = int.Parse(costInput.value);

        _dataModelMesh.cost = cost;
        _dataModelMesh.SaveMetadata();

        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            HandleSocialEvents.Instance.EditMesh(_dataModelMesh, true);
        }
    }
}
