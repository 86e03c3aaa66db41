using System;

namespace SELDEREX.Data
{
    /// <summary>
    /// One odor of a formula with its intensity (0-255) and a free note.
    /// </summary>
    [Serializable]
    public struct FormulaData
    {
        public string odor;
        public int intensity;
        public string notes;

        public FormulaData(string odor, int intensity)
        {
            this.odor = odor;
            this.intensity = intensity;
            notes = "";
        }
    }
}
