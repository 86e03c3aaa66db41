/*
 * Asset listing SELDEREXMedia entries, created from the ScriptableObjects menu; the list starts
 * empty.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObjects/SELDEREX Media Library")]
public class MediaLibrary : ScriptableObject
{
    public List<SELDEREXMedia> selderexMedia = new();
}
