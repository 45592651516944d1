using System.Collections;
using System.Collections.Generic;
using System.IO;
using DataModel;
using UnityEngine;

/// <summary>
/// Loads the hero editor's stock parts (one asset bundle per part type, named after the part's
/// mesh) and puts them on a hero: a part model under its mount point, or a costume texture on the
/// body. Each part gets its HeroPart with the palette and presets of its hex codes file
/// (MakerAssets.PATH_HEX_CODES, the format HeroEditor.AcceptedColourPicker writes). The bundles are
/// read through Resources ("HeroParts/&lt;type&gt;/&lt;mesh name&gt;"); where the art is not at
/// hand, a blank part stands in for it.
/// </summary>
public class AssetBundleLoader : MonoBehaviour
{
    public string resourceFolder = "HeroParts/";

    /// <summary>Loads a part model and mounts it under parent, in the hero editor's slot slotIndex.</summary>
    public IEnumerator InstantiateGameObjectAsync(string partType, string meshName, string meshUid, Transform parent, int slotIndex, Hero hero, DataHeroPartSetup existingPart, bool isEditorHero, bool loadingLook)
    {
        GameObject prefab = Resources.Load<GameObject>(resourceFolder + partType + "/" + meshName);
        // A bundle's part arrives on a later frame.
        yield return null;

        GameObject part = prefab != null ? Instantiate(prefab) : BlankPart();
        part.name = meshUid;
        if (parent != null)
        {
            // The slot may have been filled again while this part loaded: the last one wins.
            foreach (Transform child in parent)
            {
                Destroy(child.gameObject);
            }
            part.transform.parent = parent;
        }
        part.transform.localPosition = Vector3.zero;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = Vector3.one;

        HeroPart heroPart = part.GetComponent<HeroPart>();
        if (heroPart == null)
        {
            heroPart = part.AddComponent<HeroPart>();
        }
        heroPart.meshUid = meshUid;

        PartLoaded(partType, meshUid, hero, existingPart, isEditorHero, loadingLook);
        if (hero == ReferenceManagerSplash.Instance.editorHero || isEditorHero || SocialManager.Instance.isImageMaker)
        {
            HeroEditor.Instance.displayedParts[slotIndex] = part;
        }

        List<Color> colours;
        List<ColorPreset> presets;
        ReadHexCodes(partType, meshName, out colours, out presets);
        heroPart.UpdateTexture(colours, presets, partType, isEditorHero, hero, existingPart, loadingLook);

        if (hero == ReferenceManagerSplash.Instance.editorHero && HeroEditor.Instance.HeroPartsAreClickable())
        {
            HeroEditor.Instance.UpdateClickabilityOnPart(part.transform, true);
        }
        hero.PartLoaded(meshUid);
    }

    /// <summary>Loads a costume texture onto the hero's body renderer.</summary>
    public IEnumerator LoadTextureAsync(string partType, string meshName, string meshUid, Renderer rend, Hero hero, DataHeroPartSetup existingPart, bool isEditorHero)
    {
        Texture2D texture = Resources.Load<Texture2D>(resourceFolder + partType + "/" + meshName);
        yield return null;

        if (texture == null)
        {
            texture = new Texture2D(4, 4);
            texture.name = meshName;
        }
        rend.material.mainTexture = texture;
        // The worn costume is known by the body renderer's name.
        rend.gameObject.name = meshUid;

        HeroPart heroPart = rend.gameObject.GetComponent<HeroPart>();
        if (heroPart == null)
        {
            heroPart = rend.gameObject.AddComponent<HeroPart>();
        }
        heroPart.meshUid = meshUid;

        PartLoaded(partType, meshUid, hero, existingPart, isEditorHero, false);

        List<Color> colours;
        List<ColorPreset> presets;
        ReadHexCodes(partType, meshName, out colours, out presets);
        heroPart.UpdateTexture(colours, presets, partType, isEditorHero, hero, existingPart, false);
    }

    /// <summary>
    /// The editor stops waiting for the slot, and a part picked in the editor joins the hero's
    /// saved data (parts loaded from saved data are in it already).
    /// </summary>
    private void PartLoaded(string partType, string meshUid, Hero hero, DataHeroPartSetup existingPart, bool isEditorHero, bool loadingLook)
    {
        HeroEditor.Instance.loadingParts.Remove(partType + meshUid);
        if (!isEditorHero || existingPart != null || loadingLook)
        {
            return;
        }
        DesignInfo userHero = DesignManager.Instance.GetUserHero();
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);
        if (mesh != null && (userHero == null || userHero.heroData == null || userHero.heroData.parts == null || !HeroEditor.Instance.WearingPart(userHero.heroData, meshUid)))
        {
            HeroEditor.Instance.AddToDataModel(mesh.meshType, meshUid);
        }
    }

    private static GameObject BlankPart()
    {
        GameObject part = new GameObject();
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        part.AddComponent<MeshRenderer>();
        return part;
    }

    /// <summary>
    /// Reads a part's palette and presets: the palette on the first line, then two lines per
    /// preset ("primary,secondary", then its replacements), colours as RRGGBB. A part with no
    /// file has no palette.
    /// </summary>
    public static void ReadHexCodes(string partType, string meshName, out List<Color> colours, out List<ColorPreset> presets)
    {
        colours = new List<Color>();
        presets = new List<ColorPreset>();
        string path = MakerAssets.PATH_HEX_CODES + partType + "_" + meshName + "_hex_codes";
        if (string.IsNullOrEmpty(MakerAssets.PATH_HEX_CODES) || !File.Exists(path))
        {
            return;
        }
        string[] lines = File.ReadAllLines(path);
        if (lines.Length > 0)
        {
            colours = ParseColours(lines[0]);
        }
        for (int i = 1; i + 1 < lines.Length; i += 2)
        {
            List<Color> pair = ParseColours(lines[i]);
            if (pair.Count < 2)
            {
                continue;
            }
            ColorPreset preset = new ColorPreset();
            preset.primary = pair[0];
            preset.secondary = pair[1];
            preset.replacements = ParseColours(lines[i + 1]).ToArray();
            presets.Add(preset);
        }
    }

    private static List<Color> ParseColours(string line)
    {
        List<Color> result = new List<Color>();
        foreach (string hex in line.Split(','))
        {
            Color colour;
            if (hex.Trim().Length > 0 && ColorUtility.TryParseHtmlString("#" + hex.Trim(), out colour))
            {
                result.Add(colour);
            }
        }
        return result;
    }
}
