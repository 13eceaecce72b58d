// Stand-in for the In-game Text Editor asset (InGameTextEditor): an editor's text and font, without drawing.
// Unity and its assets cannot run here; this plain replacement lets the project's code run in the Player.
using System;
using UnityEngine;

namespace InGameTextEditor
{
    public class TextEditor : MonoBehaviour
    {
        string text = "";

        public string Text
        {
            get { return text; }
        }

        public int fontSize = 14;

        // The size the text is shown at, once UpdateFont applies fontSize
        public int shownFontSize { get; private set; } = 14;

        public bool disableInput;

        public bool blockVerticalScrollingInteraction;

        // Nothing to keep for undo here: SetText replaces the whole text
        public void PrepareForChanges()
        {
        }

        public void SetText(string text)
        {
            this.text = text;
        }

        public void UpdateFont()
        {
            shownFontSize = fontSize;
        }
    }

    public static class Util
    {
        public static bool IsMacOS()
        {
            return OperatingSystem.IsMacOS();
        }
    }
}
