using System;
using System.Collections.Generic;

namespace SELDEREX.Data
{
    /// <summary>
    /// A named odor of a cartridge and the formula that mixes it.
    /// </summary>
    [Serializable]
    public class OdorAsset
    {
        public string odorName;
        public string cartridgeName;
        public uint mixCount;
        public List<FormulaData> formulasData = new List<FormulaData>();
    }
}
