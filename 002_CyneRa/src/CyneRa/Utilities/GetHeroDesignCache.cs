/*
 * Builds a local design and mesh cache for one character from a downloaded tar.gz archive.
 * GetFileFromUrl waits for the asset root URL, downloads the archive, then calls GenerateCache.
 * GenerateCache extracts the archive and runs GeneratePSV on its designs folder and
 * GenerateMshMeta on its meshes folder. It then deletes the extraction folder and records the
 * character. The static lists are shared by every call: coroutines holds character IDs whose
 * download is still running, and cachedCharacters holds finished ones. RecordCacheTime waits for
 * coroutines to empty before writing cachedCharacters to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CyneRa.Utilities
{
    public class GetHeroDesignCache : MonoBehaviour
    {
        /// <summary>
        /// Holds base64 text of the UTF-8 bytes of each cached character ID, added by GenerateCache
        /// and written one per line by RecordCacheTime.
        /// </summary>
        public static List<string> cachedCharacters = new List<string>();
        /// <summary>
        /// Holds character IDs whose download coroutine is still running; GetFileFromUrl removes
        /// its own ID, and RecordCacheTime polls until the list is empty.
        /// </summary>
        public static List<string> coroutines = new List<string>();

        /// <summary>
        /// Fields are filled by JsonUtility by matching JSON keys to field names exactly. Flag
        /// fields such as IsShared are strings that count as true only when equal to "t".
        /// </summary>
        [Serializable]
        private class Design
        {
            public string DesignUID;
            public string ParentUID;
            public string BaseParentUID;
            public int Type;
            public string PictureUrl;
            public string ThumbnailUrl;
            public string DisplayName;
            public string bg_color;
            public string Description;
            public int Likes;
            public int Comments;
            public string IsShared;
            public int cost;
            public int original_cost;
            public int ViewCount;
            public string IsCustomisable;
            public string CreationDate;
            public string ModificationDate;
            public int OwnerUID;
            public string OwnerName;
            public string OwnerPictureUrl;
            public string language_code;
            public string mesh_uid;
            public string AppVersion;
            public string HasReplayData;
            public string Data;
            public string OtherData;
            public string CameraData;
        }

        /// <summary>
        /// Converts every .jpsv file in inputPath into a serialized DesignInfo file. Each file is
        /// base64 text of a JSON Design. Its Data field is itself base64 and is decoded by the
        /// DesignInfo reader picked from Type. The result is written to outputPath + globalUID +
        /// ".psv", so outputPath must end with a separator. An exception on one file stops the
        /// rest.
        /// </summary>
        private static void GeneratePSV(string inputPath, string outputPath)
        {
            DirectoryInfo source = new DirectoryInfo(inputPath);

            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                                                     + inputPath);
            }

            // GetFiles with a pattern searches only the top level of the directory, not
            // subfolders.
            FileInfo[] files = source.GetFiles("*.jpsv");

            // Process the list of files found in the directory.
            foreach (FileInfo fileName in files)
            {
                // Read the base64 encoded data
                string Base64Data = File.ReadAllText(fileName.ToString());
                // Convert base64 to byte array and get string from it
                byte[] uncodedArray = Convert.FromBase64String(Base64Data);
                string decodedString = System.Text.Encoding.UTF8.GetString(uncodedArray);

                // From JSON to object
                Design d = JsonUtility.FromJson<Design>(decodedString);

                // Convert to byte array
                DesignInfo design = new DesignInfo();
                byte[] byteArray = Convert.FromBase64String(d.Data);
                // Type values that match none of the named branches fall through to
                // ReadShapesFromByteArray.
                design.designType = (EnuDesignType)d.Type;

                if(design.designType == EnuDesignType.Doodler)
                {
                    design.DoodleFromByteArray(byteArray);
                }
                else if (design.designType == EnuDesignType.Avatar)
                {
                    design.BoneInfoFromByteArray(byteArray);
                }
                else if (design.designType == EnuDesignType.Hero || design.designType == EnuDesignType.HeroLook)
                {
                    design.HeroDataFromByteArray(byteArray);
                }
                else if (design.designType == EnuDesignType.Voxel)
                {
                    design.ItemsFromGameData(byteArray);
                }
                else
                {
                    design.ReadShapesFromByteArray(byteArray);
                }

                design.isDataLoaded = true;
                design.otherData = d.OtherData;
                design.globalUID = d.DesignUID;
                design.waitingForResponse = false;
                // Parent IDs are assigned only when non-empty, so otherwise DesignInfo keeps its
                // own default.
                if (!string.IsNullOrEmpty(d.ParentUID))
                {
                    design.parentUID = d.ParentUID;
                }
                if (!string.IsNullOrEmpty(d.BaseParentUID))
                {
                    design.baseParentUID = d.BaseParentUID;
                }
                design.title = d.DisplayName;
                design.languageCode = d.language_code;
                design.snapshotUrl = d.PictureUrl;
                // Every ".png" in the URL becomes ".jpg", for example "x/pic.png" gives
                // "x/pic.jpg".
                design.snapshotUrl = design.snapshotUrl.Replace(".png", ".jpg");
                design.thumbnailUrl = d.ThumbnailUrl;
                design.thumbnailUrl = design.thumbnailUrl.Replace(".png", ".jpg");
                if (!string.IsNullOrEmpty(d.mesh_uid))
                {
                    design.meshUid = d.mesh_uid;
                }
                if (!string.IsNullOrEmpty(d.CameraData))
                {
                    design.SetCameraData(Convert.FromBase64String(d.CameraData));
                }
                           
                design.appVersion = d.AppVersion;
                // Any value other than "t", including null, gives false.
                design.hasReplayData = d.HasReplayData == "t";
                design.bgColor = d.bg_color;
                design.authorID = d.OwnerUID;
                design.authorName = d.OwnerName;
                design.likes = d.Likes;
                design.views = d.ViewCount;
                design.comments = d.Comments;
                design.description = d.Description;

                DateTime DesignDate;
                // The parsed text is treated as UTC and shown in local time; text that fails to
                // parse falls back to the current local time.
                if (DateTime.TryParse(d.CreationDate, out DesignDate))
                {
                    design.creationDate = DateTime.SpecifyKind(DesignDate, DateTimeKind.Utc).ToLocalTime();
                }
                else
                {
                    design.creationDate = DateTime.Now;
                }

                DateTime ModificatonDate;
                if (DateTime.TryParse(d.ModificationDate, out ModificatonDate))
                {
                    design.modificationDate = DateTime.SpecifyKind(ModificatonDate, DateTimeKind.Utc).ToLocalTime();
                }
                else
                {
                    design.modificationDate = DateTime.Now;
                }

                // Per-viewer flags have no source field in Design, so they start false.
                design.isLikedByMe = false;
                design.isFavorited = false;
                design.isShared = d.IsShared == "t";
                design.cost = d.cost;
                design.originalCost = d.original_cost;
                design.isCustomisable = d.IsCustomisable == "t";
                design.isSynced = true;

                byte[] designData = design.Serialize();

                // OpenWrite does not truncate an existing file, so SetLength(0) clears it first;
                // otherwise a shorter payload would leave old trailing bytes.
                FileStream czB = new FileInfo(outputPath + design.globalUID + ".psv").OpenWrite();
                czB.SetLength(0);
                czB.Flush();
                czB.Write(designData, 0x0, designData.Length);
                czB.Close();
            }
        }

        [Serializable]
        private class Mesh
        {
            public string MeshUID;
            public string OwnerUID;
            public string DisplayName;
            public string design_uid;
            public string rarity;
            public string UseCount;
            public string IsPublic;
            public string ModificationDate;
            public string type;
            public string description;
            public string parent_uid;
            public string cost;
            public string original_cost;
            public string picture_url;
            public string large_picture_url;
            public string extra_picture_url;
            public string source_link;
            public string language_code;
            public string OwnerName;
            public string username_approved;
            public string md_id;
            public string md_rainbow;
            public string md_unlocked_on;
            public string vmd_id;
            public string vmd_rainbow;
            public string vmd_unlocked_on;
            public string hmd_id;
            public string hmd_rainbow;
            public string hmd_unlocked_on;
            public string use_count;
            public string unlocked;
            public string unlocked_on;
            public string category;
            public string data_url;
        }

        /// <summary>
        /// Reads the fixed-name .jmsh index in inputPath, which is base64 text of a JSON array of
        /// meshes. For each entry it writes serialized mesh metadata to outputPath + uniqueID +
        /// ".mshmeta" and copies the matching .msh file when one exists. If the index file is
        /// missing, the method does nothing.
        /// </summary>
        private static void GenerateMshMeta(string inputPath, string outputPath)
        {
            FileInfo file = new FileInfo(inputPath + "QmFzaWNNZXNoSW5mbw==.jmsh");

            if (file.Exists)
            {
                // Read the base64 encoded data
                string Base64Data = File.ReadAllText(file.ToString());
                // Convert base64 to byte array and get string from it
                byte[] uncodedArray = Convert.FromBase64String(Base64Data);
                string decodedString = System.Text.Encoding.UTF8.GetString(uncodedArray);

                // From JSON to object
                var meshes = JsonHelper.FromJson<Mesh>(JsonHelper.addWrapper(decodedString));

                if (meshes.Length > 0)
                {
                    foreach (var mesh in meshes)
                    {
                        DataModelMesh design = new DataModelMesh();
                        design.uniqueID = mesh.MeshUID;
                        // Numeric fields arrive as strings. Empty gives a default: -1 for the
                        // owner and 0 elsewhere. Non-numeric text makes int.Parse throw and stops
                        // the remaining meshes.
                        design.ownerID = !string.IsNullOrEmpty(mesh.OwnerUID) ? int.Parse(mesh.OwnerUID) : -1;
                        design.meshName = mesh.DisplayName;
                        design.designUid = mesh.design_uid;
                        design.rarity = mesh.rarity;
                        design.useCount = !string.IsNullOrEmpty(mesh.UseCount) ? int.Parse(mesh.UseCount) : 0;
                        design.isPublic = mesh.IsPublic == "t";

                        DateTime ModificatonDate;
                        if (DateTime.TryParse(mesh.ModificationDate, out ModificatonDate))
                        {
                            design.modificationDate = DateTime.SpecifyKind(ModificatonDate, DateTimeKind.Utc).ToLocalTime();
                        }
                        else
                        {
                            design.modificationDate = DateTime.Now;
                        }

                        design.meshType = (DataModel.MeshType)(!string.IsNullOrEmpty(mesh.type) ? int.Parse(mesh.type) : 0);
                        design.SetLocalisedDescription(mesh.description);
                        design.parentUID = mesh.parent_uid;
                        design.cost = !string.IsNullOrEmpty(mesh.cost) ? int.Parse(mesh.cost) : 0;
                        design.originalCost = !string.IsNullOrEmpty(mesh.original_cost) ? int.Parse(mesh.original_cost) : 0;
                        design.pictureUrl = mesh.picture_url;
                        design.largePictureUrl = mesh.large_picture_url;
                        design.extraTextureUrl = mesh.extra_picture_url;
                        design.source_link = mesh.source_link;
                        design.languageCode = mesh.language_code;
                        // A mesh with no owner ID gets an empty owner name.
                        design.ownerName = design.ownerID != -1 ? mesh.OwnerName : "";
                        design.unlocked = mesh.unlocked != null && mesh.unlocked == "t";
                        // unlockedOn is left untouched when unlocked_on is absent; otherwise it is
                        // parsed straight into the field and then read as UTC.
                        if (mesh.unlocked_on != null)
                        {
                            if (DateTime.TryParse(mesh.unlocked_on, out design.unlockedOn))
                            {
                                design.unlockedOn = DateTime.SpecifyKind(design.unlockedOn, DateTimeKind.Utc).ToLocalTime();
                            }
                            else
                            {
                                design.unlockedOn = DateTime.Now;
                            }
                        }
                        design.category = mesh.category;
                        design.waitingForResponse = false;
                        // Underscores become spaces, so "Big_Hat" is shown as "Big Hat".
                        design.SetLocalisedName(mesh.DisplayName.Replace('_', ' '));
                        design.isOnServer = true;
                        design.tagDatas.Clear();
                        design.isInToyDesignerDrawer = false;

                        byte[] meshMetaData = design.DoSerializeMetadata();

                        FileStream czB = new FileInfo(outputPath + design.uniqueID + ".mshmeta").OpenWrite();
                        czB.SetLength(0);
                        czB.Flush();
                        czB.Write(meshMetaData, 0x0, meshMetaData.Length);
                        czB.Close();

                        // Copying with overwrite true replaces any .msh already cached for this
                        // mesh.
                        if(new FileInfo(inputPath + design.uniqueID + ".msh").Exists)
                        {
                            File.Copy(inputPath + design.uniqueID + ".msh", outputPath + design.uniqueID + ".msh", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls each frame until SocialManager has an asset root URL, then downloads dataPath
        /// under it into savePath. The finally block removes characterID from coroutines even if
        /// GenerateCache throws, so RecordCacheTime cannot wait forever on it.
        /// </summary>
        public static IEnumerator GetFileFromUrl(string dataPath, string savePath, string extractDir, string characterID)
        {
            yield return new WaitWhile(() => string.IsNullOrEmpty(SocialManager.Instance.m_sAssetRootUrl));
            yield return SocialManager.Instance.DownloadCoroutine(SocialManager.Instance.m_sAssetRootUrl + dataPath, savePath);
            try
            {
                GenerateCache(savePath, extractDir, characterID);
            }
            finally
            {
                coroutines.Remove(characterID);
            }
        }

        /// <summary>
        /// Order matters: extract, convert designs, convert meshes, delete the extraction folder,
        /// then record the character. A failed extraction is logged and returns before any cache
        /// folder is touched or the character is recorded. An exception in a later step leaves
        /// extractDir on disk and the character unrecorded.
        /// </summary>
        public static void GenerateCache(string cacheGzPath, string extractDir, string characterID)
        {
            try
            {
                TarGzManager.ExtractTarGz(cacheGzPath, extractDir);
            }
            catch (Exception e1)
            {
                Debug.Log("Exception extracting hero design cache " + e1.Message);
                return;
            }
            Directory.CreateDirectory(MakerAssets.PATH_ME_CHARACTERS + "/Designs");
            GeneratePSV(extractDir + "/designs/", MakerAssets.PATH_ME_CHARACTERS + "Designs/");
            Directory.CreateDirectory(MakerAssets.PATH_ME_CHARACTERS + "/Meshes");
            GenerateMshMeta(extractDir + "/meshes/", MakerAssets.PATH_ME_CHARACTERS + "Meshes/");
            Directory.Delete(extractDir, true);
            // The ID is stored as base64 of its UTF-8 bytes, for example "ab" becomes "YWI=".
            cachedCharacters.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(characterID)));
        }

        /// <summary>
        /// Checks once per second until no download remains, then overwrites filePath with one line
        /// per cached character.
        /// </summary>
        public static IEnumerator RecordCacheTime(string filePath)
        {
            while(coroutines.Count > 0)
            {
                yield return new WaitForSeconds(1);
            }

            File.WriteAllLines(filePath, cachedCharacters);
        }
    }
}
