/*
 * Pairs a string key with a boolean status in a plain data holder.
 */
using UnityEngine;
using UnityEngine.UI;

public class CachedUIStatus
{
    public string key;
    public bool status;
}
