/*
 * Binds three UI Toolkit text fields from a UIDocument and swallows Escape key presses. Each field
 * is the TextField named CodeDisplay inside a container named InputCode, ErrorCode or OutputCode.
 * The input is then polled every second, and the CompileCode coroutine starts once for each
 * non-empty text that stays the same across two polls.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace jalledex.basicIC10Compiler.UI
{
    public class ApplicationScript_V2 : MonoBehaviour
    {
        public UIDocument AppUIDocument;

        private VisualElement currentVisualElement;
        private TextField InputCode, ErrorCode, OutputCode;

        /// <summary>
        /// lastInput starts as null, so the first poll compares unequal to any non-null text and
        /// only records it.
        /// </summary>
        private string lastInput;
        private bool processed;

        private IEnumerator Start()
        {
            currentVisualElement = AppUIDocument.GetComponent<UIDocument>().rootVisualElement;

            // All three containers reuse the inner name CodeDisplay, so each lookup is scoped to
            // its own container first.
            InputCode  = currentVisualElement.Q<VisualElement>("InputCode" ).Q<TextField>("CodeDisplay");
            ErrorCode  = currentVisualElement.Q<VisualElement>("ErrorCode" ).Q<TextField>("CodeDisplay");
            OutputCode = currentVisualElement.Q<VisualElement>("OutputCode").Q<TextField>("CodeDisplay");

            // Registered in the trickle-down phase, so the root sees Escape before any child, such
            // as a focused TextField, handles it. Stopping propagation and preventing the default
            // keep the key from reaching those children.
            currentVisualElement.RegisterCallback((KeyDownEvent ev) =>
            {
                if (ev.keyCode == KeyCode.Escape)
                {
                    ev.StopPropagation();
                    ev.PreventDefault();
                }
            }, TrickleDown.TrickleDown);

            // This part is just to test the Integrated Circuit's output
            while (true)
            {
                yield return new WaitForSeconds(1f);

                if (lastInput == InputCode.text)
                {
                    if (processed == false)
                    {
                        if (InputCode.text != "")
                        {
                            // Started as a separate coroutine, so this polling loop keeps its
                            // one-second rhythm while compilation runs.
                            StartCoroutine(CompileCode(InputCode.text));
                            processed = true;
                        }
                    }
                }
                else
                {
                    processed = false;
                    lastInput = InputCode.text;
                }

            }

        }

        private IEnumerator CompileCode(string _input)
        {
            yield return 0;
        }




    }
}
