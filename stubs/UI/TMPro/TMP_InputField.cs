// Stand-in for TextMesh Pro's TMP_InputField (not the real package): text with its change, end-edit and submit events; no keyboard.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public Graphic placeholder { get; set; }

        /// <summary>
        /// Any string is stored as given, while TMP also applies the character limit and content
        /// validation first.
        /// </summary>
        public string text
        {
            get => _text;
            set
            {
                string newText = value ?? string.Empty;
                if (newText == _text)
                {
                    return;
                }

                _text = newText;
                onValueChanged.Invoke(newText);
            }
        }
    }
}
