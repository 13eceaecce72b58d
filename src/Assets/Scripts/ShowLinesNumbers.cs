/*
 * Writes line numbers for a TextMeshPro input into a second input field once per second, starting
 * from startAt.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace jalledex.basicIC10Compiler.UI
{
    public class ShowLinesNumbers : MonoBehaviour
    {
        public TMP_InputField codeInput;
        public TMP_InputField lineNumbers;

        public int startAt = 1;

        private IEnumerator Start()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            while (true)
            {
                yield return new WaitForSeconds(1f);

                var _currentText = codeInput.text;
                var _inputData = _currentText.Split("\n");
                // Split gives one more entry than there are newlines, so empty text still shows
                // one number. With startAt 0 and three lines, the output is '0\n1\n2\n'.
                int totalLines = _inputData.Length;

                sb.Clear();
                for (int count = 0; count < totalLines; count++)
                    sb.AppendFormat("{0}\n", count + startAt);

                lineNumbers.text = sb.ToString();
            }
        }
    }
}
