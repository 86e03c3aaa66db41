// Stand-in for TextMesh Pro's TMP_Dropdown (not the real package): an option list and the chosen index with its change event.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>
        /// Unlike TMP, nothing shows the chosen option here, so no caption text is refreshed when
        /// the value changes.
        /// </summary>
        public int value
        {
            get => _value;
            set
            {
                if (value == _value || options.Count == 0)
                {
                    return;
                }

                _value = System.Math.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(_value);
            }
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (string option in optionList)
            {
                options.Add(new OptionData(option));
            }
        }
    }
}
