using System;
using UnityEngine;

/// <summary>
/// Serializable pairing of an id with an audio clip and its thumbnail.
/// </summary>
[Serializable]
public class SELDEREXAudio
{
    public int id;
    public AudioClip audioClip;
    public Sprite audioThumbnail;
}
