/*
 * Asset holding a list of OMD scenes, created from the ScriptableObjects menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObjects/Branded Scenes Library")]
public class BrandedScenes : ScriptableObject
{
    public List<SELDEREX.Data.OMD> brandedScenes;
}
