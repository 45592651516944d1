/*
 * Holds a recorded ghost run (its frames and challenge id) and turns it into bytes and back
 * through DataModelSerializer. Save writes one file per challenge under MakerAssets.PATH_GHOSTS.
 */
using UnityEngine;
using DataModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class GhostRun : DataModelGhostRun
{
    public GhostRun()
    {
        
    }

    //constructor
    public GhostRun(List<DataModelGhostFrame> ghostFrames, int challengeId)
    {
        this.ghostFrames = ghostFrames;
        this.challengeId = challengeId;
    }

    public byte[] Serialize()
    {
        DataModelGhostRun gr = new DataModelGhostRun();

        gr.challengeId = challengeId;
        gr.ghostFrames = ghostFrames;

        var serializer = new DataModelSerializer();

        MemoryStream stream = new MemoryStream();

        serializer.Serialize(stream, gr);

        byte[] data = stream.ToArray();

        stream.Close();

        return data;
    }

    public bool Deserialize(byte[] data)
    {
        DataModelGhostRun grr = new DataModelGhostRun();

        var serializer = new DataModelSerializer();

        // A null data array throws here, outside the try, and only serializer errors are caught
        // and turned into a false return.
        MemoryStream stream = new MemoryStream(data, 0, data.Length);

        try
        {
            serializer.Deserialize(stream, grr, typeof(DataModelGhostRun));

        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError("Deserialize error Code: " + e);

            stream.Close();

            return false;

        }


        stream.Close();

        // Fields are copied only after success, so a failed read leaves this run unchanged.
        this.challengeId = grr.challengeId;
        this.ghostFrames = grr.ghostFrames;

        return true;
    }

    public void Save()
    {
        byte[] data = Serialize();

        DirectoryInfo pathDirectoryInfo = new DirectoryInfo(MakerAssets.PATH_GHOSTS + challengeId + "/");
        if (!pathDirectoryInfo.Exists)
        {
            pathDirectoryInfo.Create();
        }

        // For challenge id 42 the path is PATH_GHOSTS + "42/42.grun", so each save replaces that
        // challenge's previous run.
        FileInfo finfo = new FileInfo(MakerAssets.PATH_GHOSTS + challengeId + "/" + challengeId + ".grun");

        FileStream fstream = finfo.OpenWrite();

        // OpenWrite does not truncate, so the length is cut to zero first. Otherwise a shorter run
        // would keep the trailing bytes of an older, longer file.
        fstream.SetLength(0);

        fstream.Flush();

        fstream.Write(data, 0, data.Length);

        fstream.Close();
    }
}
