/// <summary>
/// The editor (module) a design is made in. Values are sent to and read from the server as ints;
/// hero part types are 100 and above (parts 100-114), the default design type is treated as Shaper.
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

	HeroHead = 100,
	HeroHair,
	HeroEye,
	HeroEar,
	HeroNose,
	HeroMouth,
	HeroBeard,
	HeroSkin,
	HeroCostume,
	HeroBack,
	HeroLeftHand,
	HeroRightHand,
	HeroBase,
	HeroAura,

	HeroPose = 115,
	HeroMergedSkin,
	HeroLook,
}
