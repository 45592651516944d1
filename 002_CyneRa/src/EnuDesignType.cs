/// <summary>
/// The editor (module) a design is made in. Values are sent to and read from the server as ints;
/// hero part types are 100 and above (parts 100-118), the default design type is treated as Shaper.
/// </summary>
public enum EnuDesignType
{
	Default = 0,
	Shaper,
	Voxel,
	Doodler,
	Avatar,
	Hero,
	Competition,
	ToyDesigner,
	Gears,
	Curator,
	NoModule,
	Normal,
	Shape,
	Designer,
	ShapeDesigner,
	Blocker,
	Character,
	Cogger,
	Lair,
	Unreal,

	// A part made in a hero slot is saved as (EnuDesignType)slot (HeroEditor.PartClicks.cs:278), and the slot's shop asks for it by the
	// slot's MeshType name (HeroEditor.PartClicks.cs:75, Search.cs:99): each part type is its slot's MeshType value, under that name too.
	// HeroBeard bounds the hero parts in the gallery (SelectedGalleryItem.cs:890, 1802), so it names the first slot.
	HeroHair = 100,
	HeroBeard = 100,
	HeroFacialHair = 101,
	HeroHead = 102,
	HeroHat = 102,
	HeroEye = 103,
	HeroNose = 104,
	HeroMouth = 105,
	HeroEar = 106,
	HeroCostume = 107,
	HeroBack = 108,
	HeroRightHand = 109,
	HeroHand = 109,
	HeroSkin = 110,
	HeroBase = 110,
	HeroAura = 111,
	HeroStand = 112,
	HeroPose = 113,
	HeroLeftHand = 114,
	HeroMergedSkin = 116,
	HeroLook = 117,
	// Head accessories, listed in the head slot (HandleSocialEvents.MeshReplies.cs:667); the head slot's shop asks for them (HeroEditor.PartClicks.cs:73).
	HeroMaleCatEars = 118,
}
