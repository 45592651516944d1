/*
 * Holds a favourite user's id, username and picture URL as plain fields.
 */
using UnityEngine;

public class FavouriteUser {
    public int id;
    public string username;
    public string pictureUrl;
}
