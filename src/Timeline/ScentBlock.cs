using SELDEREX.Data;
using TMPro;
using UnityEngine;

namespace Timeline
{
    /// <summary>
    /// One scent placed on the scene editor's timeline.
    /// </summary>
    public class ScentBlock : MonoBehaviour
    {
        [SerializeField] TMP_Text label;
        public TimedOdor timedOdor;

        public void Initialize(TimedOdor odor)
        {
            timedOdor = odor;
            label.text = odor.formula.name;
        }
    }
}
