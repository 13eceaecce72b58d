// Stand-in for what Unity's player gets from the machine: the keyboard, the mouse and the screen,
// as commands on the scene's objects (by their names) and a printout of what a person would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InGameTextEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Player
{
    static class Devices
    {
        // Objects drawn inside another one: shown, and clickable, only while it is active
        public static readonly Dictionary<GameObject, GameObject> parents = new Dictionary<GameObject, GameObject>();

        static bool Shown(GameObject gameObject)
        {
            // Unity hides an object whose Transform parent is inactive. This stub knows only the
            // parents put in the parents dictionary, checked up that chain.
            return gameObject.activeSelf && (!parents.TryGetValue(gameObject, out GameObject parent) || Shown(parent));
        }

        static T Find<T>(string name) where T : class
        {
            GameObject gameObject = GameObject.all.FirstOrDefault(o => o.name == name && o.GetComponent<T>() != null);
            return gameObject == null || !Shown(gameObject) ? null : gameObject.GetComponent<T>();
        }

        // A TextField by the name of the element that holds it
        static TextField FindTextField(string name)
        {
            foreach (UIDocument document in GameObject.all.Where(Shown).Select(o => o.GetComponent<UIDocument>()).Where(d => d != null))
            {
                VisualElement container = document.rootVisualElement.Q<VisualElement>(name);
                TextField field = container == null ? null : container.Children().OfType<TextField>().FirstOrDefault();
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        public static void Type(string name, string text, bool append)
        {
            TextEditor editor = Find<TextEditor>(name);
            TMP_InputField inputField = Find<TMP_InputField>(name);
            TextField textField = FindTextField(name);
            if (editor != null)
            {
                if (!editor.disableInput)
                {
                    // A real keyboard types at the caret. Here the text goes at the end, or
                    // replaces everything when append is false.
                    editor.SetText(append ? editor.Text + text : text);
                }
            }
            else if (inputField != null)
            {
                inputField.text = append ? inputField.text + text : text;
            }
            else if (textField != null)
            {
                if (!textField.isReadOnly)
                {
                    textField.value = append ? textField.value + text : text;
                }
            }
            else
            {
                Console.Error.WriteLine("No text field '{0}' on the screen.", name);
            }
        }

        public static void Press(string[] keys, float scrollY)
        {
            List<KeyCode> codes = keys.Select(key => Enum.Parse<KeyCode>(key)).ToList();
            Input.Press(codes, scrollY);

            // UI Toolkit gets the keys as events on its documents
            foreach (UIDocument document in GameObject.all.Where(Shown).Select(o => o.GetComponent<UIDocument>()).Where(d => d != null))
            {
                foreach (KeyCode code in codes)
                {
                    // Unity's UI Toolkit sends key events to the focused element. Here every code
                    // goes to the root of each shown document.
                    document.rootVisualElement.SendEvent(new KeyDownEvent { keyCode = code });
                }
            }
        }

        public static void Click(string name)
        {
            Button button = Find<Button>(name);
            if (button == null)
            {
                Console.Error.WriteLine("No button '{0}' on the screen.", name);
                return;
            }
            button.onClick.Invoke();
        }

        public static void Select(string name, int index)
        {
            Dropdown dropdown = Find<Dropdown>(name);
            if (dropdown == null || index < 0 || index >= dropdown.options.Count)
            {
                Console.Error.WriteLine("No choice {0} in a dropdown '{1}' on the screen.", index, name);
                return;
            }
            dropdown.value = index;
            // Unity's Dropdown fires onValueChanged only when the value changes. This call fires
            // it even when index is already the current choice.
            dropdown.onValueChanged.Invoke(index);
        }

        public static void Show(TextWriter output)
        {
            output.WriteLine("=== screen at {0:0.00} s ===", Time.unscaledTime);
            foreach (GameObject gameObject in GameObject.all)
            {
                output.WriteLine("{0}: {1}", gameObject.name, Shown(gameObject) ? "active" : "inactive");
                foreach (Component component in gameObject.components)
                {
                    switch (component)
                    {
                        case TextEditor editor:
                            output.WriteLine("  font size {0}{1}", editor.shownFontSize, editor.disableInput ? ", input disabled" : "");
                            Lines(output, editor.Text);
                            break;
                        case TMP_InputField inputField:
                            Lines(output, inputField.text);
                            break;
                        case Image image:
                            output.WriteLine("  colour {0}", image.color);
                            break;
                        case Dropdown dropdown:
                            output.WriteLine("  options [{0}], choice {1}", string.Join(", ", dropdown.options.Select(o => o.text)), dropdown.value);
                            break;
                        case RectTransform rectTransform:
                            output.WriteLine("  position x {0:0.##}", rectTransform.position.x);
                            break;
                        case CanvasGroup canvasGroup:
                            output.WriteLine("  alpha {0:0.##}", canvasGroup.alpha);
                            break;
                        case UIDocument document:
                            Elements(output, document.rootVisualElement, "");
                            break;
                    }
                }
            }
            output.WriteLine("=== end of screen ===");
            output.Flush();
        }

        static void Elements(TextWriter output, VisualElement element, string path)
        {
            foreach (VisualElement child in element.Children())
            {
                string childPath = path + "/" + child.name;
                if (child is TextField field)
                {
                    output.WriteLine("  {0}: text field{1}", childPath, field.isReadOnly ? ", read-only" : "");
                    Lines(output, field.text);
                }
                else if (child is Label label)
                {
                    output.WriteLine("  {0}: label", childPath);
                    Lines(output, label.text);
                }
                Elements(output, child, childPath);
            }
        }

        static void Lines(TextWriter output, string text)
        {
            foreach (string line in text.Split('\n'))
            {
                output.WriteLine("  | {0}", line);
            }
        }
    }
}
