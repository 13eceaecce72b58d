/*
 * Lists the subfolders of the Stationeers scripts folder in a dropdown and loads the chosen one's
 * instruction.xml into the input editor. UpdateScriptsList, run from Start, refills scriptsFolders
 * and the dropdown options in the same sorted order, so an option index is also an index into
 * scriptsFolders. LoadScript reads the XML; if that fails, it makes a backup, lets ScriptFixer cut
 * trailing data, reads again and restores the backup if the read still fails, reporting the
 * failure in the errors editor. A script that loads starts the application's check-and-compile
 * coroutine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using jalledex.basicIC10Compiler.ObjectsArrays;
using jalledex.basicIC10Compiler.UI;
using UnityEngine;
using UnityEngine.UI;

namespace jalledex.basicIC10Compiler.FileControllers
{
    public class FilesLister : MonoBehaviour
    {
        // One folder a script, each with its instruction.xml
        public static string stationeersFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "My Games", "Stationeers", "scripts");

        // Assigned in the inspector
        public Dropdown scriptsDropdown;
        public InGameTextEditor.TextEditor inputTextEditor;
        public InGameTextEditor.TextEditor errorsTextEditor;
        public ApplicationScript_V3 applicationScript;
        public PanelOpenClose panel;

        List<string> scriptsFolders = new List<string>();

        void Start()
        {
            UpdateScriptsList();
        }

        public void UpdateScriptsList()
        {
            scriptsFolders.Clear();
            // A missing scripts folder leaves both the list and the dropdown empty.
            if (Directory.Exists(stationeersFolder))
            {
                scriptsFolders.AddRange(Directory.GetDirectories(stationeersFolder));
                // Names are taken from the paths only after this sort, which keeps the dropdown
                // options in the same order as scriptsFolders.
                scriptsFolders.Sort(StringComparer.OrdinalIgnoreCase);
            }

            List<string> names = new List<string>();
            foreach (string folder in scriptsFolders)
            {
                names.Add(Path.GetFileName(folder));
            }

            scriptsDropdown.ClearOptions();
            scriptsDropdown.AddOptions(names);
        }

        // Called when a script is chosen in the dropdown
        public void LoadScript(int _index)
        {
            // _index must lie inside scriptsFolders, or the list indexer throws
            // ArgumentOutOfRangeException.
            string path = Path.Combine(scriptsFolders[_index], "instruction.xml");

            InstructionData script = ReadScript(path);
            // MakeBackup is only reached when the first read failed; if it returns false, no
            // repair is tried and script stays null.
            if (script == null && ScriptFixer.MakeBackup(path))
            {
                // A longer file overwritten by a shorter one keeps the old end after the root: cut it
                ScriptFixer.TryToFixOverflowInXMLFile(path);
                script = ReadScript(path);
                if (script == null)
                {
                    ScriptFixer.RestoreBackup(path);
                }
            }

            if (script == null)
            {
                errorsTextEditor.PrepareForChanges();
                errorsTextEditor.SetText(string.Format("Unable to load the script '{0}': its instruction.xml cannot be read, even repaired. It has been left as it was.", Path.GetFileName(scriptsFolders[_index])));
                return;
            }

            inputTextEditor.PrepareForChanges();
            // A file with no Instructions element deserialises with a null field, which is shown
            // here as empty text.
            inputTextEditor.SetText(script.Instructions ?? "");
            StartCoroutine(applicationScript.CheckAndCompileIfNeeded());
        }

        // Called by the delete button
        public void DeleteScript()
        {
            // With no folders listed, the popup gets an empty path; otherwise the dropdown's
            // current value picks the folder.
            DeleteConfirmPopupAndAction.ShowDeletePopup(scriptsFolders.Count > 0 ? scriptsFolders[scriptsDropdown.value] : "", panel);
        }

        /// <summary>
        /// Any failure, from a missing file to malformed XML, is logged as a warning and gives
        /// null, which LoadScript treats as unreadable.
        /// </summary>
        static InstructionData ReadScript(string _path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(_path))
                {
                    return (InstructionData)new XmlSerializer(typeof(InstructionData)).Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarningFormat("FilesLister: Couldn't read '{0}' : {1}", _path, e.Message);
                return null;
            }
        }
    }
}
