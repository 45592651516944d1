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
        DataModelBytes.CopyFields<DataModel.DataModelTask>(this, data);
        return DataModelBytes.ToBytes(data);
    }

    public bool Deserialize(byte[] bytes)
    {
        DataModel.DataModelTask data = new DataModel.DataModelTask();
        if (!DataModelBytes.FromBytes(bytes, data))
        {
            return false;
        }
        DataModelBytes.CopyFields<DataModel.DataModelTask>(data, this);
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
        DataModelBytes.CopyFields<DataModel.DataModelUserTask>(this, data);
        return DataModelBytes.ToBytes(data);
    }

    public bool Deserialize(byte[] bytes)
    {
        DataModel.DataModelUserTask data = new DataModel.DataModelUserTask();
        if (!DataModelBytes.FromBytes(bytes, data))
        {
            return false;
        }
        DataModelBytes.CopyFields<DataModel.DataModelUserTask>(data, this);
        return true;
    }

    public void Save()
    {
        File.WriteAllBytes(MakerAssets.PATH_USER_TODO_TASKS + userId + "_" + taskId + ".utask", Serialize());
    }
}

/// <summary>
/// The protobuf round trip of a plain data model record (a failed parse is logged and answers
/// false), and the copy of a record's fields between the plain type and a class built on it.
/// </summary>
static class DataModelBytes
{
    public static void CopyFields<T>(T from, T to)
    {
        foreach (System.Reflection.FieldInfo field in typeof(T).GetFields())
        {
            field.SetValue(to, field.GetValue(from));
        }
    }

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
