// Stand-in host console (not a Unity API): plays the stand-in player from typed commands (tap, type, set, swipe, wait, show, quit).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleHost
    {
        private const int FramesAfterCommand = 5;
        private static readonly Queue<string> Answers = new Queue<string>();
        private static TextReader _input;
        private static bool _quit;

        /// <summary>Runs frames and reads commands between them until `quit` or the end of the input.</summary>
        public static void Run(TextReader input)
        {
            _input = input;
            _quit = false;
            Player.Frames(FramesAfterCommand);
            while (!_quit)
            {
                string line = input.ReadLine();
                if (line == null)
                {
                    Execute("quit");
                    break;
                }

                if (line.Trim().Length > 0)
                {
                    Execute(line);
                }
            }
        }

        /// <summary>Runs one command, prints its output and returns it.</summary>
        public static string Execute(string commandLine)
        {
            StringBuilder output = new StringBuilder();
            string line = commandLine.Trim();
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "tap":
                    Tap(Unquote(rest), output);
                    break;
                case "type":
                case "set":
                    string name = SplitName(rest, out string value);
                    if (command == "type")
                    {
                        Type(name, value, output);
                    }
                    else
                    {
                        Set(name, value, output);
                    }

                    break;
                case "swipe":
                    Swipe(SplitName(rest, out string direction), direction, output);
                    break;
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        Player.RunFor(seconds);
                    }
                    else
                    {
                        output.AppendLine("wait needs a number of seconds");
                    }

                    break;
                case "show":
                    foreach (GameObject root in Player.AllRootObjects)
                    {
                        Show(root.transform, 0, output);
                    }

                    break;
                case "quit":
                    _quit = true;
                    Player.Quit();
                    break;
                default:
                    output.AppendLine("unknown command: " + command + " (tap, type, set, swipe, wait, show, quit)");
                    break;
            }

            if (!_quit)
            {
                Player.Frames(FramesAfterCommand);
            }

            string text = output.ToString();
            Console.Out.Write(text);
            return text;
        }

        /// <summary>The next queued answer, else the next input line; empty at the end of the input.</summary>
        public static string ReadAnswer(string prompt)
        {
            Console.Out.Write(prompt + " ");
            string answer;
            if (Answers.Count > 0)
            {
                answer = Answers.Dequeue();
            }
            else
            {
                answer = (_input ?? Console.In).ReadLine() ?? string.Empty;
            }

            Console.Out.WriteLine(answer);
            return answer.Trim();
        }

        public static void QueueAnswer(string answer)
        {
            Answers.Enqueue(answer);
        }

        private static void Tap(string name, StringBuilder output)
        {
            GameObject target = FindActive(name, go => go.GetComponent<Button>() != null || go.GetComponent<Toggle>() != null, output);
            if (target == null)
            {
                return;
            }

            Button button = target.GetComponent<Button>();
            Selectable selectable = button != null ? button : target.GetComponent<Toggle>();
            if (!selectable.enabled || !selectable.IsInteractable())
            {
                output.AppendLine(name + " is not interactable");
                return;
            }

            if (button != null)
            {
                button.onClick.Invoke();
            }
            else
            {
                Toggle toggle = (Toggle)selectable;
                toggle.isOn = !toggle.isOn;
            }
        }

        /// <summary>A quick drag a third of the screen wide, from its centre, over the named object's drag handlers.</summary>
        private static void Swipe(string name, string direction, StringBuilder output)
        {
            int i = Array.IndexOf(new[] { "left", "right", "up", "down" }, direction);
            if (i < 0)
            {
                output.AppendLine("swipe needs NAME and left, right, up or down");
                return;
            }

            GameObject target = FindActive(name, go => go.GetComponent<IBeginDragHandler>() != null, output);
            if (target == null)
            {
                return;
            }

            Vector2 start = new Vector2(Screen.width, Screen.height) / 2f;
            Vector2 end = start + new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f) }[i] * (Screen.width / 3f);
            // The whole drag runs within one frame, with a single OnDrag and events built with no
            // EventSystem. Unity's input module sends InitializePotentialDrag first, spreads
            // OnDrag over frames and fills delta and pressPosition, which stay zero here.
            Array.ForEach(target.GetComponents<IBeginDragHandler>(), h => h.OnBeginDrag(new PointerEventData(null) { position = start }));
            Array.ForEach(target.GetComponents<IDragHandler>(), h => h.OnDrag(new PointerEventData(null) { position = end }));
            Array.ForEach(target.GetComponents<IEndDragHandler>(), h => h.OnEndDrag(new PointerEventData(null) { position = end }));
        }

        private static void Type(string name, string text, StringBuilder output)
        {
            GameObject target = FindActive(name, go => go.GetComponent<TMP_InputField>() != null, output);
            if (target == null)
            {
                return;
            }

            TMP_InputField field = target.GetComponent<TMP_InputField>();
            if (!field.IsInteractable())
            {
                output.AppendLine(name + " is not interactable");
                return;
            }

            field.text = text;
            field.onEndEdit.Invoke(field.text);
            field.onSubmit.Invoke(field.text);
        }

        private static void Set(string name, string value, StringBuilder output)
        {
            GameObject target = FindActive(name, go => go.GetComponent<Slider>() != null || go.GetComponent<Toggle>() != null || go.GetComponent<TMP_Dropdown>() != null, output);
            if (target == null)
            {
                return;
            }

            Slider slider = target.GetComponent<Slider>();
            Toggle toggle = target.GetComponent<Toggle>();
            TMP_Dropdown dropdown = target.GetComponent<TMP_Dropdown>();
            Selectable selectable = target.GetComponent<Selectable>();
            if (!selectable.enabled || !selectable.IsInteractable())
            {
                output.AppendLine(name + " is not interactable");
            }
            else if (slider != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                slider.value = number;
            }
            else if (toggle != null && bool.TryParse(value, out bool on))
            {
                toggle.isOn = on;
            }
            else if (dropdown != null)
            {
                int index = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                {
                    output.AppendLine(name + " has no option " + value);
                    return;
                }

                dropdown.value = index;
            }
            else
            {
                output.AppendLine("cannot set " + name + " to " + value);
            }
        }

        /// <summary>The first active object so named, in hierarchy order, that passes the filter.</summary>
        private static GameObject FindActive(string name, Func<GameObject, bool> filter, StringBuilder output)
        {
            GameObject named = null;
            foreach (GameObject root in Player.AllRootObjects)
            {
                GameObject found = FindActive(root.transform, name, filter, ref named);
                if (found != null)
                {
                    return found;
                }
            }

            output.AppendLine(named == null ? "no active object named " + name : name + " cannot take that command");
            return null;
        }

        private static GameObject FindActive(Transform t, string name, Func<GameObject, bool> filter, ref GameObject named)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return null;
            }

            if (t.name == name)
            {
                named ??= t.gameObject;
                if (filter(t.gameObject))
                {
                    return t.gameObject;
                }
            }

            foreach (Transform child in t)
            {
                GameObject found = FindActive(child, name, filter, ref named);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void Show(Transform t, int depth, StringBuilder output)
        {
            if (!t.gameObject.activeInHierarchy || t.GetComponent<StandInRunner>() != null)
            {
                return;
            }

            output.Append(' ', depth * 2).Append(t.name);
            TMP_Text label = t.GetComponent<TMP_Text>();
            if (label != null)
            {
                output.Append(" \"").Append(label.text.Replace("\n", "\\n")).Append('"');
            }

            TMP_InputField field = t.GetComponent<TMP_InputField>();
            if (field != null)
            {
                output.Append(" [input \"").Append(field.text).Append("\"]");
            }

            Slider slider = t.GetComponent<Slider>();
            if (slider != null)
            {
                output.Append(" [slider ").Append(slider.value.ToString(CultureInfo.InvariantCulture)).Append(']');
            }

            Toggle toggle = t.GetComponent<Toggle>();
            if (toggle != null)
            {
                output.Append(toggle.isOn ? " [on]" : " [off]");
            }

            TMP_Dropdown dropdown = t.GetComponent<TMP_Dropdown>();
            if (dropdown != null && dropdown.value < dropdown.options.Count)
            {
                output.Append(" [dropdown \"").Append(dropdown.options[dropdown.value].text).Append("\"]");
            }

            Button button = t.GetComponent<Button>();
            if (button != null)
            {
                output.Append(button.IsInteractable() ? " [button]" : " [button, disabled]");
            }

            output.AppendLine();
            foreach (Transform child in t)
            {
                Show(child, depth + 1, output);
            }
        }

        /// <summary>Splits `NAME VALUE`; a name with spaces is written in double quotes.</summary>
        private static string SplitName(string rest, out string value)
        {
            int end = rest.StartsWith("\"", StringComparison.Ordinal) ? rest.IndexOf('"', 1) : rest.IndexOf(' ');
            if (end < 0)
            {
                value = string.Empty;
                return Unquote(rest);
            }

            value = rest.Substring(end + 1).Trim();
            return Unquote(rest.Substring(0, end + 1).Trim());
        }

        private static string Unquote(string text)
        {
            return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text.Trim('"');
        }
    }
}
