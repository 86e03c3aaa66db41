/*
 * Serializable record pairing a numeric id with a video clip and its thumbnail.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

[Serializable]
public class SELDEREXVideo 
{
    public int id;
    public VideoClip videoClip;
    public Sprite videoThumbnail;
}
