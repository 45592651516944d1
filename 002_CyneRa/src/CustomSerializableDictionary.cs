/*
 * Declares closed, [Serializable] subclasses of SerializableDictionaryBase, one for each key and
 * value pair the UI needs, so the dictionaries can be serialized without generic types.
 * GameObjectList wraps a list so it can be a dictionary value.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using CyneRa;
using RotaryHeart.Lib.SerializableDictionary;

public class CustomSerializableDictionary
{
}

[Serializable]
public class ShapeUIPrefabs : SerializableDictionaryBase<ShapeUIType, GameObject> {}

[Serializable]
public class CachedShapeUIs : SerializableDictionaryBase<ShapeUIType, GameObject> {}

[Serializable]
public class PrecisionSideUIDictionary : SerializableDictionaryBase<PrecisionUIType, PrecisionToolUIBase> {}

[Serializable]
public class PrecisionTabButtonDictionary : SerializableDictionaryBase<PrecisionUIType, UIButtonSelectable> {}

[Serializable]
public class RotationHandleDictionary : SerializableDictionaryBase<RotationHandlerType, GameObjectList> {}

[Serializable]
public class ReplayerUIDictionary : SerializableDictionaryBase<ReplayerUIPage, UIBase> {}

[Serializable]
public class SpecialModeUIDictionary : SerializableDictionaryBase<SpecialModeUIType, SpecialModeUIBase> {}


[Serializable]
public class GameObjectList
{
  public List<GameObject> gameobjects = new List<GameObject>();
}
