using System;
using System.Collections.Generic;

namespace SELDEREX.Data
{
    /// <summary>
    /// A user scent recipe: odor intensities plus playback send rate and burst count.
    /// </summary>
    [Serializable]
    public class SavedFormula
    {
        public string name;
        public string cartridgeName;
        public List<FormulaData> formulaDataList = new List<FormulaData>();
        public float SendRateInternal = 1f;
        public float BurstCountInternal = 1f;
    }
}
