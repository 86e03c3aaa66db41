/*
 * Creates fresh formula, timed-odor and OMD objects in Awake and destroys its own GameObject when
 * DiscardOMD is called.
 */
using SELDEREX.Data;
using UnityEngine;

public class TempOMDObject : MonoBehaviour
{
    FormulaData _formulaData;
    TimedOdor _timedOdor;
    OMD OmdMedia;

    private void Awake()
    {
        InitializeNewOMD();
    }

    void InitializeNewOMD()
    {
        _formulaData = new FormulaData();
        _timedOdor = new TimedOdor();
        OmdMedia = new OMD();
    }

    public void SaveOMDToLibrary()
    {
    }

    public void DiscardOMD()
    {
        Destroy(this.gameObject);
    }
}
