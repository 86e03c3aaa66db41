using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;

namespace Timeline
{
    /// <summary>
    /// The scene editor's row of scent blocks, in timeline (hierarchy) order.
    /// </summary>
    public class ScentTimeline : MonoBehaviour
    {
        [SerializeField] ScentBlock blockTemplate;
        [SerializeField] Transform content;
        [SerializeField] TimelineSaveButton saveButton;
        [SerializeField] TimelineCancelButton cancelButton;

        public IEnumerable<ScentBlock> GetScentBlocks()
        {
            return content.GetComponentsInChildren<ScentBlock>();
        }

        /// <summary>
        /// Adds a block at the end; the scene can now be saved and leaving asks to discard.
        /// </summary>
        public void AddScentBlock(TimedOdor odor)
        {
            ScentBlock block = Instantiate(blockTemplate, content);
            block.Initialize(odor);
            block.gameObject.SetActive(true);
            saveButton.SetSaveReady(true);
            cancelButton.SetPossibleDiscard(true);
        }
    }
}
