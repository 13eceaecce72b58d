using System;
using System.Collections.Generic;
using System.Reflection;
using jalledex.basicIC10Compiler.Compiler;
using jalledex.basicIC10Compiler.UI;

namespace BasicIC10Compiler.Tests
{
    // A compile as ApplicationScript_V3's worker runs it: CompilerThread.Execute, on its own fields
    static class Compile
    {
        /// <summary>
        /// CompilerThread is a private nested type, so it is reached by reflection.
        /// </summary>
        static readonly Type compilerThread = typeof(ApplicationScript_V3).GetNestedType("CompilerThread", BindingFlags.NonPublic);

        // The IC10 code (or, as after F1, the translator's intermediate code), a line each
        public static string Run(string basic, out string messages, bool intermediate = false)
        {
            // Every input is a static field, so each call sets all of them and overwrites the last
            // compile's values.
            typeof(ApplicationScript_V3).GetField("intermediateCodeMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, intermediate);
            // Messages are cleared first so they hold only this compile's.
            ErrorMessages.ResetMessages();
            compilerThread.GetField("inputCode").SetValue(null, basic);
            // A fresh list, so this output is not appended to the last compile's.
            compilerThread.GetField("outputCode").SetValue(null, new List<string>());
            compilerThread.GetMethod("Execute").Invoke(null, null);
            messages = ErrorMessages.getAllErrors();
            return string.Join("\n", (List<string>)compilerThread.GetField("outputCode").GetValue(null));
        }
    }
}
