/// <summary>The direction a PanelSlider slides its panel in.</summary>
public enum EnuSlideType
{
    Horizontal,
    Vertical
}
