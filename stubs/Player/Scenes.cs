// Stand-in for the app's Unity scene files: each scene's objects, components and inspector values, built in code.
// Object names are the ones the Player's commands use.
using System;
using System.IO;
using InGameTextEditor;
using TMPro;
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.FileControllers;
using jalledex.basicIC10Compiler.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Player
{
    static class Scenes
    {
        static TextEditor Editor(string name)
        {
            return new GameObject(name).AddComponent<TextEditor>();
        }

        // The first window (TextMesh Pro): code in, code out, and the input's line numbers
        public static void BuildV1()
        {
            GameObject app = new GameObject("App");
            TMP_InputField codeInput = new GameObject("CodeInput").AddComponent<TMP_InputField>();
            TMP_InputField codeOutput = new GameObject("CodeOutput").AddComponent<TMP_InputField>();
            TMP_InputField lineNumbers = new GameObject("LineNumbers").AddComponent<TMP_InputField>();

            ApplicationScript script = app.AddComponent<ApplicationScript>();
            script.codeInput = codeInput;
            script.codeOutput = codeOutput;

            ShowLinesNumbers numbers = app.AddComponent<ShowLinesNumbers>();
            numbers.codeInput = codeInput;
            numbers.lineNumbers = lineNumbers;
        }

        // The second window (UI Toolkit): input, errors and output fields, each with its line numbers
        public static void BuildV2()
        {
            GameObject app = new GameObject("App");
            UIDocument document = app.AddComponent<UIDocument>();
            foreach (string name in new[] { "InputCode", "ErrorCode", "OutputCode" })
            {
                VisualElement container = new VisualElement { name = name };
                container.Add(new Label { name = "LineNumbers" });
                container.Add(new TextField { name = "CodeDisplay" });
                if (name == "InputCode")
                {
                    container.Add(new Label { name = "CodeHighlights" });
                }
                document.rootVisualElement.Add(container);

                ShowLineNumbers_V2 numbers = app.AddComponent<ShowLineNumbers_V2>();
                numbers.textFieldName = name;
                numbers.editableField = name == "InputCode";
            }

            app.AddComponent<ApplicationScript_V2>().AppUIDocument = document;
            app.AddComponent<KeywordsHighlighter_V2>().textFieldName = "InputCode";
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
            // In Unity, an inactive parent hides its children through their Transform. These
            // objects are made with no parent, so Devices.parents records that the two buttons
            // show only while the delete popup is active.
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
