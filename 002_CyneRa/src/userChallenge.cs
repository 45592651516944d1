/*
 * Saves and loads a user's challenge record as bytes through DataModelSerializer. Deserialize
 * reports failure with false, and Save writes the record to a file named after the user, the
 * challenge and the design.
 */
using UnityEngine;
using System.IO;
using System;
using ProtoBuf;
using ICSharpCode.SharpZipLib.GZip;
using DataModel;

public class UserChallenge : DataModel.DataModelUserChallenge
{
	public UserChallenge(){
		designUID="";
	}

	/// <summary>
	/// Copies the fields into a plain DataModelUserChallenge, so the serializer receives the base
	/// type rather than this subclass.
	/// </summary>
	public byte[] Serialize()
	{
		DataModel.DataModelUserChallenge data = new DataModel.DataModelUserChallenge();
		data.userId=this.userId;
		data.challengeId=this.challengeId;
		data.designUID=this.designUID;
		data.status=this.status;
		data.assessment=this.assessment;
		data.isSynced=this.isSynced;
		data.createdAt=this.createdAt;
		data.updatedAt=this.updatedAt;
		data.score=this.score;
		data.score2=this.score2;
		data.score3=this.score3;
		data.bestScore=this.bestScore;
		DataModelSerializer ser = new DataModelSerializer();
		MemoryStream stream = new MemoryStream();
		ser.Serialize(stream, data);
		byte[] buffer = stream.ToArray();
		stream.Close();
		return buffer;
	}

	public bool Deserialize(byte[] data){
		DataModel.DataModelUserChallenge userChallenge = new DataModel.DataModelUserChallenge();
		DataModelSerializer ser = new DataModelSerializer();
		MemoryStream stream = new MemoryStream(data, 0, data.Length);
		// On a read error the error is logged, false is returned, and none of this object's fields
		// have been changed yet.
		try{
			ser.Deserialize(stream, userChallenge, typeof(DataModel.DataModelUserChallenge));
		}catch(Exception e){
			Debug.LogError("Deserialize error Code: " + e);
			stream.Close();
			return false;
		}
		stream.Close();
		userId=userChallenge.userId;
		challengeId=userChallenge.challengeId;
		designUID=userChallenge.designUID;
		status=userChallenge.status;
		assessment=userChallenge.assessment;
		isSynced=userChallenge.isSynced;
		score=userChallenge.score;
		score2=userChallenge.score2;
		score3=userChallenge.score3;
		bestScore=userChallenge.bestScore;
		// Each date is formatted with TIMESTAMP_FORMAT, parsed back and marked as UTC. If parsing
		// fails, the raw deserialised value is kept.
		if(DateTime.TryParse(userChallenge.updatedAt.ToString(SocialManager.TIMESTAMP_FORMAT), out updatedAt)){
			updatedAt = DateTime.SpecifyKind(updatedAt, System.DateTimeKind.Utc);
		}else{
			updatedAt = userChallenge.updatedAt;
		}
		if(DateTime.TryParse(userChallenge.createdAt.ToString(SocialManager.TIMESTAMP_FORMAT), out createdAt)){
			createdAt = DateTime.SpecifyKind(createdAt, System.DateTimeKind.Utc);
		}else{
			createdAt = userChallenge.createdAt;
		}
		return true;
	}
	
	public void Save()
	{
		byte[] buffer = Serialize();
		// For example, userId 12, challengeId 3 and designUID "abc" give "12_3_abc.uchl".
		string filename=MakerAssets.PATH_USER_CHALLENGES+userId+"_"+challengeId+"_"+designUID+".uchl";
		FileInfo fileInfo = new FileInfo(filename);
		FileStream fileStream = fileInfo.OpenWrite();
		// OpenWrite does not truncate an existing file, so the length is cut to zero first;
		// otherwise a shorter buffer would leave old bytes at the end.
		fileStream.SetLength(0);
		fileStream.Flush();
		fileStream.Write(buffer, 0, buffer.Length);
		fileStream.Close();
	}
}
