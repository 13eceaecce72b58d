/*
 * Static helpers for repairing a saved XML file on disk and for keeping a copy of it beside the
 * original. TryToFixOverflowInXMLFile keeps the text up to and including the first closing
 * InstructionData tag and rewrites the file as UTF-8. MakeBackup and RestoreBackup copy in
 * opposite directions between the file and a 'backup_'-prefixed sibling, overwriting the target.
 * Exceptions are caught and logged through ErrorMessages.App_LogWarningFormat. The first two also
 * return false on failure, while RestoreBackup returns nothing.
 */
using UnityEngine;
using System.IO;
using jalledex.basicIC10Compiler.ObjectsArrays;
using jalledex.basicIC10Compiler.Compiler;
using System.Text;

namespace jalledex.basicIC10Compiler.FileControllers
{
    public static class ScriptFixer
    {
        public static bool TryToFixOverflowInXMLFile(string _path)
        {
            try
            {
                string _inputText = File.ReadAllText(_path);

                // To remove last </InstructionData> because C# only allows one root element in XML and somehow
                //  previously saved integration data from Stationeers contains more than one
                int lastPos = _inputText.IndexOf("</InstructionData>");
                if (lastPos < 0)
                    return false;

                // Example: with the 18-character tag starting at index 60 of a 100-character text,
                // the first 78 characters are kept.
                if (lastPos + "</InstructionData>".Length > _inputText.Length)
                    return false;

                _inputText = _inputText.Substring(0, lastPos + "</InstructionData>".Length);

                // The file is rewritten even when the tag already ends the text and nothing was
                // trimmed.
                File.WriteAllText(_path, _inputText, Encoding.UTF8);
                return true;
            }
            catch (System.Exception e)
            {
                ErrorMessages.App_LogWarningFormat("TryToFixOverflowInXMLFile: Couldn't fix the file '{0}' : {1}", _path, e.Message);
            }

            return false;
        }

        public static bool MakeBackup(string _path)
        {
            try
            {
                // The backup keeps the same directory and file name with 'backup_' prefixed, so
                // saves/data.xml becomes saves/backup_data.xml. An existing backup is overwritten.
                string _newPath = Path.Combine( Path.GetDirectoryName(_path), "backup_" +  Path.GetFileName(_path));

                ErrorMessages.App_LogWarningFormat("MakeBackup: Creating a backup of '{0}'", _path);

                File.Copy(_path, _newPath, true);
                return true;
            }
            catch (System.Exception e)
            {
                ErrorMessages.App_LogWarningFormat("MakeBackup: Couldn't copy the file '{0}' : {1}", _path, e.Message);
            }

            return false;
        }

        public static void RestoreBackup(string _path)
        {
            try
            {
                // This must build the same path as MakeBackup for the two to pair up. Restoring
                // without a prior backup throws inside the try, and the failure is only logged.
                string _newPath = Path.Combine(Path.GetDirectoryName(_path), "backup_" + Path.GetFileName(_path));

                ErrorMessages.App_LogWarningFormat("MakeBackup: Restoring backup of '{0}'", _path);

                File.Copy( _newPath, _path, true);
                return ;
            }
            catch (System.Exception e)
            {
                ErrorMessages.App_LogWarningFormat("MakeBackup: Couldn't copy the file '{0}' : {1}", _path, e.Message);
            }

            return ;
        }
    }

}
