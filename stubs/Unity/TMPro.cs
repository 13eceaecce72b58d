// Stand-in for the TextMesh Pro editor asset (TMPro): an input field's text, without drawing.
// Unity and its assets cannot run here; this plain replacement lets the project's code run in the Player.
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        /// <summary>
        /// Plain field; unlike TMPro, setting it fires no onValueChanged.
        /// </summary>
        public string text = "";
    }
}
