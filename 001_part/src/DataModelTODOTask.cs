using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A TODO task definition, kept locally as a protobuf file per task in MakerAssets.PATH_TODO_TASKS.
/// Like UserInfo, it is copied into a plain DataModelTask for the serializer, which takes exact
/// types only.
/// </summary>
public class DataModelTODOTask : DataModel.DataModelTask
{
    public byte[] Serialize()
    {
        DataModel.DataModelTask data = new DataModel.DataModelTask();
        data.id = id;
        data.title = title;
        data.objective = objective;
        data.points = points;
        data.iValue = iValue;
        data.sValue = sValue;
        data.cumulative = cumulative;
        data.parentId = parentId;
        data.iconType = iconType;
        data.onboarding = onboarding;
        return DataModelBytes.ToBytes(data);
    }

    public bool Deserialize(byte[] bytes)
    {
        DataModel.DataModelTask data = new DataModel.DataModelTask();
        if (!DataModelBytes.FromBytes(bytes, data))
        {
            return false;
        }
        id = data.id;
        title = data.title;
        objective = data.objective;
        points = data.points;
        iValue = data.iValue;
        sValue = data.sValue;
        cumulative = data.cumulative;
        parentId = data.parentId;
        iconType = data.iconType;
        onboarding = data.onboarding;
        return true;
    }

    public void Save()
    {
        File.WriteAllBytes(MakerAssets.PATH_TODO_TASKS + id + ".task", Serialize());
    }
}

/// <summary>
/// A user's progress on one TODO task, kept as MakerAssets.PATH_USER_TODO_TASKS + userId_taskId.utask,
/// the name MakerAssets.GetUserTODOTaskForTaskId reads.
/// </summary>
public class DataModelUserTODOTask : DataModel.DataModelUserTask
{
    public byte[] Serialize()
    {
        DataModel.DataModelUserTask data = new DataModel.DataModelUserTask();
        data.taskId = taskId;
        data.userId = userId;
        data.progress = progress;
        data.done = done;
        data.isSynced = isSynced;
        data.updatedAt = updatedAt;
        return DataModelBytes.ToBytes(data);
    }

    public bool Deserialize(byte[] bytes)
    {
        DataModel.DataModelUserTask data = new DataModel.DataModelUserTask();
        if (!DataModelBytes.FromBytes(bytes, data))
        {
            return false;
        }
        taskId = data.taskId;
        userId = data.userId;
        progress = data.progress;
        done = data.done;
        isSynced = data.isSynced;
        updatedAt = data.updatedAt;
        return true;
    }

    public void Save()
    {
        File.WriteAllBytes(MakerAssets.PATH_USER_TODO_TASKS + userId + "_" + taskId + ".utask", Serialize());
    }
}

/// <summary>The protobuf round trip of a plain data model record: a failed parse is logged and answers false.</summary>
static class DataModelBytes
{
    public static byte[] ToBytes(object data)
    {
        DataModelSerializer ser = new DataModelSerializer();
        MemoryStream stream = new MemoryStream();
        ser.Serialize(stream, data);
        byte[] buffer = stream.ToArray();
        stream.Close();
        return buffer;
    }

    public static bool FromBytes(byte[] bytes, object data)
    {
        DataModelSerializer ser = new DataModelSerializer();
        MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length);
        try
        {
            ser.Deserialize(stream, data, data.GetType());
        }
        catch (Exception e)
        {
            Debug.LogError("Deserialize error Code: " + e);
            stream.Close();
            return false;
        }
        stream.Close();
        return true;
    }
}
