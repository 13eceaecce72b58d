// Stand-in for the app's Unity scene files: each scene's objects, components and inspector values, built in code.
// Object names are the ones the Player's commands use.
using System;
using System.IO;
using InGameTextEditor;
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.FileControllers;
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

            // The scripts panel, closed off the screen's left edge, and its delete popup
            GameObject panelObject = new GameObject("ScriptsPanel");
            RectTransform panelTransform = panelObject.AddComponent<RectTransform>();
            panelTransform.position = new Vector3(-365f, 0f, 0f);
            CanvasGroup background = new GameObject("PanelBackground").AddComponent<CanvasGroup>();
            background.alpha = 0f;
            background.gameObject.SetActive(false);
            Button scriptsButton = new GameObject("ScriptsButton").AddComponent<Button>();
            GameObject scripts = new GameObject("Scripts");
            Dropdown dropdown = scripts.AddComponent<Dropdown>();
            FilesLister filesLister = scripts.AddComponent<FilesLister>();
            Button deleteButton = new GameObject("DeleteButton").AddComponent<Button>();
            GameObject deletePopup = new GameObject("DeletePopup");
            DeleteConfirmPopupAndAction popup = deletePopup.AddComponent<DeleteConfirmPopupAndAction>();
            popup.confirm = new GameObject("ConfirmDelete").AddComponent<Button>();
            popup.cancel = new GameObject("CancelDelete").AddComponent<Button>();
            Devices.parents[popup.confirm.gameObject] = deletePopup;
            Devices.parents[popup.cancel.gameObject] = deletePopup;

            PanelOpenClose panel = panelObject.AddComponent<PanelOpenClose>();
            panel.speed = 10f;
            panel.openPositionX = 0f;
            panel.panel = panelTransform;
            panel.background = background;
            panel.filesListerScript = filesLister;
            panel.inputTextEditor = input;
            scriptsButton.onClick.AddListener(() => panel.TogglePanel());

            filesLister.scriptsDropdown = dropdown;
            filesLister.inputTextEditor = input;
            filesLister.errorsTextEditor = errors;
            filesLister.applicationScript = script;
            filesLister.panel = panel;
            dropdown.onValueChanged.AddListener(filesLister.LoadScript);
            deleteButton.onClick.AddListener(filesLister.DeleteScript);
        }
    }
}
