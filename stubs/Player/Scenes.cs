// Stand-in for the app's Unity scene files: each scene's objects, components and inspector values, built in code.
// Object names are the ones the Player's commands use.
using System;
using System.IO;
using InGameTextEditor;
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    static class Scenes
    {
        static TextEditor Editor(string name)
        {
            return new GameObject(name).AddComponent<TextEditor>();
        }

        // Today's app: three editors, the result light, the version check, zoom and the scripts panel
        public static void BuildV3()
        {
            GameObject app = new GameObject("App");
            TextEditor input = Editor("Input");
            TextEditor errors = Editor("Errors");
            TextEditor output = Editor("Output");
            GameObject loading = new GameObject("Loading");
            Image result = new GameObject("Result").AddComponent<Image>();
            GameObject newVersionPopup = new GameObject("NewVersionPopup");

            ApplicationScript_V3 script = app.AddComponent<ApplicationScript_V3>();
            script.inputTextEditor = input;
            script.errorsTextEditor = errors;
            script.outputTextEditor = output;
            script.versionFileURL = Environment.GetEnvironmentVariable("BASIC10_VERSION_URL")
                ?? new Uri(Path.Combine(Directory.GetCurrentDirectory(), "version.txt")).AbsoluteUri;
            script.loadingAnimation = loading;
            script.compilerResult = result;
            script.compilerResult_Red = new Color(1f, 0f, 0f);
            script.compilerResult_Orange = new Color(1f, 0.5f, 0f);
            script.compilerResult_Green = new Color(0f, 1f, 0f);
            script.currentVersion = new StringScriptableObject { name = "currentVersion", stringValue = "1.0" };
            script.newVersionPopup = newVersionPopup;

            AdjustZoom zoom = app.AddComponent<AdjustZoom>();
            zoom.editors.AddRange(new[] { input, errors, output });
        }
    }
}
