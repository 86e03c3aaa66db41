using System.Collections.Generic;
using UnityEngine;
using SELDEREX.Data;
using Newtonsoft.Json;
using System.Linq;

// Holds all user created scenes and scents and converts them to and from JSON.
public class SaveData
{
    public List<OMD> UserScenes = new();
    public List<SavedFormula> UserScents = new();
    public List<OMD> BookmarkedScenes = new();
    public List<OMD> PublishedScenes = new();

    public string ToJson() => JsonUtility.ToJson(this);

    /// <summary>
    /// Overwrites the fields of this instance in place; fields missing from the JSON keep their
    /// current values.
    /// </summary>
    public void LoadFromJson(string JsonString)
    {
        JsonUtility.FromJsonOverwrite(JsonString, this);
    }
}
