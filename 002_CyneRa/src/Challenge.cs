using System;
using System.Collections.Generic;
using System.IO;
using DataModel;
using UnityEngine;

/// <summary>
/// A challenge: what the server sends (ChallengeManager.ParseChallenge) or a local .chl file holds
/// (Deserialize, a DataModelChallenge), with the user's attempts at it (userChallenges; the last one
/// is the current attempt).
/// </summary>
public class Challenge : ISearchable
{
    public const string StartedStatus = "started";
    public const string WaitingStatus = "waiting";
    public const string PassStatus = "pass";
    public const string FailStatus = "fail";
    public const string CompleteStatus = "complete";

    /// <summary>Numbers as the server and DesignInfo.challengeType hold them.</summary>
    public enum ChallengeType
    {
        none = -1,
        tutorial = 0,
        curriculum = 1,
        custom = 2,
        maze = 3,
        video = 4,
        advanced = 5,
        profile = 6,
        quiz = 7,
        daily = 8,
        dailyChallenges = 9,
        game = 10,
        gameKit = 11,
        competition = 12,
        user = 13,
        userChallenges = 14,
        standard = 15,
        pathAssessment = 16,
        autoPass = 17,
        assessmentCalibration = 18,
        exampleTask = 19,
        blockDrop = 20,
        captureTheFlag = 21,
        towerDefence = 22,
        crazyCostumes = 23,
    }

    public enum RewardType
    {
        points,
        tokens,
    }

    public int id;
    /// <summary>The challenge's place in the list it is shown in.</summary>
    public int idx;
    public ChallengeType challengeType;
    public EnuDesignType module;
    public string title = "";
    public string englishTitle = "";
    public string subtitle = "";
    public string description = "";
    public bool hidden;
    public RewardType rewardType;
    public string rewardValue = "";
    public string templateDesignUID = "";
    public string topDesignThumbUrl = "";
    public string url = "";
    public int completes;
    public int rateCount;
    public int rateSum;
    public int myRating;
    public int shares;
    public string authorName = "";
    public int authorId;
    public int bestScore;
    public BestScore[] bestScores = new BestScore[5];
    public int difficulty;
    public int curriculumLevel;
    public int runs;
    public int inheritDesignFromId = -1;
    public int accuracy;
    public int quizScore;
    public int quizQuestions;
    public DateTime creationDate;
    public List<ChallengeCurriculumInfo> curriculumInfo = new List<ChallengeCurriculumInfo>();
    public Dictionary<string, string> contentLocalisations = new Dictionary<string, string>();
    public List<UserChallenge> userChallenges = new List<UserChallenge>();
    public bool newlyCompleted;

    /// <summary>The user's current attempt (the last one), or null.</summary>
    public UserChallenge UserChallenge
    {
        get { return userChallenges.Count > 0 ? userChallenges[userChallenges.Count - 1] : null; }
    }

    public string UserDesignUID
    {
        get { return UserChallenge != null && UserChallenge.designUID != null ? UserChallenge.designUID : ""; }
    }

    /// <summary>The current attempt's status, or null before any attempt.</summary>
    public string Status
    {
        get { return UserChallenge != null ? UserChallenge.status : null; }
    }

    /// <summary>The first tutorials teach the camera; their English titles say so.</summary>
    public bool IsCameraTutorial
    {
        get { return challengeType == ChallengeType.tutorial && englishTitle != null && englishTitle.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    /// <summary>The 1-based place a time would take among bestScores (lower times are better).</summary>
    public int GetTimeRanking(int milliseconds)
    {
        int rank = 1;
        foreach (BestScore s in bestScores)
        {
            if (s != null && s.score <= milliseconds)
                rank++;
        }
        return rank;
    }

    /// <summary>The 0-based place of the user in bestScores, or -1.</summary>
    public int GetUserRank(string username)
    {
        for (int i = 0; i < bestScores.Length; i++)
        {
            if (bestScores[i] != null && bestScores[i].username == username)
                return i;
        }
        return -1;
    }

    public bool UserInBestTimes(string username)
    {
        return GetUserRank(username) != -1;
    }

    public string GetId() { return id.ToString(); }
    public object GetValue() { return this; }

    /// <summary>
    /// Keeps the challenge as a local challenge file, where MakerAssets.GetChallenges looks for
    /// them: under challenges/paths/&lt;language&gt;/&lt;curriculum&gt;/ for a curriculum path, else
    /// under challenges/&lt;language&gt;/&lt;type&gt;/.
    /// </summary>
    public void Save(string languageCode, int curriculum = -1)
    {
        string folder = MakerAssets.PATH_ROOT + "challenges/" + (curriculum >= 0 ? "paths/" + languageCode + "/" + curriculum : languageCode + "/" + challengeType) + "/";
        Directory.CreateDirectory(folder);

        DataModelChallenge data = new DataModelChallenge();
        data.id = id;
        data.type = (int)challengeType;
        data.module = (int)module;
        data.title = title;
        data.subtitle = subtitle;
        data.description = description;
        data.curriculumLevel = curriculumLevel;
        data.curriculumInfo = curriculumInfo;
        data.designUID = templateDesignUID;
        data.authorId = authorId;
        data.authorName = authorName;
        data.languageCode = languageCode;
        int points;
        if (rewardType == RewardType.points && int.TryParse(rewardValue, out points))
            data.points = points;

        using (MemoryStream stream = new MemoryStream())
        {
            new DataModelSerializer().Serialize(stream, data);
            File.WriteAllBytes(folder + id + ".chl", stream.ToArray());
        }
    }

    /// <summary>Reads a challenge file (a DataModelChallenge); false when it does not parse.</summary>
    public bool Deserialize(byte[] bytes)
    {
        DataModelChallenge data = new DataModelChallenge();
        DataModelSerializer ser = new DataModelSerializer();
        using (MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length))
        {
            try
            {
                ser.Deserialize(stream, data, typeof(DataModelChallenge));
            }
            catch (Exception e)
            {
                Debug.LogError("Challenge deserialize error: " + e);
                return false;
            }
        }

        id = data.id;
        challengeType = (ChallengeType)data.type;
        module = (EnuDesignType)data.module;
        title = data.title ?? "";
        englishTitle = title;
        subtitle = data.subtitle ?? "";
        description = data.description ?? "";
        curriculumLevel = data.curriculumLevel;
        if (data.curriculumInfo != null)
            curriculumInfo = data.curriculumInfo;
        templateDesignUID = data.designUID ?? "";
        authorId = data.authorId;
        authorName = data.authorName ?? "";
        if (data.points > 0)
        {
            rewardType = RewardType.points;
            rewardValue = data.points.ToString();
        }
        return true;
    }
}
