/*
 * Fills a line-number Label beside a UI Toolkit TextField, both found inside the container named
 * by textFieldName, and refreshes it five times a second. Numbering starts at lineStartAt.
 * editableField decides, once at start, whether the field is read-only.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace jalledex.basicIC10Compiler.UI
{
    public class ShowLineNumbers_V2 : MonoBehaviour
    {
        #region Public variables set in inspector
        public string textFieldName;

        public int lineStartAt = 1;
        public bool editableField = true;
        #endregion

        #region Private / Not set in inspector variables
        private VisualElement currentVisualElement;

        private Label lineNb;
        private TextField inputField;
        #endregion

        private IEnumerator Start()
        {
            currentVisualElement = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(textFieldName);

            lineNb = currentVisualElement.Q<Label>("LineNumbers");
            inputField = currentVisualElement.Q<TextField>("CodeDisplay");

            // Applied only in Start, so changing editableField later in the inspector has no
            // effect until the component starts again.
            inputField.isReadOnly = !editableField;

            StringBuilder sb = new System.Text.StringBuilder();
            while (true)
            {
                // Rebuilt from scratch on each tick: one number per '\n'-separated line, each
                // followed by a newline. For example, text 'a\nb' with lineStartAt 1 gives
                // '1\n2\n'.
                yield return new WaitForSeconds(0.2f);  

                var _currentText = inputField.text;
                var _inputData = _currentText.Split("\n");
                int totalLines = _inputData.Length;

                sb.Clear();
                for (int count = 0; count < totalLines; count++)
                    sb.AppendFormat("{0}\n", count + lineStartAt);

                lineNb.text = sb.ToString();
            }
        }
    }
}
