/*
 * Singleton that hands out two serialized libraries, the branded scenes and the built-in preset
 * scents, as the assets' own list instances.
 */
using System.Collections.Generic;
using UnityEngine;
using SELDEREX;
using SELDEREX.Data;

public class PresetLibraryManager : Singleton<PresetLibraryManager>
{
    [SerializeField]
    BrandedScenes brandedScenes;
    [SerializeField]
    SELDEREXScents SELDEREXBuiltInLibrary;

   public List<OMD> GetBrandedLibrary()
    {
        return brandedScenes.brandedScenes;
    }
    public List<SavedFormula> GetBuiltInScents()
    {
        return SELDEREXBuiltInLibrary.presetScents;
    }
}
