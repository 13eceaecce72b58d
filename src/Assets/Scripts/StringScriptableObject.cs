/*
 * Holds one string as a ScriptableObject, so it can be kept as a Unity asset.
 */
using UnityEngine;

namespace jalledex.basicIC10Compiler
{
    public class StringScriptableObject : ScriptableObject
    {
        public string stringValue;
    }
}
