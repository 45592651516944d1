/*
 * Stores the local user's profile flags and onboarding progress as serialised bytes, named by the
 * signed-in user's ID. Serialize and Deserialize copy the same set of fields between this object
 * and a plain DataModelUser, so a field added to one method must be added to the other.
 */
using UnityEngine;
using System.IO;
using ProtoBuf;
using ICSharpCode.SharpZipLib.GZip;
using DataModel;

public class UserInfo : DataModel.DataModelUser
{
	/// <summary>
	/// Serialising a fresh base-type copy keeps the bytes in the DataModelUser shape.
	/// </summary>
	public byte[] Serialize()
	{
		DataModel.DataModelUser dataHero = new DataModel.DataModelUser();
		dataHero.hasCreatedFirstDesign=this.hasCreatedFirstDesign;
		dataHero.hasUsedFinishProcess=this.hasUsedFinishProcess;
		dataHero.hasMadeMaze=this.hasMadeMaze;
		dataHero.hasUnlockedWorld=this.hasUnlockedWorld;
		dataHero.seenUserChallenges=this.seenUserChallenges;
		dataHero.secret=this.secret;
		dataHero.curriculum=this.curriculum;
		dataHero.realname=this.realname;
		dataHero.doneCustomPartTutorial=this.doneCustomPartTutorial;
		dataHero.onboardingStep=this.onboardingStep;
		dataHero.unlockCode=this.unlockCode;
		dataHero.classCode=this.classCode;
		dataHero.memberLevel=this.memberLevel;
		dataHero.finishedOnboardingTasks=this.finishedOnboardingTasks;
		DataModelSerializer ser = new DataModelSerializer();
		MemoryStream stream = new MemoryStream();
		ser.Serialize(stream, dataHero);
		byte[] buffer = stream.ToArray();
		stream.Close();
		return buffer;
	}
	
	public void Deserialize(byte[] data){
		DataModel.DataModelUser dataHero = new DataModel.DataModelUser();
		DataModelSerializer ser = new DataModelSerializer();
		MemoryStream stream = new MemoryStream(data, 0, data.Length);
		// Read errors are not caught here and reach the caller. No field is assigned until the
		// read has succeeded.
		ser.Deserialize(stream, dataHero, typeof(DataModel.DataModelUser));
		stream.Close();
		this.hasCreatedFirstDesign=dataHero.hasCreatedFirstDesign;
		this.hasUsedFinishProcess=dataHero.hasUsedFinishProcess;
		this.hasMadeMaze=dataHero.hasMadeMaze;
		this.hasUnlockedWorld=dataHero.hasUnlockedWorld;
		this.seenUserChallenges=dataHero.seenUserChallenges;
		this.secret=dataHero.secret;
		this.curriculum=dataHero.curriculum;
		this.realname=dataHero.realname;
		this.doneCustomPartTutorial=dataHero.doneCustomPartTutorial;
		this.onboardingStep=dataHero.onboardingStep;
		this.unlockCode=dataHero.unlockCode;
		this.classCode=dataHero.classCode;
		this.memberLevel=dataHero.memberLevel;
		this.finishedOnboardingTasks=dataHero.finishedOnboardingTasks;
	}
	
	public void Save()
	{
		byte[] buffer = Serialize();
		// The file name comes from SocialManager's current user ID, not from any field of this
		// object.
		FileInfo fileInfo = new FileInfo(MakerAssets.PATH_USER_ROOT + SocialManager.Instance.m_nUserID + ".user");
		FileStream fileStream = fileInfo.OpenWrite();
		// The existing file is emptied before writing, so bytes from a longer earlier save do not
		// remain after the new data.
		fileStream.SetLength(0);
		fileStream.Flush();
		fileStream.Write(buffer, 0, buffer.Length);
		fileStream.Close();
	}
}
