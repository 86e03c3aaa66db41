using System;

namespace SELDEREX.Data
{
    /// <summary>
    /// A formula placed on a scene timeline.
    /// </summary>
    [Serializable]
    public class TimedOdor
    {
        public SavedFormula formula;
        public float startTime;
        public float duration;
    }
}
