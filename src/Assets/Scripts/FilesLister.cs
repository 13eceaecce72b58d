using System;
using System.Collections.Generic;
using System.IO;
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

        List<string> scriptsFolders = new List<string>();

        void Start()
        {
            UpdateScriptsList();
        }

        public void UpdateScriptsList()
        {
            scriptsFolders.Clear();
            if (Directory.Exists(stationeersFolder))
            {
                scriptsFolders.AddRange(Directory.GetDirectories(stationeersFolder));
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
    }
}
