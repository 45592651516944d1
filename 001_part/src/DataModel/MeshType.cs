namespace DataModel
{
    // Hero slots are one numbering from 100 (100 + index of HeroEditor.displayedParts, 17 slots);
    // the callers name each slot in several ways, all kept as names of one value. Callers read a
    // slot's name back: they drop a four-letter prefix (meshType.ToString().Substring(4)), test
    // ToString().Contains("Hero") and parse "Hero" + slot name, so each slot's ToString must be its
    // "Hero" name. For a value with several names, Enum.ToString returns the name that a binary
    // search over the values, sorted by the runtime, hits first; that position depends only on the
    // sequence of values declared, so the "Hero" name of each slot stands in the position the
    // search hits (not always first). Move names only together with DataModelTests' check of it.
    public enum MeshType
    {
        None = 0,
        Model = 1,
        Shape = 2,
        Classic = 3,
        Block = 4,
        Voxel = 5,
        Image = 6,
        MaterialImage = 7,
        Text = 8,
        imported = 9,
        STL = 10,
        flat = 11,
        FlatExtruded = 12,
        Circle = 13,
        Torus = 14,
        MESH_BOX = 15,
        Gear = 16,
        GearMaker = 17,
        Prop = 18,
        Design = 19,
        SingleLevel = 20,
        CaptureObj = 21,
        FantasyCapture = 22,
        user = 23,
        free = 24,
        MeshType_Maker = 25,
        AchievementReward = 26,
        undecided = 27,
        voxel = 5,
        shape = 2,
        gear = 16,

        Hairstyle = 100,
        Hair = 100,
        Hair_Overlap = 100,
        HeroHair = 100,
        HAIR_BACK = 100,
        Ears = 100,

        HeroFacialHair = 101,
        FacialHair = 101,
        Beard = 101,
        Eyebrows = 101,
        Hair_Front = 101,
        HAIR_FRONT = 101,

        hat = 102,
        Head = 102,
        HeadExtended = 102,
        // Head accessories: listed in the head slot (HandleSocialEvents.MeshReplies.cs:667), whose shop asks for them (HeroEditor.PartClicks.cs:73);
        // declared where it stood, so that the slots' names above keep their positions.
        HeadAccessory = 118,
        Helmet = 102,
        HeroHat = 102,
        Hat_Customisation = 102,
        DLC = 102,

        Face = 103,
        Eye = 103,
        Glasses = 103,
        HeroEye = 103,
        Mask = 103,
        Chest = 103,
        // Face features share this slot (HandleSocialEvents files both under Hero).
        Hero = 103,

        HeroNose = 104,
        Nose = 104,

        HeroMouth = 105,
        Mouth = 105,

        HeroEar = 106,
        Ear = 106,

        PaintColour = 107,
        Costume = 107,
        Machinery = 107,
        BaseHero = 107,
        body = 107,
        HeroCostume = 107,
        Clothes = 107,
        BASE = 107,
        COSTUME_FRONT = 107,

        HeroBack = 108,
        Back = 108,
        BackExtended = 108,
        BackAttachment = 108,
        PuppetFriend = 108,

        Hand = 109,
        FACE_ITEM = 109,
        Hands = 109,
        HeroHand = 109,
        Sword = 109,
        CostumeHand = 109,
        HandLeft = 109,

        IntSkins = 110,
        Skin = 110,
        HeroBase = 110,
        SkinColor = 110,
        PopHat = 110,

        STANDEE_BASE = 111,
        Aura = 111,
        HeroAura = 111,

        HeroStand = 112,
        Base = 112,
        STANDEE_STAND = 112,
        Tool = 112,
        Body = 112,

        Logo = 113,
        Pose = 113,
        HeroPose = 113,
        POSE = 113,

        OffHand = 114,
        LeftHand = 114,
        HeroLeftHand = 114,
        HandLeftExtended = 114,
        head_acc = 114,
        HAND_LEFT = 114,

        HeroLook = 115,
        STANDEE_PERSON = 115,
        Look = 115,

        Sound = 116,
        HeroSound = 116,
        AnimatedSound = 116,
        COSMETIC_FRONT = 116,

        // One past the last slot: HeroEditor walks the slots from Ears up to Floor.
        Floor = 117,
        decoHat = 118,
        HeroMaleCatEars = 118,
        DLCHero = 118,
        FaceFeature = 119,
        HairColor = 120,
        Heels = 121,
        Hanger = 122
    }
}
