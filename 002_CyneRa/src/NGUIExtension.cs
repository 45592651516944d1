// The namespace of the game's NGUI extensions. IsoWorld, LabelScroller, LabelScrollerMulti and
// LanguageSelector import it; none of the types they use stands in it, so it is declared empty.
namespace NGUIExtension
{
}
