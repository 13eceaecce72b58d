/*
 * Zooms the text of every editor in a list while the platform's zoom modifier is held: Command on
 * macOS, Ctrl elsewhere, ignored if AltGr or right Alt is also down. Each frame, the mouse wheel
 * delta scaled by scrollZoomFactor and single presses of plus or minus keys adjust a fractional
 * size. The editors' font size is only updated when the rounded size changes.
 */
#region Includes 
using InGameTextEditor;
using System.Collections.Generic;
using UnityEngine;
#endregion 

namespace jalledex.basicIC10Compiler.UI
{
	public class AdjustZoom : MonoBehaviour
	{
		/// <summary>
		/// As a public field, Unity serializes this list, so it can be filled in the Inspector.
		/// </summary>
		public List<InGameTextEditor.TextEditor> editors = new List<InGameTextEditor.TextEditor>();

        public float scrollZoomFactor = 1f;

        /// <summary>
        /// Kept fractional so small wheel deltas build up over frames: with a factor of 1 and 0.05
        /// per frame, 14 reaches 14.55 after 11 frames and rounds to 15.
        /// </summary>
        private float textSize = 14;

		void Update()
        {
            // The size is rounded before any change so that the check below reacts only to a
            // change in the whole-number size.
            bool keyIsPressed = false;
            // While looks weird on Mac OS when pressing the keyboard "-"
            float savedTextSize = Mathf.RoundToInt(textSize);

            if (Util.IsMacOS())
            {
                // Mac OS X  press CMD (without AltGr / right Alt)
                if ((Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
                  && !Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt)
                  )
                {
                    keyIsPressed = true;
                }
            }
            else
            {
                // Windows press CTRL (without AltGr / right Alt)
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    if (!Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt))
                    {
                        keyIsPressed = true;
                    }
                }
            }

            if (keyIsPressed)
            {
                // notes: With TMP, scollY default value = 1 ( for others, delta may be 0.05 )			
                textSize += (Input.mouseScrollDelta.y * scrollZoomFactor);

                // GetKeyDown fires once per press, so holding the key changes the size by only one
                // step.
                if ((Input.GetKeyDown(KeyCode.Plus)) || (Input.GetKeyDown(KeyCode.KeypadPlus))
                           || (Input.GetKeyDown(KeyCode.Equals)))

                {
                    textSize++;
                }

                if ((Input.GetKeyDown(KeyCode.Minus)) || (Input.GetKeyDown(KeyCode.KeypadMinus)))
                {
                    textSize--;
                }

                // Update only if changed
                if (savedTextSize != Mathf.RoundToInt(textSize))
                {
                    foreach (var editor in editors)
                    {
                        editor.blockVerticalScrollingInteraction = true;

                        editor.fontSize = Mathf.RoundToInt(textSize);
                        editor.UpdateFont();

                        editor.blockVerticalScrollingInteraction = false;
                    }
                }
            }
		}
	}
}
