using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;

/// <summary>
/// Asset that lists the built-in preset scents.
/// </summary>
[CreateAssetMenu(menuName = "ScriptableObjects/SELDEREX Scents Library")]
public class SELDEREXScents : ScriptableObject
{
    public List<SavedFormula> presetScents = new();
}
