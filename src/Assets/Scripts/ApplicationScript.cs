/*
 * Polls the TextMeshPro input every two seconds and passes its text to CompileCode once it has
 * stayed the same across two consecutive polls. The lastInput and processed fields debounce typing
 * together: any change resets processed, and only stable, non-empty text that has not yet been
 * handled gets through.
 */
#region Includes 
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
#endregion 

namespace jalledex.basicIC10Compiler.UI
{
    public class ApplicationScript : MonoBehaviour
    {
        public TMP_InputField codeInput;
        public TMP_InputField codeOutput;

        private string lastInput = "";
        bool processed;


        private IEnumerator Start()
        {

            while (true)
            {
                yield return new WaitForSeconds(2f);

                // Example: text typed before the 2 s poll differs from lastInput, so it is only
                // stored. At 4 s it is unchanged, so it is compiled. At 6 s it is still unchanged,
                // but processed is true, so it is skipped.
                if (lastInput == codeInput.text)
                {
                    if (processed == false)
                    {
                        if (codeInput.text != "")
                        {
                            CompileCode(codeInput.text);
                            processed = true;
                        }
                    }
                }
                else
                {
                    processed = false;
                    lastInput = codeInput.text;
                }

            }

        }

        private void CompileCode(string _input)
        {

        }
    }
}
