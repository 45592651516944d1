/*
 * Holds three parallel lists where one index describes one user's id, name and hero URL, and looks
 * users up by name or name prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class UserList : ScriptableObject
{
    public List<int> userIds = new List<int>();
    public List<string> usernames = new List<string>();
    public List<string> heroUrls = new List<string>();

    public void CheckDataIntegrity()
    {
        // Unequal lengths break the index pairing, so all three lists are cleared together.
        if (userIds.Count != usernames.Count || usernames.Count != heroUrls.Count)
        {
            Debug.Log("Missing data in userList! Clearing data...");
            userIds.Clear();
            usernames.Clear();
            heroUrls.Clear();
        }
    }

    public List<string> GetMatchingNames(string word, int max)
    {
        var matchingNames = new List<string>();

        // An empty word returns the first max names; otherwise matches are case-insensitive
        // prefixes in stored order, stopping at max.
        if (word == string.Empty) return usernames.Take(max).ToList();

        foreach (var name in usernames)
            if (name.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                matchingNames.Add(name);
                if (matchingNames.Count == max) break;
            }

        return matchingNames;
    }

    public string GetHeroUrlForUsername(string username)
    {
        var index = usernames.IndexOf(username);
        if (index != -1) return heroUrls[index];

        return "";
    }

    public int GetUserIdForUsername(string username)
    {
        var index = usernames.IndexOf(username);
        // A missing name returns -1.
        return index == -1 ? index : userIds[index];
    }
}
