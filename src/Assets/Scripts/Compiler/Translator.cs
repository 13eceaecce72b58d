/*
 * Walks the node tree built by the parser and turns it into intermediate IC10-style instruction
 * lines, each wrapped in a ReferencedString that keeps its source position. TranslateNodes resets
 * all shared static state, rebuilds the handler table in initializeTranslations, and then calls
 * TranslateNodesRecursively on the root. That method picks a handler by node text or grammar type,
 * and the handlers call it again for their children. Each value-producing node leaves its result
 * on itself: either a folded constant (hasValue and decimalValue) or the name of a variable
 * holding it (allocatedVariable), which the parent reads. Lines go into the main list or into a
 * per-function list, chosen by the scope name passed down. Identifier tables, label counters and
 * array sizes are static and shared between all handlers, and DumpAllConstantsDefinitions later
 * turns them into DEFINE lines.
 */
using jalledex.basicIC10Compiler.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static jalledex.basicIC10Compiler.Compiler.ErrorMessages;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// All members are static, so one run of TranslateNodes owns every table below until the next
    /// run replaces or clears them; GetFunctionCode and DumpAllConstantsDefinitions read whatever
    /// the most recent run left behind.
    /// </summary>
    public static class Translator
    {
        /// <summary>
        /// When true, a successful TranslateNodes prints every main and function line, with its
        /// source line reference, through App_LogFormat.
        /// </summary>
        private static bool LOG_ENABLED = false;
        /// <summary>
        /// Accepts text such as "  -12.5 " but rejects thousands separators and exponents, so
        /// "1,000" and "1e3" fail to parse. TOKEN_VALUE and TOKEN_STRING both parse with this
        /// style.
        /// </summary>
        public static NumberStyles NUMBER_STYLE = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        /// <summary>
        /// Invariant culture makes "." the decimal separator whatever the machine locale is, both
        /// when parsing literals and when NormalizeToString writes numbers back into instruction
        /// text.
        /// </summary>
        public static IFormatProvider NUMBER_CULTURE = CultureInfo.InvariantCulture;

        /// <summary>
        /// A handler receives one node, emits lines and sets the node's result fields. It returns
        /// false after logging a warning, and every caller passes that false straight up, so one
        /// failing node ends the whole translation.
        /// </summary>
        private delegate bool Translate(ProgramNode _node);
        /// <summary>
        /// Maps a node's text or its grammar type name to its handler. TranslateNodesRecursively
        /// compares keys case-insensitively, trying the node text first and the grammar type name
        /// second.
        /// </summary>
        private static Dictionary<string, Translator.Translate> dico = new Dictionary<string, Translator.Translate>();

        /// <summary>
        /// Built-in math functions, each mapped to the exact number of arguments a call must pass.
        /// A call emits the upper-cased name as the opcode, a fresh result variable first, then the
        /// arguments.
        /// </summary>
        public static Dictionary<string, int> mipsFunctions = new Dictionary<string, int>();
        /// <summary>
        /// Functions written with a "bit_" prefix; the prefix is cut off before emitting, so
        /// bit_and(a, b) becomes an AND line. The number is the exact argument count, as in
        /// mipsFunctions.
        /// </summary>
        public static Dictionary<string, int> mipsBitwiseFunctions = new Dictionary<string, int>();
        /// <summary>
        /// Extra function names with their argument count as text, filled outside this class and
        /// merged into mipsFunctions at every initialization, where the count must parse as an
        /// integer of zero or more.
        /// </summary>
        public static Dictionary<ReferencedString, string> mipsFunctions_fromMeta = new Dictionary<ReferencedString, string>();

        /// <summary>
        /// True unless the meta value "useputgetstackcommands" is set. It selects PUSH/POP through
        /// sp for function arguments and FOREACH reads, instead of PUT/GET on db with explicit
        /// indexes.
        /// </summary>
        public static bool useLegacyStack { get; private set; }

        /// <summary>
        /// Saved continue targets of the enclosing loops. A loop handler pushes the current target
        /// before translating its body and pops it back afterwards, so a nested loop restores the
        /// outer loop's label.
        /// </summary>
        private static Stack<string> loopsLabels_continue = new Stack<string>();
        /// <summary>
        /// Saved break targets of enclosing loops, pushed and popped in step with
        /// loopsLabels_continue.
        /// </summary>
        private static Stack<string> loopsLabels_end = new Stack<string>();

        /// <summary>
        /// Label a CONTINUE jumps to. An empty string means the code is outside any loop, which is
        /// how break and continue detect misuse.
        /// </summary>
        private static string currentLabel_continue = "";
        /// <summary>
        /// Label a BREAK jumps to; empty outside loops, set and restored together with
        /// currentLabel_continue.
        /// </summary>
        private static string currentLabel_end = "";

        /// <summary>
        /// End label of the innermost IF that has ELSEIF branches. Each ELSEIF_STRUCTURE reads it
        /// with Peek, so a branch that ran can jump past all remaining branches and the ELSE.
        /// </summary>
        private static Stack<string> elseifLabels_end = new Stack<string>();

        /// <summary>
        /// Rebuilds every table the handlers depend on: loop and elseif stacks, the stack mode,
        /// function arities and the handler table itself. TranslateNodes calls it after clearing
        /// the identifier tables and before translating anything, so the handlers see the current
        /// meta settings.
        /// </summary>
        private static void initializeTranslations()
        {
            // New stacks drop any labels left behind when an earlier run aborted in the middle of
            // a loop or IF, since early returns skip the matching pops.
            loopsLabels_continue = new Stack<string>();
            loopsLabels_end = new Stack<string>();
            elseifLabels_end = new Stack<string>();

            // Read on every run, so changing the meta value takes effect on the next translation
            // without restarting.
            useLegacyStack = !Meta.GetMetaValue<bool>("useputgetstackcommands");

            mipsFunctions = new Dictionary<string, int>();
            mipsFunctions.Add("abs", 1);
            mipsFunctions.Add("acos", 1);
            mipsFunctions.Add("asin", 1);
            mipsFunctions.Add("atan", 1);
            mipsFunctions.Add("ceil", 1);
            mipsFunctions.Add("cos", 1);
            mipsFunctions.Add("exp", 1);
            mipsFunctions.Add("floor", 1);
            mipsFunctions.Add("log", 1);
            mipsFunctions.Add("max", 2);
            mipsFunctions.Add("min", 2);
            mipsFunctions.Add("mod", 2);
            mipsFunctions.Add("rand", 0);
            mipsFunctions.Add("round", 1);
            mipsFunctions.Add("sin", 1);
            mipsFunctions.Add("sqrt", 1);
            mipsFunctions.Add("tan", 1);
            mipsFunctions.Add("trunc", 1);
            mipsFunctions.Add("nor", 2);
            mipsFunctions.Add("xor", 2);
            mipsFunctions.Add("sap", 3);
            mipsFunctions.Add("sna", 3);
            mipsFunctions.Add("snan", 1);

            mipsBitwiseFunctions = new Dictionary<string, int>();
            mipsBitwiseFunctions.Add("bit_not", 1);
            mipsBitwiseFunctions.Add("bit_and", 2);
            mipsBitwiseFunctions.Add("bit_or", 2);
            mipsBitwiseFunctions.Add("bit_xor", 2);
            mipsBitwiseFunctions.Add("bit_nor", 2);
            mipsBitwiseFunctions.Add("bit_sla", 2);
            mipsBitwiseFunctions.Add("bit_sll", 2);
            mipsBitwiseFunctions.Add("bit_sra", 2);
            mipsBitwiseFunctions.Add("bit_srl", 2);

            // Meta entries are applied after the built-ins with the indexer, so a meta entry can
            // add a new function or change the argument count of a built-in one.
            foreach (KeyValuePair<ReferencedString, string> pair in mipsFunctions_fromMeta)
            {
                int intValue;
                // For example "2" sets the function to take two arguments, while "-1" or "two"
                // only logs a warning and leaves the table as it was.
                if (int.TryParse(pair.Value, out intValue) && intValue >= 0)
                {
                    mipsFunctions[pair.Key.text] = intValue;
                }else
                {
                    ReferencedString metaKey = pair.Key;
                    Code_LogWarningFormat(ref metaKey, "Impossible to set function '{0}' to be used with '{1}' arguments ! Define it with a number >= 0.", pair.Key.text, pair.Value);
                }
            }

            dico = new Dictionary<string, Translate>();
            // Translates the top-level children in order and stops at the first failure. Lines
            // emitted before a failure stay in the lists, but TranslateNodes then returns an empty
            // result instead of them.
            dico.Add("MAIN_PROGRAM", delegate (ProgramNode _node)
            {
                foreach (ProgramNode childnode in _node.childs)
                {
                    if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                }
                return true;
            });

            // A block of statements: same walk as MAIN_PROGRAM, passing on the scope the node was
            // translated under so a body inside a function keeps writing to that function's list.
            dico.Add("PROGRAM", delegate (ProgramNode _node)
            {
                foreach (ProgramNode childnode in _node.childs)
                {
                    if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                }
                return true;
            });

            // Handles every block construct. The first child's keyword (IF, WHILE, FOR, FOREACH,
            // FUNCTION) and the child count together select the shape; any other first child falls
            // through to translating all children in order.
            dico.Add("STRUCTURE", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                if (_node.childs.Count == 0)
                {
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.text);
                    return false;
                }

                // Eight children: IF, condition, THEN, then-body, the repeated ELSEIF chain, ELSE,
                // else-body, ENDIF. At run time a false condition jumps to the elseif label, where
                // each ELSEIF tests in turn; if none matches, control falls through to the else
                // label and the else body.
                if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 8)
                {
                    // IF-VALUE-THEN-PROGRAM-ELSEIF-VALUE-THEN-PROGRAM-ELSE-PROGRAM-ENDIF
                    string label_else = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_else");
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");
                    string label_elseif = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_elseif");

                    // Pushed before the ELSEIF chain is translated so each branch can Peek this
                    // end label; popped once the ENDIF label is written.
                    elseifLabels_end.Push(label_end);

                    if (isVariableUsed(ref newKey, label_else)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_else); return false; }
                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    if (isVariableUsed(ref newKey, label_elseif)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_elseif); return false; }

                    LabelIdentifiers.Add(label_else);
                    LabelIdentifiers.Add(label_end);
                    LabelIdentifiers.Add(label_elseif);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    // The condition either folded to a constant, written as normalized text, or
                    // lives in a variable. An empty text means the condition node produced
                    // neither.
                    string value_if = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_if == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    // A constant condition is decided now: then-body code is emitted only when it
                    // is non-zero, the ELSEIF chain and else-body only when it is zero, and no
                    // BEQZ or jump is emitted. The labels are still written.
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    // Only a run-time condition needs the test: BEQZ skips to the elseif label
                    // when the value is 0.
                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_if + " " + label_elseif), _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                        // Skips over the ELSEIF chain and the ELSE part once the then-body has
                        // run.
                        if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "J " + label_end), _node.functionScope);
                    }
                    // The elseif label is taken from the ELSEIF chain node so its source reference
                    // points at the first ELSEIF.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[4].key, label_elseif + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    if (!hasValue || (hasValue && !enter_accepted)){
                        // A constant true condition skips the whole chain; otherwise each
                        // ELSEIF_STRUCTURE emits its own test and jumps to the end label pushed
                        // above.
                        if (!TranslateNodesRecursively(_node.childs[4], _node.functionScope)) return false;
                    }
                    IntermediateCodeAdd(new ReferencedString(_node.childs[5].key, label_else + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    if (!hasValue || (hasValue && !enter_accepted)){
                        // Same test as the ELSEIF chain: with a constant condition the else-body
                        // is only needed when the condition was zero.
                        if (!TranslateNodesRecursively(_node.childs[6], _node.functionScope)) return false;
                    }
                    IntermediateCodeAdd(new ReferencedString(_node.childs[7].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    // Popping after the ENDIF label restores the end label of any enclosing IF, so
                    // its later ELSEIF branches still jump to the right place.
                    elseifLabels_end.Pop();
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 7)
                {
                    // IF-VALUE-THEN-PROGRAM-ELSE-PROGRAM-ENDIF
                    string label_start = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_else");
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    // Each label is checked and registered before the next name is checked; both
                    // names were already built from the same count.
                    if (isVariableUsed(ref newKey, label_start)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_start); return false; }
                    LabelIdentifiers.Add(label_start);
                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_end);
                    
                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    string value_if = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_if == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_if + " " + label_start), _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                    }

                    // Index 4 is the ELSE token, used as the source reference for the jump and the
                    // else label.
                    int index = 4;
                    // With a constant condition only one body is emitted, so no jump or labels are
                    // needed at all.
                    if (!hasValue){
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, "J " + label_end), _node.functionScope);
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_start + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    }
                    if (!hasValue || (hasValue && !enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[5], _node.functionScope)) return false;
                    }
                    if (!hasValue){
                        // The last child is ENDIF, so the end label points back at it in error
                        // messages.
                        index = _node.childs.Count - 1;
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    }
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 6)
                {
                    // IF-VALUE-THEN-PROGRAM-ELSEIF-VALUE-THEN-PROGRAM-ENDIF
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");
                    string label_elseif = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_elseif");

                    elseifLabels_end.Push(label_end);

                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    if (isVariableUsed(ref newKey, label_elseif)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_elseif); return false; }
                    
                    LabelIdentifiers.Add(label_end);
                    LabelIdentifiers.Add(label_elseif);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    string value_if = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_if == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_if + " " + label_elseif), _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                    }
                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "J " + label_end), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.childs[4].key, label_elseif + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    // The ELSEIF chain is skipped only when a constant condition is true; the
                    // elseif and end labels are written in every case.
                    if ((!hasValue || !enter_accepted) && !TranslateNodesRecursively(_node.childs[4], _node.functionScope)) return false;
                    IntermediateCodeAdd(new ReferencedString(_node.childs[5].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    elseifLabels_end.Pop();
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 5)
                {
                    // IF-VALUE-THEN-PROGRAM-ENDIF
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_end);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    string value_if = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_if == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_if + " " + label_end), _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                    }
                    // A constant condition emits the body or nothing, so no end label is written
                    // and the label name stays reserved but unused.
                    if (!hasValue){
                        int index = _node.childs.Count - 1;
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    }
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "if")
                {
                    // Any other child count after IF, including 3, 4 and counts above 8, ends
                    // here.
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 5 (IF-VALUE-THEN-PROGRAM-ENDIF) or 7 (IF-VALUE-THEN-PROGRAM-ELSE-PROGRAM-ENDIF) identifiers !", _node.childs[0].key);
                    return false;
                }
                else if (_node.childs[0].key.ToLower() == "while" && _node.childs.Count == 4)
                {
                    // WHILE-VALUE-PROGRAM-ENDWHILE

                    string label_start = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_start");
                    string label_continue = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_continue");
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    if (isVariableUsed(ref newKey, label_start)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_start); return false; }
                    if (isVariableUsed(ref newKey, label_continue)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_continue); return false; }
                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_start);
                    LabelIdentifiers.Add(label_continue);
                    LabelIdentifiers.Add(label_end);

                    // The start label comes before the condition's code, so the condition is
                    // computed again on every pass and not just once.
                    IntermediateCodeAdd(new ReferencedString(_node.key, label_start + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    string value_to_check = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_to_check == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    // A constant zero leaves only the labels, so the loop body never appears; a
                    // constant non-zero drops the BEQZ and loops until BREAK or GOTO leaves it.
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_to_check + " " + label_end), _node.functionScope);

                    // Saved here and restored right after the body, so BREAK and CONTINUE inside
                    // the body target this loop and those after the loop target the outer one
                    // again.
                    loopsLabels_continue.Push(currentLabel_continue);
                    currentLabel_continue = label_continue;
                    loopsLabels_end.Push(currentLabel_end);
                    currentLabel_end = label_end;

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope)) return false;
                    }
                    
                    currentLabel_continue = loopsLabels_continue.Pop();
                    currentLabel_end = loopsLabels_end.Pop();

                    int index = _node.childs.Count - 1;
                    // CONTINUE jumps here and then on to J start, so the condition is tested again
                    // before the next pass.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_continue + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, "J " + label_start), _node.functionScope);
                    }
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "while")
                {
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 4 (WHILE-VALUE-PROGRAM-ENDWHILE) identifiers !", _node.childs[0].key);
                    return false;
                }
                else if (_node.childs[0].key.ToLower() == "for" && (_node.childs.Count == 8 || _node.childs.Count == 6))
                {
                    // FOR-variable-VALUE-TO-VALUE-PROGRAM-NEXT
                    // FOR-variable-VALUE-TO-VALUE-STEP-VALUE-PROGRAM-NEXT
                    string variableName = _node.childs[1].childs[0].key.ToLower().Trim();
                    if (variableName == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must declare a variable (example: FOR i = 10) !", _node.tokenErrorRef); return false; }

                    string formattedVar = string.Format(UserVariableNameFormat, variableName);
                    if (isVariableUsed(ref newKey, formattedVar)) { Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' has already been declared before !", variableName); return false; }
                    VariablesIdentifiers.Add(formattedVar);

                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + formattedVar), _node.functionScope);

                    // Translating the assignation writes the start value once, before the start
                    // label, so the value is not reset on later passes.
                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;

                    string label_start = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_start");
                    string label_continue = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_continue");
                    // These labels are numbered from LabelIdentifiers.Count after the variable and
                    // any labels made inside the start assignation, so they do not collide with
                    // them.
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    if (isVariableUsed(ref newKey, label_start)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_start); return false; }
                    if (isVariableUsed(ref newKey, label_continue)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_continue); return false; }
                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_start);
                    LabelIdentifiers.Add(label_continue);
                    LabelIdentifiers.Add(label_end);
                    
                    IntermediateCodeAdd(new ReferencedString(_node.key, label_start + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    loopsLabels_continue.Push(currentLabel_continue);
                    currentLabel_continue = label_continue;
                    loopsLabels_end.Push(currentLabel_end);
                    currentLabel_end = label_end;

                    // The body sits one before NEXT, so it is childs[4] without STEP and childs[6]
                    // with STEP.
                    if (!TranslateNodesRecursively(_node.childs[_node.childs.Count-2], _node.functionScope)) return false;

                    currentLabel_continue = loopsLabels_continue.Pop();
                    currentLabel_end = loopsLabels_end.Pop();

                    int index = _node.childs.Count - 1;
                    // The end value and step are computed after this label, so they are read
                    // afresh on each pass and CONTINUE still runs the test and increment.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_continue + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);

                    if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                    string valueToCheck = _node.childs[3].hasValue ? Translator.NormalizeToString(_node.childs[3].decimalValue) : _node.childs[3].allocatedVariable;
                    if (valueToCheck == "") { newKey = _node.childs[3].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    // The test comes after the body, so the body runs at least once. FOR i = 1 TO
                    // 3: body with 1, 1≠3, i=2; body with 2, i=3; body with 3, then BEQ 3 3
                    // leaves. FOR i = 5 TO 3 runs the body once with 5, then i=6 passes the BGT
                    // test and the loop ends.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("BEQ {0} {1} {2}", formattedVar, valueToCheck, label_end)), _node.functionScope);

                    // Without STEP the increment is 1; with eight children the STEP value is
                    // childs[5], either folded text or a variable name.
                    string valueToIncrement = "1";
                    if (_node.childs.Count == 8){
                        if (!TranslateNodesRecursively(_node.childs[5], _node.functionScope)) return false;
                        valueToIncrement = _node.childs[5].hasValue ? Translator.NormalizeToString(_node.childs[5].decimalValue) : _node.childs[5].allocatedVariable;
                        if (valueToIncrement == "") { newKey = _node.childs[5].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }
                    }

                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("ADD {0} {0} {1}", formattedVar, valueToIncrement)), _node.functionScope);
                    // With a run-time step, (variable - end) * step is above 0 exactly when the
                    // variable has gone past the end in the step's direction. Step 2, end 5,
                    // variable 7: (7-5)*2 = 4 > 0, so the loop ends; step -2, end 1, variable -1:
                    // (-1-1)*-2 = 4, so it ends.
                    if (_node.childs.Count == 8 && !_node.childs[5].hasValue)
                    {
                        // the step's sign is only known at run time: leave once (variable - end) * step is above 0
                        string passedEnd = GetNewAutoVarDeclared();
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("SUB {0} {1} {2}", passedEnd, formattedVar, valueToCheck)), _node.functionScope);
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("MUL {0} {0} {1}", passedEnd, valueToIncrement)), _node.functionScope);
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("BGT {0} 0 {1}", passedEnd, label_end)), _node.functionScope);
                    }
                    else IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format(valueToIncrement.StartsWith("-") ? "BLT {0} {1} {2}" : "BGT {0} {1} {2}", formattedVar, valueToCheck, label_end)), _node.functionScope);
                    // The jump back to the start label skips the variable's initial assignment,
                    // which sits before that label.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format("J {0}", label_start)), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "for")
                {
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 3 or 4 (FOR-TO-(STEP: default 1)-NEXT) identifiers !", _node.childs[0].key);
                    return false;
                }
                else if (_node.childs[0].key.ToLower() == "foreach" && _node.childs.Count == 6)
                {
                    // FOREACH-variable-IN-ARRAY-PROGRAM-NEXT
                    string variableName = _node.childs[1].key.ToLower().Trim();
                    if (variableName == ""){ newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must declare a variable (example: FOREACH i IN ...) !", _node.tokenErrorRef); return false; }

                    string formattedVar = string.Format(UserVariableNameFormat, variableName);
                    if (isVariableUsed(ref newKey, formattedVar)) { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' has already been declared before !", variableName); return false; }
                    VariablesIdentifiers.Add(formattedVar);

                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + formattedVar), _node.functionScope);

                    string foreachArray = _node.childs[3].key.ToLower().Trim();
                    // The array name is formatted like a user variable so it matches the key
                    // stored by the ARRAY declaration.
                    foreachArray = string.Format(UserVariableNameFormat, foreachArray);
                    int foreachArraySize = 0;

                    // Only names declared with ARRAY have a size entry, so any other name fails
                    // here.
                    if (!ArrayIdentifiers.TryGetValue(foreachArray, out foreachArraySize)){ newKey = _node.childs[3].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must refer to an array (example: FOREACH i IN arrayName) !", _node.tokenErrorRef); return false; }

                    // A fresh auto variable counts down the element position across passes.
                    string foreachArrayIndex = GetNewAutoVarDeclared();
                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + formattedVar), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + foreachArrayIndex), _node.functionScope);
                    // The legacy path starts at the array size and loops while the index is above
                    // 0; the GET path starts at size-1 and loops while it is 0 or more. For size 3
                    // both run three passes, the GET path reading positions 2, 1, 0.
                    if (useLegacyStack) IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MOVE {0} {1}", foreachArrayIndex, foreachArraySize)), _node.functionScope);
                    else IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MOVE {0} {1}", foreachArrayIndex, foreachArraySize-1)), _node.functionScope);

                    string label_start = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_start");
                    string label_continue = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_continue");
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    if (isVariableUsed(ref newKey, label_start)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_start); return false; }
                    if (isVariableUsed(ref newKey, label_continue)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_continue); return false; }
                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_start);
                    LabelIdentifiers.Add(label_continue);
                    LabelIdentifiers.Add(label_end);

                    IntermediateCodeAdd(new ReferencedString(_node.key, label_start + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    // The element address is the array's first offset plus the index. The legacy
                    // path moves sp there and POPs into the loop variable; the other path computes
                    // the address in a temporary and GETs from db.
                    if (useLegacyStack){
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD sp {0}_offset0 {1}", foreachArray, foreachArrayIndex)), _node.functionScope);
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("POP {0}", formattedVar)), _node.functionScope);
                    }
                    else {
                        string tempVar = GetNewAutoVarDeclared();
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {2} {0}_offset0 {1}", foreachArray, foreachArrayIndex, tempVar)), _node.functionScope);
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("GET {0} db {1}", formattedVar, tempVar)), _node.functionScope);
                    }
                    // Decremented before the body, so the test at the continue label already sees
                    // the next position and CONTINUE goes straight to it.
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {0} 1", foreachArrayIndex)), _node.functionScope);
                    
                    loopsLabels_continue.Push(currentLabel_continue);
                    currentLabel_continue = label_continue;
                    loopsLabels_end.Push(currentLabel_end);
                    currentLabel_end = label_end;

                    if (!TranslateNodesRecursively(_node.childs[4], _node.functionScope)) return false;

                    currentLabel_continue = loopsLabels_continue.Pop();
                    currentLabel_end = loopsLabels_end.Pop();

                    int index = _node.childs.Count - 1;
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_continue + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    // Loops back while positions remain; after the last read the index has dropped
                    // below the bound and control falls to the end label.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, string.Format(useLegacyStack ? "BGT {0} 0 {1}" : "BGE {0} 0 {1}", foreachArrayIndex, label_start)), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "foreach")
                {
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 3 (FOREACH-IN-NEXT) identifiers !", _node.childs[0].key);
                    return false;
                }
                else if (_node.childs[0].key.ToLower() == "function" && (_node.childs.Count == 3 || _node.childs.Count == 4) )
                {
                    // FUNCTION-FUNCTION@type-(VarName,...) OR FUNCTION-FUNCTION@type-PROGRAM-ENDFUNCTION
                    string functionName = _node.childs[1].childs[0].key.text.ToLower().Trim();
                    // A function's list is created the first time a line is added for its scope,
                    // so a name already in FunctionsIntermediateCode has been declared before.
                    if (FunctionsIntermediateCode.ContainsKey(functionName))
                    {
                        newKey = _node.childs[1].childs[0].key;
                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' already exists !", functionName);
                        return false;
                    }
                    // Declarations only count at top level; a function body runs under its own
                    // scope, so nesting is rejected.
                    if (_node.functionScope != MainCodeProgramName)
                    {
                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be declared inside another function !", functionName);
                        return false;
                    }

                    // The result variable is named after the function, e.g. uVar_speed_result for
                    // "speed"; callers read this name after JAL. It is reserved here so no user
                    // variable can take it.
                    string returnVarNameFormat = string.Format(UserVariableNameFormat, functionName + "_result");
                    
                    if (isVariableUsed(ref newKey, returnVarNameFormat))
                    {
                        newKey = _node.childs[1].childs[0].key;
                        Code_LogWarningFormat(ref newKey, "Translator: Cannot duplicate variable name that is already used '{0}'.", functionName + "_result");
                        return false;
                    }
                    VariablesIdentifiers.Add(returnVarNameFormat);
                    // Written under the function's own scope, this label starts the function's
                    // list and is the target of JAL from callers.
                    IntermediateCodeAdd(new ReferencedString(_node.childs[1].childs[0].key, functionName + ":") { type = ReferencedString.StringType.Label }, functionName);

                    // Function have arguments to add as variables
                    if (_node.childs[1].childs.Count == 4)
                    {
                        List<string> formattedVars = new List<string>();
                        foreach (ProgramNode arg in _node.childs[1].childs[2].childs)
                        {
                            ProgramNode program = arg;
                            while (program.grammarType != Parser.GRAMMARTYPE.NODE_IDENTIFIER && program.childs.Count > 0) program = program.childs[0];

                            if (program.grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                            {
                                string arg_variableName = program.key.ToLower().Trim();
                                arg_variableName = string.Format(UserVariableNameFormat, arg_variableName);

                                if (isVariableUsed(ref newKey, arg_variableName))
                                {
                                    newKey = program.key;
                                    Code_LogWarningFormat(ref newKey, "Translator: Cannot duplicate variable name that is already used '{0}'.", program.key);
                                    return false;
                                }
                                VariablesIdentifiers.Add(arg_variableName);

                                formattedVars.Add(arg_variableName);
                            }
                        }

                        foreach (string var in formattedVars)
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + var), functionName);
                        }

                        // Legacy calls push the arguments in order after setting sp to 0; the
                        // callee sets sp to the count and pops, so the first POP yields the last
                        // argument.
                        if (useLegacyStack)
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, "MOVE sp " + formattedVars.Count), functionName);
                            formattedVars.Reverse(); // Reverse to keep arguments order as is because of Stack LIFO (Last In First Out)
                            foreach (string var in formattedVars)
                            {
                                IntermediateCodeAdd(new ReferencedString(_node.key, "POP " + var), functionName);
                            }
                        }
                        else
                        {
                            // PUT/GET mode passes argument i in db slot i, so the order is kept
                            // without reversing.
                            for (int i = 0; i < formattedVars.Count; i++)
                            {
                                IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("GET {0} db {1}", formattedVars[i], i)), functionName);
                            }
                        }
                    }

                    // The body is translated with the function name as its scope, so all its lines
                    // go into this function's list and not the main one.
                    if (!TranslateNodesRecursively(_node.childs[2], functionName)) return false;
                    

                    // When the body's last line is not a RETURN, a default result of 1 is stored
                    // and control jumps back through ra, so every path through a function returns
                    // to its caller.
                    string lastLineText = _node.childs[2].childs[_node.childs[2].childs.Count-1].text.ToLower().Trim();
                    int index = _node.childs.Count - 1;
                    if (!lastLineText.StartsWith("return")){
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, "MOVE " + returnVarNameFormat + " 1"), functionName);
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, "J ra"), functionName);
                    }
                    return true;
                }
                else if (_node.childs[0].key.ToLower() == "function")
                {
                    // Any other child count after FUNCTION is rejected here.
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 4 (FUNCTION-NAME-PROGRAM-ENDFUNCTION) identifiers !", _node.childs[0].key);
                    return false;
                }
                else
                {
                    // Nodes starting with any other keyword just translate their children in
                    // order.
                    foreach (ProgramNode childnode in _node.childs)
                    {
                        if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                    }
                }

                return true;
            });

            // Holds the ELSEIF branches of one IF in source order. Each branch ends with a jump to
            // the IF's end label when it runs, and otherwise falls through to the next branch.
            dico.Add("ELSEIF_STRUCTURE_REPEATED", delegate (ProgramNode _node)
            {
                for (int i = 0; i < _node.childs.Count; i++)
                {
                    if (!TranslateNodesRecursively(_node.childs[i], _node.functionScope)) return false;
                }
                
                return true;
            });
            dico.Add("ELSEIF_STRUCTURE", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                // Four children: ELSEIF, condition, THEN, body. A run-time condition gives BEQZ
                // cond own_end, body, J outer_end, own_end label, so a false test continues with
                // the next branch or the ELSE.
                if (_node.childs[0].key.ToLower() == "elseif" && _node.childs.Count == 4)
                {
                    // ELSEIF-VALUE-THEN-PROGRAM
                    string label_end = string.Format(AutoLabelNameFormat, LabelIdentifiers.Count, "_end");

                    if (isVariableUsed(ref newKey, label_end)) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has a duplicated label '{1}' !", _node.text, label_end); return false; }
                    LabelIdentifiers.Add(label_end);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    string value_if = _node.childs[1].hasValue ? Translator.NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;
                    if (value_if == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to check !", _node.tokenErrorRef); return false; }

                    bool hasValue = _node.childs[1].hasValue;
                    bool enter_accepted = false;
                    if (hasValue) enter_accepted = (_node.childs[1].decimalValue != 0.0m); // as BEQZ: any value but 0 enters

                    // With a constant condition there is no test: non-zero emits the body and the
                    // jump, zero emits nothing for this branch.
                    if (!hasValue) IntermediateCodeAdd(new ReferencedString(_node.key, "BEQZ " + value_if + " " + label_end), _node.functionScope);

                    if (!hasValue || (hasValue && enter_accepted)){
                        if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope)) return false;
                        // Peek reads the end label pushed by the enclosing IF; the IF handler pops
                        // it only after the whole chain is translated.
                        IntermediateCodeAdd(new ReferencedString(_node.key, "J " + elseifLabels_end.Peek()), _node.functionScope);
                    }
                    // A constant branch writes no label of its own, so its reserved name stays
                    // unused.
                    if (!hasValue){
                        int index = _node.childs.Count - 1;
                        IntermediateCodeAdd(new ReferencedString(_node.childs[index].key, label_end + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                    }
                    
                    return true;
                }

                Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should have 4 (ELSEIF-VALUE-THEN-PROGRAM) identifiers !", _node.childs[0].key);
                return false;
            });

            // One source line: translates its children in order under the same scope.
            dico.Add("COMMAND_LINE", delegate (ProgramNode _node)
            {
                foreach (ProgramNode childnode in _node.childs)
                {
                    if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                }

                return true;
            });

            dico.Add("TOKEN_LABEL", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                // Colons are trimmed, so "loop:" becomes uLab_loop; GOTO and GOSUB build the same
                // name from their target text.
                string variableName = _node.key.text.Trim(':');
                variableName = string.Format(UserLabelNameFormat, variableName);
                
                // Labels share the name check with variables, constants, arrays and aliases, so a
                // label cannot reuse any such name.
                if (isVariableUsed(ref newKey, variableName)) { Code_LogWarningFormat(ref newKey, "Translator: Label '{0}' is duplicated !", _node.key.text.Trim(':')); return false; }

                LabelIdentifiers.Add(variableName);

                IntermediateCodeAdd(new ReferencedString(_node.key, variableName + ":") { type = ReferencedString.StringType.Label }, _node.functionScope);
                return true;
            });

            dico.Add("TOKEN_COMMENT", delegate (ProgramNode _node)
            {
                // Leading and trailing '#' are trimmed before a single "# " prefix is added back,
                // so "## note" becomes "# note".
                string comment = _node.key.text.Trim('#').Trim();
                IntermediateCodeAdd(new ReferencedString(_node.key, "# " + comment) { type = ReferencedString.StringType.Comment, priority = ReferencedString.StringPriority.Helpful }, _node.functionScope);
                return true;
            });

            // Declarations of VAR, ARRAY, CONST and ALIAS, chosen by the grammar type of the first
            // child.
            dico.Add("DECLARATION", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                if (_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_VAR)
                {
                    // VAR-name OR VAR-name = VALUE
                    if (_node.childs.Count != 2){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have 2 identifiers (VAR-NAME) !", _node.tokenErrorRef); return false; }

                    ProgramNode identifier = null;
                    if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                    {
                        identifier = _node.childs[1];
                    }else if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.ASSIGNATION)
                    {
                        identifier = _node.childs[1].childs[0];
                    }
                    if (identifier == null) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have a variable name !", _node.tokenErrorRef); return false; }

                    string variableName = identifier.key.ToLower().Trim();
                    // Names starting with '@' are kept for protected constants, so VAR, ARRAY and
                    // ALIAS reject them.
                    if (variableName.StartsWith("@")) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' cannot be declared using '@' ! Only CONST declaration can protect a value.", variableName); return false; }
                    string formattedVar = string.Format(UserVariableNameFormat, variableName);

                    if (isVariableUsed(ref newKey, formattedVar)) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' has already been declared before !", variableName); return false; }
                    VariablesIdentifiers.Add(formattedVar);

                    // The VAR line is emitted before the assignation is translated, so the
                    // declaration precedes the first write in the output.
                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + formattedVar), _node.functionScope);

                    if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.ASSIGNATION)
                    {
                        if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;
                    }
                    return true;
                }
                else if (_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_ARRAY)
                {
                    // ARRAY-name[size]
                    if (_node.childs.Count != 2){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have 2 identifiers (ARRAY-NAME[SIZE]) !", _node.tokenErrorRef); return false; }

                    ProgramNode identifier = null;
                    if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                    {
                        identifier = _node.childs[1];
                    }
                    if (identifier == null) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have an array name !", _node.tokenErrorRef); return false; }

                    string declaration = identifier.key.text.Trim();
                    int size = 0;

                    // SafeSplit always returns ten entries, so index 1 exists even without a
                    // bracket. "buf[4]" gives "4]", trimmed to "4"; "buf" gives an empty string,
                    // which fails to parse.
                    if (!int.TryParse(declaration.SafeSplit('[')[1].Trim(']'), out size)){ newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has an incorrect array size !", _node.tokenErrorRef); return false; }

                    string arrayName = declaration.SafeSplit('[')[0].ToLower().Trim();
                    if (arrayName.StartsWith("@")) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' cannot be declared using '@' ! Only CONST declaration can protect a value.", arrayName); return false; }
                    arrayName = string.Format(UserVariableNameFormat, arrayName);
                    if (isVariableUsed(ref newKey, arrayName)) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' is duplicating an existing array name !", _node.tokenErrorRef); return false; }

                    // Only the name and size are stored; no line is emitted here.
                    // DumpAllConstantsDefinitions later turns the size into DEFINE lines for the
                    // element offsets.
                    ArrayIdentifiers.Add(new ReferencedString(identifier.key, arrayName), size);
                    return true;
                }
                else if (_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_CONST)
                {
                    // CONST-name-EQUAL-VALUE
                    if (_node.childs.Count != 4){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have 4 identifiers (CONST-NAME-EQUALS-VALUE) !", _node.tokenErrorRef); return false; }

                    ProgramNode identifier = null;
                    if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                    {
                        identifier = _node.childs[1];
                    }
                    if (identifier == null) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have a constant name !", _node.tokenErrorRef); return false; }
                    
                    ProgramNode value = _node.childs[_node.childs.Count - 1];
                    if (!TranslateNodesRecursively(value, _node.functionScope)) return false;
                    // A value left in a variable cannot be a constant, so CONST a = 2 * 5 is
                    // accepted as 10 but CONST a = b is rejected.
                    if (value.allocatedVariable != "" || !value.hasValue) { newKey = value.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must declare a constant value and not a variable !", _node.tokenErrorRef); return false; }

                    string variableName = identifier.key.ToLower().Trim();
                    string formattedVar = string.Format(UserVariableNameFormat, variableName);

                    if (isVariableUsed(ref newKey, formattedVar)) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Constant '{0}' has already been declared before !", variableName); return false; }

                    // Constants produce no code; the folded text is stored and written as a DEFINE
                    // line by DumpAllConstantsDefinitions.
                    ConstantsIdentifiers.Add(new ReferencedString(identifier.key, formattedVar), NormalizeToString(value.decimalValue));
                    if (variableName.StartsWith("@"))
                    {
                        // A name like "@max" is also recorded with the '@' removed, so
                        // DumpAllConstantsDefinitions can leave it out when asked.
                        ProtectedConstantsIdentifiers.Add(new ReferencedString(identifier.key, formattedVar), variableName.Substring(1));
                    }
                    return true;
                }
                else if (_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_ALIAS)
                {
                    // ALIAS-name-DEVICE/REGISTER (deviceHash/deviceId OR rOX)
                    if (_node.childs.Count < 3 || _node.childs.Count > 4){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have 3 identifiers (ALIAS-NAME-PIN) !", _node.tokenErrorRef); return false; }

                    ProgramNode identifier = null;
                    if (_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                    {
                        identifier = _node.childs[1];
                    }
                    if (identifier == null) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have an alias name !", _node.tokenErrorRef); return false; }

                    int index = _node.childs.Count - 1;
                    string piece = _node.childs[index].key.text;

                    string variableName = identifier.key.ToLower().Trim();
                    if (variableName.StartsWith("@")) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Variable '{0}' cannot be declared using '@' ! Only CONST declaration can protect a value.", variableName); return false; }
                    variableName = string.Format(UserVariableNameFormat, variableName);

                    if (isVariableUsed(ref newKey, variableName)) { newKey = identifier.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' declare an already declared alias !", _node.tokenErrorRef); return false; }

                    // The alias is only recorded; the Addresser resolves it later when the name is
                    // read or written.
                    Addresser.RegisterIdentifierAlias(variableName, piece, identifier.key);
                    return true;
                }

                Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' is an incorrect declaration type !", _node.tokenErrorRef); 
                return false;
            });

            dico.Add("ASSIGNATION", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                // Three children: target, '=', value. The value is translated first, so its lines
                // come before the write.
                if (_node.childs.Count != 3){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must have 3 identifiers (VARIABLE-EQUALS-VALUE) !", _node.tokenErrorRef); return false; }

                if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope)) return false;

                string finalValue = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                if (finalValue == "") { newKey = _node.childs[2].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify the value to process !", _node.tokenErrorRef); return false; }
                
                // The Addresser builds the write for the left-hand side, which may be a plain
                // variable or another kind of identifier, and returns the lines that store the
                // value.
                foreach(ReferencedString line in Addresser.GenerateIdentifierAccess_WRITE(_node.childs[0].key, finalValue)){
                    IntermediateCodeAdd(line, _node.functionScope);
                }
                return true;
            });

            dico.Add("DIRECT_INCREMENT", delegate (ProgramNode _node)
            {
                // variable ++/--
                ReferencedString newKey = _node.key;
                // Three children: the variable and two operator tokens, as in "i ++".
                if (_node.childs.Count != 3) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.tokenErrorRef); return false; }

                // Only the base name is kept: "arr[2]" and "dev.Setting" both reduce to their part
                // before '[' or '.'.
                string variableName = _node.childs[0].key.text.SafeSplit("[")[0].SafeSplit(".")[0].ToLower().Trim();
                string formattedVar = string.Format(UserVariableNameFormat, variableName);
                // isVariableUsed only checks that the name is known under any kind, not that it is
                // a VAR.
                if (!isVariableUsed(ref newKey, formattedVar)) { newKey = _node.childs[0].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' can only be used on variables declared with VAR !", _node.tokenErrorRef); return false; }

                // Both operator tokens must match, so "+ -" is rejected; matching pairs of
                // anything but '+' or '-' fail just below.
                if (_node.childs[1].key.text != _node.childs[2].key.text) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be executed !", _node.tokenErrorRef); return false; }

                if (_node.childs[1].key.text == "+") IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {0} {0} 1", formattedVar)), _node.functionScope);
                else if (_node.childs[1].key.text == "-") IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {0} 1", formattedVar)), _node.functionScope);
                else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be executed !", _node.tokenErrorRef); return false; }

                return true;
            });

            // Handles keywords such as RETURN, BREAK, CONTINUE, GOTO and GOSUB, built-in and
            // meta-defined functions, and finally calls to user functions. The first child's
            // lower-cased text decides which branch applies.
            dico.Add("FUNCTION", delegate (ProgramNode _node)
            {
                // MAIN_PROGRAM-PROGRAM-RETURN_AUTO
                ReferencedString newKey = _node.key;
                if (_node.childs.Count == 0)
                {
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.tokenErrorRef);
                    return false;
                }

                string functionName = _node.childs[0].key.ToLower().Trim();

                // FUNCTION-RETURN-OP
                if (functionName == "return" && _node.childs.Count == 2)
                {
                    if (_node.functionScope == MainCodeProgramName) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must be used in function declarations only !", _node.tokenErrorRef); return false; }
                    
                    string functionResultVarName = string.Format(UserVariableNameFormat, _node.functionScope + "_result");
                    // The result name was already reserved by the declaration; the add only
                    // happens when it is unknown.
                    if (!isVariableUsed(ref newKey, functionResultVarName)) VariablesIdentifiers.Add(functionResultVarName);
                    IntermediateCodeAdd(new ReferencedString(_node.key, "VAR " + functionResultVarName), _node.functionScope);

                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;

                    // The returned expression must fold to a constant or leave a variable name.
                    if (_node.childs[1].allocatedVariable == "" && !_node.childs[1].hasValue) { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify returned value !", _node.tokenErrorRef); return false; }

                    string returnValue = _node.childs[1].hasValue ? NormalizeToString(_node.childs[1].decimalValue) : _node.childs[1].allocatedVariable;

                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MOVE {0} {1}", functionResultVarName, returnValue)), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.key, "J ra"), _node.functionScope);

                    return true;
                }
                else if (functionName == "return" && _node.childs.Count == 1 && _node.functionScope == MainCodeProgramName)
                {
                    if (!RoutineSPVar_used)
                    {
                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' used without 'GoSub' command before it !", _node.tokenErrorRef);
                        return false;
                    }
                    RoutineSPVar_returnDone = true;
                    IntermediateCodeAdd(new ReferencedString(_node.key, "J ra"), _node.functionScope);
                    return true;
                }
                else if (functionName == "return")
                {
                    // Only a warning is logged; the code then goes on to the checks below with the
                    // same node.
                    if(_node.functionScope == MainCodeProgramName) Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot sepcify variable or value to return from a sub-routine !", _node.tokenErrorRef);
                    else Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should specify only 1 variable or value to return from a function !", _node.tokenErrorRef);
                }

                // FUNCTION-BREAK
                // FUNCTION-CONTINUE
                if (functionName == "break" || functionName == "continue")
                {
                    // BREAK and CONTINUE take no arguments; an empty continue label means no
                    // enclosing loop.
                    if (_node.childs.Count != 1) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should not have any argument !", _node.tokenErrorRef); return false; }
                    if (currentLabel_continue == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be used outside of a FOR, FOREACH or WHILE loop, !", _node.tokenErrorRef); return false; }

                    string currentLabel = (functionName == "break") ? currentLabel_end : currentLabel_continue;

                    IntermediateCodeAdd(new ReferencedString(_node.key, "J " + currentLabel), _node.functionScope);
                    return true;
                }


                // FUNCTION-GOTO-LABEL
                if (functionName == "goto")
                {
                    if (_node.childs.Count != 2) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should specify destination label !", _node.tokenErrorRef); return false; }

                    // The target is formatted like a TOKEN_LABEL name, so GOTO loop jumps to the
                    // label written as "loop:". Whether the label exists is not checked here.
                    string label_destination = _node.childs[1].key.text.Trim(':');
                    label_destination = string.Format(UserLabelNameFormat, label_destination);

                    IntermediateCodeAdd(new ReferencedString(_node.key, "J " + label_destination), _node.functionScope);
                    return true;
                }

                // FUNCTION-GOSUB-LABEL
                if (functionName == "gosub")
                {
                    if (_node.childs.Count != 2) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' should specify destination label !", _node.tokenErrorRef); return false; }
                    if (_node.functionScope != MainCodeProgramName) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be executed in a Custom Function (not implemented yet) !", _node.tokenErrorRef); return false; }

                    // One counter variable, built from RoutineSPVar_Suffix, tracks the GOSUB
                    // nesting depth across all GOSUB sites.
                    string routineSPVarName = string.Format(UserVariableNameFormat, RoutineSPVar_Suffix.ToLower().Trim());
                    // On the first GOSUB the counter and its storage array are set up once.
                    if (!RoutineSPVar_used)
                    {
                        RoutineSPVar_used = true;
                        VariablesIdentifiers.Add(routineSPVarName);
                        // Both lines are inserted at position 0, so the VAR line added second ends
                        // up first and the MOVE that zeroes the counter follows it, at the top of
                        // the main code.
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MOVE {0} {1}", routineSPVarName, 0)), MainCodeProgramName, true);
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("VAR {0}", routineSPVarName)), MainCodeProgramName, true);
                        ArrayIdentifiers.Add(new ReferencedString(_node.key, RoutineSPArray.ToLower().Trim()), RoutineSPArray_Size);
                    }
                    

                    string label_destination = _node.childs[1].key.text.Trim(':');
                    label_destination = string.Format(UserLabelNameFormat, label_destination);

                    bool rs_hasValue;
                    decimal rs_decimalValue;
                    string rs_var;

                    // ra is saved in the slot at the current depth before JAL overwrites it, so a
                    // subroutine that itself uses GOSUB does not lose the address it must return
                    // to.
                    foreach (ReferencedString line in Addresser.GenerateIdentifierAccess_WRITE(new ReferencedString(_node.key, string.Format("{0}[{1}]", RoutineSPArray, RoutineSPVar_Suffix)), "ra"))
                    {
                        IntermediateCodeAdd(new ReferencedString(_node.key, line.text), _node.functionScope);
                    }
                    
                    // The depth is raised before the jump and lowered after the return, so the
                    // saved slot is read back at the same depth it was written.
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {0} {0} 1", routineSPVarName)), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("JAL {0} #SUBROUTINE", label_destination)), _node.functionScope);
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {0} 1", routineSPVarName)), _node.functionScope);

                    // The same array slot is read back and moved into ra, restoring the caller's
                    // return address after the subroutine ends.
                    foreach (ReferencedString line in Addresser.GenerateIdentifierAccess_READ(new ReferencedString(_node.key, string.Format("{0}[{1}]", RoutineSPArray, RoutineSPVar_Suffix)), out rs_var, out rs_hasValue, out rs_decimalValue))
                    {
                        IntermediateCodeAdd(new ReferencedString(_node.key, line.text), _node.functionScope);
                    }
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MOVE ra {0}", rs_var)), _node.functionScope);
                    return true;
                }

                // FUNCTION-mipsFunction-(VALUE, ...)
                if (mipsFunctions.ContainsKey(functionName))
                {
                    int nbArguments = 0;
                    int nbOfArguments = mipsFunctions[functionName];

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    // Four children is name, "(", arguments, ")"; three children is accepted only
                    // for functions taking no arguments, such as rand().
                    if (_node.childs.Count == 4 || (_node.childs.Count == 3 && nbOfArguments == 0))
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            // Only VALUE children are counted, so separators inside the argument
                            // list do not count as arguments.
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take {1} arguments !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} arguments !", _node.tokenErrorRef, nbOfArguments); return false; }
                    
                    List<string> finalArguments = new List<string>();
                    foreach (ProgramNode arg in arguments)
                    {
                        // Constant arguments are written as normalized numbers; the others by
                        // their variable name.
                        if (arg.hasValue) finalArguments.Add(NormalizeToString(arg.decimalValue));
                        else if (arg.allocatedVariable != "") finalArguments.Add(arg.allocatedVariable);
                        else { newKey = arg.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not process argument {1} !", _node.tokenErrorRef, arg.tokenErrorRef); return false; }
                    }

                    string functionResult = GetNewAutoVarDeclared();
                    string argumentsLine = string.Join(" ", finalArguments);
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("{0} {1} {2}", functionName.ToUpper(), functionResult, argumentsLine)), _node.functionScope);
                    _node.allocatedVariable = functionResult;
                    return true;
                }

                // Same checks as the table functions, but the emitted opcode is the name without
                // "bit_", e.g. bit_sll(x, 2) becomes SLL Var5 uVar_x 2.
                if (mipsBitwiseFunctions.ContainsKey(functionName))
                {
                    string mipsFunctionName = functionName.Substring("bit_".Length);

                    int nbArguments = 0;
                    int nbOfArguments = mipsBitwiseFunctions[functionName];

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4 || (_node.childs.Count == 3 && nbOfArguments == 0))
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take {1} arguments !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} arguments !", _node.tokenErrorRef, nbOfArguments); return false; }

                    List<string> finalArguments = new List<string>();
                    foreach (ProgramNode arg in arguments)
                    {
                        if (arg.hasValue) finalArguments.Add(NormalizeToString(arg.decimalValue));
                        else if (arg.allocatedVariable != "") finalArguments.Add(arg.allocatedVariable);
                        else { newKey = arg.key; Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not process argument {1} !", _node.tokenErrorRef, arg.tokenErrorRef); return false; }
                    }

                    string functionResult = GetNewAutoVarDeclared();
                    string argumentsLine = string.Join(" ", finalArguments);
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("{0} {1} {2}", mipsFunctionName.ToUpper(), functionResult, argumentsLine)), _node.functionScope);
                    _node.allocatedVariable = functionResult;
                    return true;
                }

                // NOT(x): 1 when x is 0, otherwise 0.
                if (functionName == "not")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 1;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 1 argument !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    // A constant argument is folded at compile time, so NOT(5) becomes 0 with no
                    // line emitted.
                    if (arguments[0].hasValue)
                    {
                        decimal boolVal = (arguments[0].decimalValue == 0.0m) ? 1.0m : 0.0m;
                        _node.hasValue = true;
                        _node.decimalValue = boolVal;
                        return true;
                    }else if (arguments[0].allocatedVariable != "")
                    {
                        string functionResult = GetNewAutoVarDeclared();
                        // At run time SEQ sets the result to 1 exactly when the value equals 0.
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SEQ {0} {1} 0", functionResult, arguments[0].allocatedVariable)), _node.functionScope);
                        _node.allocatedVariable = functionResult;
                        return true;
                    }

                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify returned value !", _node.tokenErrorRef);
                    return false;
                }

                // YIELD() always emits a YIELD line and evaluates to the constant 1, so it can
                // stand in a loop condition such as WHILE YIELD().
                if (functionName == "yield")
                {
                    // FUNCTION-YIELD()
                    if (_node.childs.Count != 3) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 0 argument !", _node.tokenErrorRef); return false; }

                    IntermediateCodeAdd(new ReferencedString(_node.key, "YIELD"), _node.functionScope);
                    _node.hasValue = true;
                    _node.decimalValue = 1.0m;
                    return true;
                }
                // WAIT(t) emits SLEEP with the constant or variable t and, like YIELD, evaluates
                // to the constant 1.
                if (functionName == "wait")
                {
                    // FUNCTION-WAIT-(.5)
                    int nbArguments = 0;
                    int nbOfArguments = 1;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 1 argument !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (arguments[0].hasValue)
                    {
                        IntermediateCodeAdd(new ReferencedString(_node.key, "SLEEP " + NormalizeToString(arguments[0].decimalValue)), _node.functionScope);
                        _node.hasValue = true;
                        _node.decimalValue = 1.0m;
                        return true;
                    }
                    else if (arguments[0].allocatedVariable != "")
                    {
                        IntermediateCodeAdd(new ReferencedString(_node.key, "SLEEP " + arguments[0].allocatedVariable), _node.functionScope);
                        _node.hasValue = true;
                        _node.decimalValue = 1.0m;
                        return true;
                    }
                    
                    

                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify returned value !", _node.tokenErrorRef);
                    return false;
                }

                // FUNCTION-IIF-(boolCondition, valueIfTrue, valueIfFalse)
                if (functionName == "iif")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 3;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 3 arguments !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    // All constant: folded, e.g. IIF(1, 4, 7) gives 4 with no line emitted.
                    if (arguments[0].hasValue && arguments[1].hasValue && arguments[2].hasValue)
                    {
                        decimal boolVal = (arguments[0].decimalValue != 0.0m) ? arguments[1].decimalValue : arguments[2].decimalValue;
                        _node.hasValue = true;
                        _node.decimalValue = boolVal;
                        return true;
                    }
                    else
                    {
                        string valueIf = arguments[0].hasValue ? NormalizeToString(arguments[0].decimalValue) : arguments[0].allocatedVariable;
                        string valueIfTrue = arguments[1].hasValue ? NormalizeToString(arguments[1].decimalValue) : arguments[1].allocatedVariable;
                        string valueIfFalse = arguments[2].hasValue ? NormalizeToString(arguments[2].decimalValue) : arguments[2].allocatedVariable;

                        // A constant condition picks one operand's text without emitting code;
                        // that text can be a literal number and is passed on as allocatedVariable.
                        if (arguments[0].hasValue){
                            _node.allocatedVariable = (arguments[0].decimalValue != 0.0m) ? valueIfTrue : valueIfFalse;
                            return true;
                        }
                        else{
                            string functionResult = GetNewAutoVarDeclared();
                            // A run-time condition uses SELECT into a fresh auto variable, taking
                            // the true value when the condition is non-zero.
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SELECT {0} {1} {2} {3}", functionResult, valueIf, valueIfTrue, valueIfFalse)), _node.functionScope);
                            _node.allocatedVariable = functionResult;
                            return true;
                        }
                    }
                }

                // FUNCTION-INRANGE-(inValue, target, range)
                if (functionName == "inrange")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 3;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 3 arguments !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    ProgramNode target = arguments[1];
                    ProgramNode range = arguments[2];
                    ProgramNode inValue = arguments[0];

                    // All constant: folded. x 5, target 4, range 2 checks 2 ≤ 5 ≤ 6 and gives 1.
                    if (target.hasValue && range.hasValue && inValue.hasValue)
                    {
                        _node.hasValue = true;
                        // Result = ((abs(inValue - target) <= range) ? 1 : 0)
                        _node.decimalValue = (inValue.decimalValue <= target.decimalValue + range.decimalValue 
                            && inValue.decimalValue >= target.decimalValue - range.decimalValue
                            ? 1.0m : 0.0m);
                        // The folded value is also written into allocatedVariable as text, so a
                        // caller reading either field sees the same number.
                        _node.allocatedVariable = NormalizeToString(_node.decimalValue);
                        return true;
                    }
                    else if (target.hasValue && target.decimalValue == 0.0m)
                    {
                        // SAP's range is relative to the target, so a target of zero is checked as abs(inValue) <= range
                        string result = GetNewAutoVarDeclared();
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ABS {0} {1}", result, inValue.hasValue ? NormalizeToString(inValue.decimalValue) : inValue.allocatedVariable)), _node.functionScope);
                        // Target 0 and x -3, range 2: ABS gives 3, then SLE 3 ≤ 2 stores 0.
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SLE {0} {0} {1}", result, range.hasValue ? NormalizeToString(range.decimalValue) : range.allocatedVariable)), _node.functionScope);
                        _node.allocatedVariable = result;
                        return true;
                    }
                    else
                    {
                        // General case: SAP with the range divided by |target|. Target -4 and
                        // range 2 give a third operand of 0.5.
                        string target_AbsDistToZero = GetNewAutoVarDeclared();
                        decimal target_AbsDistToZero_Value = 0.0m;
                        if (target.hasValue) // target is a known value
                        {
                            // A constant target's absolute value is worked out now; the auto
                            // variable allocated above then goes unused.
                            target_AbsDistToZero_Value = (target.decimalValue < 0.0m) ? -target.decimalValue : target.decimalValue;
                        }
                        else
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ABS {0} {1}", target_AbsDistToZero, target.allocatedVariable)), _node.functionScope);
                        }

                        string range_Divide_target_AbsDistToZero = GetNewAutoVarDeclared();
                        decimal range_Divide_target_AbsDistToZero_Value = 0.0m;
                        if (target.hasValue && range.hasValue)
                        {
                            // Both constant: the division is done now. The target cannot be 0
                            // here, because a constant zero target took the branch above.
                            range_Divide_target_AbsDistToZero_Value = range.decimalValue / target_AbsDistToZero_Value;
                        }
                        else
                        {
                            string rangeValue = range.hasValue ? NormalizeToString(range.decimalValue) : range.allocatedVariable;
                            // A constant target enters the DIV as its absolute value written out,
                            // a run-time one as the variable filled by ABS.
                            string targetValue = target.hasValue ? NormalizeToString(target_AbsDistToZero_Value) : target_AbsDistToZero;

                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("DIV {0} {1} {2}", range_Divide_target_AbsDistToZero, rangeValue, targetValue)), _node.functionScope);
                        }

                        string result = GetNewAutoVarDeclared();
                        string inValueStr = inValue.hasValue ? NormalizeToString(inValue.decimalValue) : inValue.allocatedVariable;
                        string targetValueStr = target.hasValue ? NormalizeToString(target.decimalValue) : target.allocatedVariable;
                        string rangeStr = (target.hasValue && range.hasValue) ? NormalizeToString(range_Divide_target_AbsDistToZero_Value) : range_Divide_target_AbsDistToZero;
                        // The target operand keeps its sign; only the range scaling uses the
                        // absolute value.
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SAP {0} {1} {2} {3}", result, inValueStr, targetValueStr, rangeStr)), _node.functionScope);

                        _node.allocatedVariable = result;
                        return true;
                    }
                }

                // FUNCTION-LERPUNCLAMPED-(factor, a, b)
                if (functionName == "lerpunclamped")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 3;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 3 arguments !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (arguments[0].hasValue && arguments[1].hasValue && arguments[2].hasValue)
                    {
                        // All constant: f 0.5, a 2, b 6 gives 0.5 * 4 + 2 = 4.
                        decimal lerpResult = arguments[0].decimalValue * (arguments[2].decimalValue - arguments[1].decimalValue) + arguments[1].decimalValue;
                        _node.hasValue = true;
                        _node.decimalValue = lerpResult;
                        return true;
                    }
                    else
                    {
                        string factorValue = arguments[0].hasValue ? NormalizeToString(arguments[0].decimalValue) : arguments[0].allocatedVariable;
                        string aValue = arguments[1].hasValue ? NormalizeToString(arguments[1].decimalValue) : arguments[1].allocatedVariable;
                        string bValue = arguments[2].hasValue ? NormalizeToString(arguments[2].decimalValue) : arguments[2].allocatedVariable;

                        if (arguments[0].hasValue){

                            // A constant factor of exactly 0 or 1 returns a or b as is, with no
                            // lines emitted.
                            if (arguments[0].decimalValue == 0){
                                _node.allocatedVariable = aValue;
                                return true;
                            }else if (arguments[0].decimalValue == 1){
                                _node.allocatedVariable = bValue;
                                return true;
                            }
                        }

                        string result = GetNewAutoVarDeclared();
                        // When a is the constant 0 the formula reduces to b * f, one MUL line.
                        if (arguments[1].hasValue && arguments[1].decimalValue == 0){
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MUL {0} {1} {2}", result, bValue, factorValue)), _node.functionScope);
                        }else{
                            // The result variable also holds b - a before the multiply, which
                            // saves an auto variable; when a and b are constants the difference is
                            // written as a number instead.
                            string subResult = result;
                            if (arguments[1].hasValue && arguments[2].hasValue)
                            {
                                subResult = NormalizeToString(arguments[2].decimalValue - arguments[1].decimalValue);
                            }
                            else
                            {
                                IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {1} {2}", subResult, bValue, aValue)), _node.functionScope);
                            }

                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MUL {0} {1} {2}", result, subResult, factorValue)), _node.functionScope);
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {0} {0} {1}", result, aValue)), _node.functionScope);
                        }
                        _node.allocatedVariable = result;
                        return true;
                    }
                }

                // FUNCTION-LERP-(factor, a, b)
                if (functionName == "lerp")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 3;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 3 arguments !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (arguments[0].hasValue && arguments[1].hasValue && arguments[2].hasValue)
                    {
                        
                        decimal factor = arguments[0].decimalValue;
                        // The constant factor is limited before folding: f 2, a 2, b 6 gives 1 * 4
                        // + 2 = 6, not 10.
                        if (factor > 1.0m) factor = 1.0m;
                        if (factor < 0.0m) factor = 0.0m;
                        decimal lerpResult = factor * (arguments[2].decimalValue - arguments[1].decimalValue) + arguments[1].decimalValue;
                        _node.hasValue = true;
                        _node.decimalValue = lerpResult;
                        return true;
                    }
                    else
                    {
                        string factorValue = arguments[0].hasValue ? NormalizeToString(arguments[0].decimalValue) : arguments[0].allocatedVariable;
                        string aValue = arguments[1].hasValue ? NormalizeToString(arguments[1].decimalValue) : arguments[1].allocatedVariable;
                        string bValue = arguments[2].hasValue ? NormalizeToString(arguments[2].decimalValue) : arguments[2].allocatedVariable;

                        if (arguments[0].hasValue){

                            // A constant factor at or beyond either bound gives a or b directly,
                            // with no lines emitted.
                            if (arguments[0].decimalValue <= 0){
                                _node.allocatedVariable = aValue;
                                return true;
                            }else if (arguments[0].decimalValue >= 1){
                                _node.allocatedVariable = bValue;
                                return true;
                            }
                        }

                        string result = GetNewAutoVarDeclared();
                        // Allocated in every case; a constant factor replaces the name with the
                        // limited number as text, so no instruction writes it.
                        string clampedFactor = GetNewAutoVarDeclared();
                        bool aIsZero = (arguments[1].hasValue && arguments[1].decimalValue == 0);

                        if (arguments[0].hasValue){
                            decimal factor = arguments[0].decimalValue;
                            if (factor > 1.0m) factor = 1.0m;
                            if (factor < 0.0m) factor = 0.0m;
                            clampedFactor = NormalizeToString(factor);
                        }else
                        {
                            // At run time MIN then MAX limits the factor: 1.7 becomes 1, -0.3
                            // becomes 0.
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MIN {0} {1} 1", clampedFactor, factorValue)), _node.functionScope);
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MAX {0} {0} 0", clampedFactor)), _node.functionScope);
                        }

                        if (aIsZero){
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MUL {0} {1} {2}", result, bValue, clampedFactor)), _node.functionScope);
                        }else{
                            string subResult = result;
                            if (arguments[1].hasValue && arguments[2].hasValue)
                            {
                                subResult = NormalizeToString(arguments[2].decimalValue - arguments[1].decimalValue);
                            }
                            else
                            {
                                IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {1} {2}", subResult, bValue, aValue)), _node.functionScope);
                            }

                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MUL {0} {1} {2}", result, subResult, clampedFactor)), _node.functionScope);
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {0} {0} {1}", result, aValue)), _node.functionScope);
                        }

                        _node.allocatedVariable = result;
                        return true;
                    }
                }

                // FUNCTION-INVERSELERP-(inValue, a, b)
                if (functionName == "inverselerp")
                {
                    int nbArguments = 0;
                    int nbOfArguments = 3;

                    // Check arguments
                    List<ProgramNode> arguments = new List<ProgramNode>();
                    if (_node.childs.Count == 4)
                    {
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                            {
                                if (!TranslateNodesRecursively(arg, _node.functionScope)) return false;
                                arguments.Add(arg);
                                nbArguments++;
                            }
                        }
                    }
                    else { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take 3 arguments !", _node.tokenErrorRef); return false; }

                    if (nbArguments != nbOfArguments) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' must take exactly {1} argument !", _node.tokenErrorRef, nbOfArguments); return false; }

                    if (arguments[0].hasValue && arguments[1].hasValue && arguments[2].hasValue)
                    {
                        // All constant: x 3, a 2, b 6 gives (3 - 2) / (6 - 2) = 0.25.
                        decimal result = (arguments[0].decimalValue - arguments[1].decimalValue) / (arguments[2].decimalValue - arguments[1].decimalValue);
                        _node.hasValue = true;
                        _node.decimalValue = result;
                        return true;
                    }
                    else
                    {
                        string inValue = arguments[0].hasValue ? NormalizeToString(arguments[0].decimalValue) : arguments[0].allocatedVariable;
                        string aValue = arguments[1].hasValue ? NormalizeToString(arguments[1].decimalValue) : arguments[1].allocatedVariable;
                        string bValue = arguments[2].hasValue ? NormalizeToString(arguments[2].decimalValue) : arguments[2].allocatedVariable;

                        string result = GetNewAutoVarDeclared();
                        string bMinusA = GetNewAutoVarDeclared();
                        // When a is the constant 0 the formula reduces to x / b, one DIV line.
                        if (arguments[1].hasValue && arguments[1].decimalValue == 0){
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("DIV {0} {1} {2}", result, inValue, bValue)), _node.functionScope);
                        }else{
                            // b - a is written as a number when both are constants; otherwise it
                            // is computed into its own auto variable.
                            string subResult = bMinusA;
                            if (arguments[1].hasValue && arguments[2].hasValue)
                            {
                                subResult = NormalizeToString(arguments[2].decimalValue - arguments[1].decimalValue);
                            }
                            else
                            {
                                IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {1} {2}", subResult, bValue, aValue)), _node.functionScope);
                            }

                            // x - a is computed into the result first and then divided in place by
                            // b - a.
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {1} {2}", result, inValue, aValue)), _node.functionScope);
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("DIV {0} {0} {1}", result, subResult)), _node.functionScope);
                        }
                        _node.allocatedVariable = result;
                        return true;
                    }
                }


                // FUNCTION-CALL-(VALUE, ...)
                if (_node.childs.Count == 3 || _node.childs.Count == 4)
                {
                    // Calls are only allowed from main, so a function cannot call another function
                    // or itself.
                    if (_node.functionScope != MainCodeProgramName){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' cannot be called from inside another function !", _node.tokenErrorRef); return false; }

                    // Space-separated names of the arguments held in variables; it is appended as
                    // extra operands to every setup line and to the JAL.
                    string finalRegs = "";
                    if (_node.childs.Count == 4)
                    {
                        // Load all variables values
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE && !TranslateNodesRecursively(arg, _node.functionScope)) return false;
                        }

                        // Get final variables
                        foreach (ProgramNode arg in _node.childs[2].childs)
                        {
                            if (arg.grammarType == Parser.GRAMMARTYPE.VALUE && arg.allocatedVariable != "")
                            {
                                finalRegs += " " + arg.allocatedVariable;
                            }
                        }
                        finalRegs = finalRegs.Trim();

                        
                        if (useLegacyStack){
                            // sp is reset to 0 so the PUSHes fill the slots from the bottom, where
                            // the callee expects them after setting sp to the argument count.
                            IntermediateCodeAdd(new ReferencedString(_node.key, "MOVE sp 0 " + finalRegs), _node.functionScope);

                            // push each value
                            foreach (ProgramNode arg in _node.childs[2].childs)
                            {
                                if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                                {
                                    if (arg.hasValue || arg.allocatedVariable != ""){
                                        string value = arg.hasValue ? NormalizeToString(arg.decimalValue) : arg.allocatedVariable;
                                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("PUSH {0} {1}", value, finalRegs)), _node.functionScope);
                                    }
                                    else
                                    {
                                        newKey = arg.key;
                                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has an argument without value ('{1}') !", _node.tokenErrorRef, arg.text);
                                    }
                                }
                            }
                        }else
                        {
                            // i counts only the arguments actually passed, so slot numbers match
                            // the callee's GET order.
                            int i = 0;
                            foreach (ProgramNode arg in _node.childs[2].childs)
                            {
                                if (arg.grammarType == Parser.GRAMMARTYPE.VALUE)
                                {
                                    if (arg.hasValue || arg.allocatedVariable != "")
                                    {
                                        string value = arg.hasValue ? NormalizeToString(arg.decimalValue) : arg.allocatedVariable;
                                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("PUT db {0} {1} {2}", i, value, finalRegs)), _node.functionScope);
                                        i++;
                                    }
                                    else
                                    {
                                        newKey = arg.key;
                                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has an argument without value ('{1}') !", _node.tokenErrorRef, arg.text);
                                    }
                                }
                            }
                        }
                        
                    }

                    // JAL stores the return address in ra, which the callee's J ra uses; the
                    // result is read from the function's result variable afterwards.
                    IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("JAL {0} {1}", functionName, finalRegs)), _node.functionScope);
                    _node.allocatedVariable = string.Format(UserVariableNameFormat, functionName + "_result");
                    return true;
                }

                // Reached when a name matches nothing above and the child count is not 3 or 4.
                Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' format and name not recognized !", _node.childs[0].key);
                return false;
            });

            // An operand, or an additive or comparison expression; a constant result is kept as a
            // value and a run-time one as the name of a variable.
            dico.Add("VALUE", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                if (_node.childs.Count == 0){ Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.tokenErrorRef); return false; }
                // One child: the result is passed up unchanged, keeping a constant as a constant.
                if (_node.childs.Count == 1)
                {
                    // VALUE-VARIABLE
                    if (!TranslateNodesRecursively(_node.childs[0], _node.functionScope)) return false;
                    if (_node.childs[0].hasValue)
                    {
                        _node.hasValue = true;
                        _node.decimalValue = _node.childs[0].decimalValue;
                        return true;
                    }else if (_node.childs[0].allocatedVariable != "")
                    {
                        _node.allocatedVariable = _node.childs[0].allocatedVariable;
                        return true;
                    }
                    newKey = _node.childs[0].key;
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                    return false;
                }
                // Three children: left operand, operator token, right operand. Both sides are
                // translated first, so their lines come before this operation's line.
                if (_node.childs.Count == 3)
                {
                    // VALUE-VALUE-TOKEN_OPERATOR-VALUE
                    if (!TranslateNodesRecursively(_node.childs[0], _node.functionScope)) return false;
                    if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope)) return false;

                    string varName = "";
                    // A result variable is only needed when at least one side is not a constant;
                    // fully constant operations fold without using a name.
                    if (!_node.childs[0].hasValue || !_node.childs[2].hasValue)
                    {
                        varName = GetNewAutoVarDeclared();
                    }

                    // The operator is matched by exact text; any other text falls through to the
                    // error at the end of this branch.
                    string operation = _node.childs[1].key.text;

                    if (operation == "+")
                    {
                        // Constant sides fold now, e.g. 2 + 3 becomes 5; otherwise one ADD line
                        // writes into the auto variable.
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue + _node.childs[2].decimalValue;
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("ADD {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "-")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue - _node.childs[2].decimalValue;
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "||")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            // Folding gives 1 when either side is non-zero, e.g. 0 || 7 is 1; at
                            // run time the OR instruction is used.
                            _node.decimalValue = (_node.childs[0].decimalValue != 0.0m || _node.childs[2].decimalValue != 0.0m) ? 1.0m : 0.0m;
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("OR {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "<")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            // Comparisons fold to 1 or 0, e.g. 3 < 5 gives 1; at run time the
                            // matching set-instruction writes 1 or 0.
                            _node.decimalValue = (_node.childs[0].decimalValue < _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SLT {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "<=")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = (_node.childs[0].decimalValue <= _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SLE {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "==")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = (_node.childs[0].decimalValue == _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SEQ {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == ">=")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = (_node.childs[0].decimalValue >= _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SGE {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == ">")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = (_node.childs[0].decimalValue > _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SGT {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }
                    else if (operation == "!=")
                    {
                        if (_node.childs[0].hasValue && _node.childs[2].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = (_node.childs[0].decimalValue != _node.childs[2].decimalValue ? 1.0m : 0.0m);
                            return true;
                        }
                        else
                        {
                            string finalValueL = _node.childs[0].hasValue ? NormalizeToString(_node.childs[0].decimalValue) : _node.childs[0].allocatedVariable;
                            string finalValueR = _node.childs[2].hasValue ? NormalizeToString(_node.childs[2].decimalValue) : _node.childs[2].allocatedVariable;
                            if (finalValueL == "" || finalValueR == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SNE {0} {1} {2}", varName, finalValueL, finalValueR)), _node.functionScope);
                            _node.allocatedVariable = varName;
                            return true;
                        }
                    }

                    // An operator outside the list above ends here.
                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                    return false;
                }
                
                Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' format and name not recognized !", _node.childs[0].key);
                return false;
            });

            // Parenthesised and higher-priority expressions: * and / and &&.
            dico.Add("EXPRESSION", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                if (_node.childs.Count == 0) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.tokenErrorRef); return false; }

                // Operand children are translated first; operator tokens and parentheses are
                // skipped by the type check.
                foreach (ProgramNode childnode in _node.childs)
                {
                    if (childnode.grammarType == Parser.GRAMMARTYPE.VALUE
                        || childnode.grammarType == Parser.GRAMMARTYPE.VARIABLE
                        || childnode.grammarType == Parser.GRAMMARTYPE.FUNCTION
                        || childnode.grammarType == Parser.GRAMMARTYPE.EXPRESSION)
                    {
                        if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                    }
                }

                // Three children with a VALUE in the middle is a parenthesised value, "(" value
                // ")", whose result is passed up unchanged.
                if (_node.childs.Count == 3 && _node.childs[1].grammarType == Parser.GRAMMARTYPE.VALUE)
                {
                    // LeftOperator (RightOperator) => VALUE { VALUE } VALUE
                    if (_node.childs[1].hasValue)
                    {
                        _node.hasValue = true;
                        _node.decimalValue = _node.childs[1].decimalValue;
                        return true;
                    }
                    else if (_node.childs[1].allocatedVariable != "")
                    {
                        _node.allocatedVariable = _node.childs[1].allocatedVariable;
                        return true;
                    }

                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                    return false;
                }

                // A lone function call or variable passes its result up.
                if (_node.childs.Count == 1)
                {
                    // LeftOperator (RightOperator) => (FUNCTION) => VARIABLE, FUNCTION => VALUE
                    if (_node.childs[0].grammarType == Parser.GRAMMARTYPE.FUNCTION
                        || _node.childs[0].grammarType == Parser.GRAMMARTYPE.VARIABLE)
                    {
                        if (_node.childs[0].hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue;
                            return true;
                        }
                        else if (_node.childs[0].allocatedVariable != "")
                        {
                            _node.allocatedVariable = _node.childs[0].allocatedVariable;
                            return true;
                        }

                        Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                        return false;
                    }
                }

                ProgramNode valueL = null, valueR = null;
                string operation_prio = "";
                // VALUE - PRIO_OP - VALUE
                if (_node.childs.Count == 3 && _node.childs[1].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_PRIO)
                {
                    // Three children with a priority operator in the middle: left op right.
                    valueL = _node.childs[0];
                    operation_prio = _node.childs[1].key.text;
                    valueR = _node.childs[2];
                }
                // VALUE OP_PRIO VALUE - OP_NOT_PRIO - VALUE
                if (_node.childs.Count == 5 && _node.childs[3].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_PRIO)
                {
                    // Five children with a priority operator at index 3: the operands are taken
                    // from indexes 1 and 4.
                    valueL = _node.childs[1];
                    operation_prio = _node.childs[3].key.text;
                    valueR = _node.childs[4];
                }

                if (valueL != null && valueR != null)
                {
                    string newVariable = "";
                    // As with VALUE, a result variable is only allocated when some operand is not
                    // a constant.
                    if (!valueL.hasValue || !valueR.hasValue)
                    {
                        newVariable = GetNewAutoVarDeclared();
                    }
                    string lValue = valueL.hasValue ? NormalizeToString(valueL.decimalValue) : valueL.allocatedVariable;
                    string rValue = valueR.hasValue ? NormalizeToString(valueR.decimalValue) : valueR.allocatedVariable;
                    if (lValue == "" || rValue == "") { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify one of the values to process !", _node.tokenErrorRef); return false; }

                    if (operation_prio == "*")
                    {
                        // Constant operands fold, e.g. 4 * 2.5 becomes 10; otherwise one MUL line
                        // is emitted.
                        if (valueL.hasValue && valueR.hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = valueL.decimalValue * valueR.decimalValue;
                            return true;
                        }
                        else
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("MUL {0} {1} {2}", newVariable, lValue, rValue)), _node.functionScope);
                            _node.allocatedVariable = newVariable;
                            return true;
                        }
                    }
                    else if (operation_prio == "/")
                    {
                        if (valueL.hasValue && valueR.hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = valueL.decimalValue / valueR.decimalValue;
                            return true;
                        }
                        else
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("DIV {0} {1} {2}", newVariable, lValue, rValue)), _node.functionScope);
                            _node.allocatedVariable = newVariable;
                            return true;
                        }

                    }
                    else if (operation_prio == "&&")
                    {
                        if (valueL.hasValue && valueR.hasValue)
                        {
                            _node.hasValue = true;
                            // Folding gives 1 only when both sides are non-zero, e.g. 2 && 0 is 0;
                            // at run time the AND instruction is used.
                            _node.decimalValue = (valueL.decimalValue != 0.0m && valueR.decimalValue != 0.0m) ? 1.0m : 0.0m;
                            return true;
                        }
                        else
                        {
                            IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("AND {0} {1} {2}", newVariable, lValue, rValue)), _node.functionScope);
                            _node.allocatedVariable = newVariable;
                            return true;
                        }

                    }

                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                    return false;
                }

                Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' format and name not recognized !", _node.childs[0].key);
                return false;
            });

            // A leaf operand: a number, optionally with a unit or a minus sign, a bool, a string,
            // or an identifier read through the Addresser.
            dico.Add("VARIABLE", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                if (_node.childs.Count == 0) { Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' has no identifier !", _node.tokenErrorRef); return false; }

                // Literal token children must translate to a constant; a literal that fails to
                // parse stops the translation here.
                foreach (ProgramNode childnode in _node.childs)
                {
                    if (childnode.grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE || childnode.grammarType == Parser.GRAMMARTYPE.TOKEN_BOOL || childnode.grammarType == Parser.GRAMMARTYPE.TOKEN_STRING)
                    {
                        if (!TranslateNodesRecursively(childnode, _node.functionScope)) return false;
                        if (!childnode.hasValue) { newKey = childnode.key; Code_LogWarningFormat(ref newKey, "Translator: Expression '{0}' must be a value !", childnode.tokenErrorRef); return false; }
                    }
                }

                // A minus sign followed by an operand. When that operand is a number, the sign
                // goes into the number's text so the unit conversion applies to the signed value.
                if (_node.childs.Count == 2 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_LESS && _node.childs[1].grammarType == Parser.GRAMMARTYPE.VARIABLE)
                {
                    // NEGATIVE NUMBER

                    ProgramNode childValue = null;
                    ProgramNode childUnit = null;

                    if (_node.childs[1].childs.Count == 2 && _node.childs[1].childs[1].grammarType.ToString().StartsWith("NODE_UNIT_")){
                        if (_node.childs[1].childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE){
                            childValue = _node.childs[1].childs[0];
                        }
                        childUnit = _node.childs[1].childs[1];
                    }
                    if (_node.childs[1].childs.Count == 1 && _node.childs[1].childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE){
                        childValue = _node.childs[1].childs[0];
                    }

                    if (childValue != null){
                        // Joining the sign before the unit conversion makes "-5 C" become -5 +
                        // 273.15 = 268.15, not -(5 + 273.15). The token's text is changed in
                        // place.
                        childValue.key.text = "-" + childValue.key.text;
                        childValue.tokenErrorRef = "-" + childValue.tokenErrorRef;

                        // A new VARIABLE node wraps the signed number and its unit, if any, and is
                        // translated like a plain number.
                        ProgramNode fakeAssignation = new ProgramNode(childValue.text, childValue.key, Parser.GRAMMARTYPE.VARIABLE);
                        fakeAssignation.tokenErrorRef = childValue.tokenErrorRef;
                        fakeAssignation.sourceLine = childValue.sourceLine;
                        fakeAssignation.tokenPosition = childValue.tokenPosition;
                        fakeAssignation.childs.Add(childValue);
                        if (childUnit != null){
                            fakeAssignation.childs.Add(childUnit);
                            fakeAssignation.text = fakeAssignation.text + childUnit.text;
                            fakeAssignation.tokenErrorRef = fakeAssignation.tokenErrorRef + childUnit.tokenErrorRef;
                        }
                        if (!TranslateNodesRecursively(fakeAssignation, _node.functionScope)) return false;
                        if (fakeAssignation.hasValue)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = fakeAssignation.decimalValue;
                            return true;
                        }
                    }

                    // The operand is not a plain number, so it is translated normally and negated
                    // at run time with a SUB0 line into a fresh auto variable.
                    if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope)) return false;

                    if (_node.childs[1].allocatedVariable != "")
                    {
                        string newVariable = GetNewAutoVarDeclared();
                        string val = _node.childs[1].allocatedVariable;
                        if (val == "") { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Expression '{0}' could not identify the values to process !", _node.tokenErrorRef); return false; }
                        IntermediateCodeAdd(new ReferencedString(_node.key, string.Format("SUB0 {0} 0 {1}", newVariable, val)), _node.functionScope);
                        _node.allocatedVariable = newVariable;
                        return true;
                    }

                    Code_LogWarningFormat(ref newKey, "Translator: Function '{0}' could not identify or process a value !", _node.tokenErrorRef);
                    return false;
                }
                // A number followed by a unit token: converted to Kelvin, kilopascals or a ratio
                // as a constant.
                if (_node.childs.Count == 2 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE
                    && _node.childs[1].grammarType.ToString().StartsWith("NODE_UNIT_"))
                {
                    // VALUE-UNIT

                    // convert value to Kelvin / KPa / ratio
                    _node.hasValue = true;
                    _node.decimalValue = _node.childs[0].decimalValue;
                    string token_unit = _node.childs[1].key.ToLower().Trim();

                    decimal multiply = 1.0m;
                    decimal add = 0.0m;
                    // 25 C gives 25 + 273.15 = 298.15; 500 pa gives 0.5; 2 mpa gives 2000; 50 %
                    // gives 0.5; k and kpa leave the number unchanged. Any other unit is rejected.
                    if (token_unit == "c"){ add = 273.15m; }
                    else if (token_unit == "k") { add = 0.0m; }
                    else if (token_unit == "kpa") { multiply = 1.0m; }
                    else if (token_unit == "pa") { multiply = 0.001m; }
                    else if (token_unit == "mpa") { multiply = 1000.0m; }
                    else if (token_unit == "%") { multiply = 0.01m; }
                    else { newKey = _node.childs[1].key; Code_LogWarningFormat(ref newKey, "Translator: Expression '{0}' conains an undefined unit '{1}' !", _node.tokenErrorRef, _node.childs[1].text); return false; }

                    // Multiplies first, then adds, so only the Celsius offset is added and the
                    // pressure and percent factors only multiply.
                    _node.decimalValue = _node.decimalValue * multiply + add;
                    return true;
                }
                else if (_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE)
                {
                    _node.hasValue = true;
                    _node.decimalValue = _node.childs[0].decimalValue;
                    return true;
                }else if (_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_BOOL)
                {
                    _node.hasValue = true;
                    _node.decimalValue = _node.childs[0].decimalValue;
                    return true;
                }else if (_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_STRING)
                {
                    _node.hasValue = true;
                    _node.decimalValue = _node.childs[0].decimalValue;
                    return true;
                }
                else if (_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                {
                    // An identifier is read through the Addresser, which returns the lines needed
                    // to read it and tells whether it resolved to a known constant.
                    string value;
                    bool hVal;
                    decimal dVal;
                    foreach (ReferencedString line in Addresser.GenerateIdentifierAccess_READ(_node.childs[0].key, out value, out hVal, out dVal))
                    {
                        // Each read line is rewrapped with this node's reference, so errors point
                        // at this use of the identifier.
                        IntermediateCodeAdd(new ReferencedString(_node.key, line.text), _node.functionScope);
                    }
                    // A constant identifier folds like a literal; any other read leaves the result
                    // in the variable named by the Addresser.
                    if (hVal) { _node.hasValue = true; _node.decimalValue = dVal; }
                    else _node.allocatedVariable = value;

                    return true;
                }

                Code_LogWarningFormat(ref newKey, "Translator: Unable to found Value or Variable '{0}' (of type {1}) !", _node.childs[0].key, _node.childs[0].grammarType.ToString());
                return false;
            });

            dico.Add("TOKEN_VALUE", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                decimal returnVal = 0.0m;
                // The whole token text, trimmed, must parse; "12.5" and "-3" work, while text
                // carrying a unit or an exponent does not.
                if (decimal.TryParse(_node.key.text.Trim(), NUMBER_STYLE, NUMBER_CULTURE, out returnVal))
                {
                    _node.hasValue = true;
                    _node.decimalValue = returnVal;
                    return true;
                }
                Code_LogWarningFormat(ref newKey, "Translator: Impossible to parse value '{0}'. Expected a value (ex: 123.45) !", _node.tokenErrorRef);
                return false;
            });

            dico.Add("TOKEN_BOOL", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                // Case-insensitive: "TRUE" and "true" both give 1, "false" gives 0; other text
                // fails.
                if (_node.key.ToLower().Trim() == "true")
                {
                    _node.hasValue = true;
                    _node.decimalValue = 1.0m;
                    return true;
                }
                else if (_node.key.ToLower().Trim() == "false")
                {
                    _node.hasValue = true;
                    _node.decimalValue = 0.0m;
                    return true;
                }
                Code_LogWarningFormat(ref newKey, "Translator: Impossible to parse value '{0}'. Expected a Bool (true-false) !", _node.tokenErrorRef);
                return false;
            });

            dico.Add("TOKEN_STRING", delegate (ProgramNode _node)
            {
                ReferencedString newKey = _node.key;
                // The first and last characters are the quotes around the string and are cut off
                // before hashing.
                string content = _node.key.text.Substring(1, _node.key.text.Length - 2);
                // Hasher.Hash returns the hash as text, which is parsed back into a decimal so the
                // string can be used as a number.
                content = Hasher.Hash(content);

                decimal returnVal = 0.0m;
                if (decimal.TryParse(content, NUMBER_STYLE, NUMBER_CULTURE, out returnVal))
                {
                    _node.hasValue = true;
                    _node.decimalValue = returnVal;
                    return true;
                }
                Code_LogWarningFormat(ref newKey, "Translator: Impossible to generate HASH for value '{0}'. Expected a value (ex: 123.45) !", content);
                return false;
            });
        }

        /// <summary>
        /// Translates a parsed NODE structure from Compiler.Parser into a Intermediate Language (IL) code to be executed by the target IC10
        /// </summary>
        /// <param name="_input">The root node to process</param>
        /// <param name="_result">The expression instructions in IL code</param>
        /// <returns>True if successfully converted</returns>
        public static bool TranslateNodes(ProgramNode _input, out List<ReferencedString> _result)
        {
            // RESETS

            LabelIdentifiers.Clear();
            // Identifier tables are cleared before seeding, so names from an earlier run cannot
            // collide with this one.
            VariablesIdentifiers.Clear();
            ConstantsIdentifiers.Clear();

            // The default color names are copied in as constants on every run, each with an empty
            // source reference.
            ReferencedString emptyReference = new ReferencedString("");
            foreach (KeyValuePair<string, string> constant in DefaultConstantsIdentifiers)
            {
                ConstantsIdentifiers.Add(new ReferencedString(emptyReference, constant.Key), constant.Value);
            }
            ProtectedConstantsIdentifiers.Clear();

            ArrayIdentifiers.Clear();
            // This storage is registered on every run, before any user arrays, so its offsets come
            // first in the DEFINE lines.
            ArrayIdentifiers.Add(new ReferencedString("function_calls"), 5); // 5 nested calls max


            // GOSUB sets these on first use in a run; resetting them here makes the next run set
            // up its return-address storage again.
            RoutineSPVar_used = false;
            RoutineSPVar_returnDone = false;

            // New lists are created instead of clearing the old ones, so a list returned by an
            // earlier run keeps its contents.
            MainIntermediateCode = new List<ReferencedString>();
            FunctionsIntermediateCode = new Dictionary<string, List<ReferencedString>>();


            // Clear and fill the global variables/labels lists
            Addresser.ResetAliases();
            // Initialization must follow the resets: it rebuilds the handler table and re-reads
            // the meta settings every handler relies on.
            initializeTranslations();

            // The root is translated under the main scope; a false result gives back an empty
            // list, discarding anything emitted so far.
            if (!TranslateNodesRecursively(_input, MainCodeProgramName))
            {
                _result = new List<ReferencedString>();
                return false;
            }

            if (LOG_ENABLED) ShowResultCodeInDebug();

            // Only the main code is returned; each function's lines stay available through
            // GetFunctionCode under its lower-cased name.
            _result = GetFunctionCode(MainCodeProgramName);
            return true;
        }

        /// <summary>
        /// Prints the main code and then each function's code, each line with its source line
        /// reference.
        /// </summary>
        private static void ShowResultCodeInDebug()
        {
            foreach (ReferencedString line in MainIntermediateCode)
            {
                ErrorMessages.App_LogFormat("{0} : {1}", line.lineRef, line.text);
            }

            foreach (KeyValuePair<string, List<ReferencedString>> pair in FunctionsIntermediateCode)
            {
                foreach (ReferencedString line in pair.Value)
                {
                    ErrorMessages.App_LogFormat("{0} : {1}", line.lineRef, line.text);
                }
            }
        }


        /// <summary>
        /// Main returns the live list of the last run; an unknown name returns a new empty list
        /// instead of null.
        /// </summary>
        public static List<ReferencedString> GetFunctionCode(string _functionName)
        {
            if (_functionName == MainCodeProgramName) return MainIntermediateCode;
            List<ReferencedString> result;
            if (FunctionsIntermediateCode.TryGetValue(_functionName, out result))
            {
                return result;
            }
            return new List<ReferencedString>();
        }


        /// <summary>
        /// Dispatches one node to its handler. A null node returns false without logging anything.
        /// </summary>
        private static bool TranslateNodesRecursively(ProgramNode _input, string _programName)
        {
            if (_input == null) return false;
            // The scope is stored lower-cased on the node, so handlers writing with
            // _node.functionScope always use the same key for one function.
            _input.functionScope = _programName.ToLower().Trim();
            // A match on the node's text comes first; for example a node whose text names a
            // handler key is sent there whatever its grammar type.
            if (_input.text.Length > 0)
            {
                foreach (KeyValuePair<string, Translator.Translate> pair in dico)
                {
                    if (pair.Key.ToLower() == _input.text.Trim().ToLower())
                    {
                        return pair.Value(_input);
                    }
                }
                // at this point it can be an unrecognized KEY text - still should try to understand type !
            }
            // Without a text match the grammar type name is tried, e.g. a node of type TOKEN_VALUE
            // goes to the TOKEN_VALUE handler.
            foreach (KeyValuePair<string, Translator.Translate> pair in dico)
            {
                if (pair.Key.ToLower() == _input.grammarType.ToString().ToLower())
                {
                    return pair.Value(_input);
                }
            }

            ReferencedString _error = _input.key;
            // This is the only failure in the translator logged as an error and not as a warning.
            Code_LogErrorFormat(ref _error, "Translator: No translation found for node of type {0} : '{1}'.", _input.grammarType.ToString(), _input.tokenErrorRef);
            return false;
        }


        /// <summary>
        /// Appends a line to the main list or to a function's list, or puts it at the start when
        /// _addAtBegining is set.
        /// </summary>
        private static void IntermediateCodeAdd(ReferencedString _code, string _programName, bool _addAtBegining = false)
        {
            // Only this comparison trims and lower-cases the scope; the function dictionary is
            // keyed by the name as passed.
            if (_programName.ToLower().Trim() == MainCodeProgramName)
            {
                if (_addAtBegining) MainIntermediateCode.Insert(0, _code);
                else MainIntermediateCode.Add(_code);
            }
            else
            {
                List<ReferencedString> functionIL_AST = null;
                // A function's list is created on its first line, which is how a function name
                // becomes known to the duplicate check.
                if (!FunctionsIntermediateCode.TryGetValue(_programName, out functionIL_AST))
                {
                    functionIL_AST = new List<ReferencedString>();
                    FunctionsIntermediateCode.Add(_programName, functionIL_AST);
                }
                if (_addAtBegining) functionIL_AST.Insert(0, _code);
                else functionIL_AST.Add(_code);
            }
        }



        /// <summary>
        /// Names are "Var" plus the size of VariablesIdentifiers, which holds user and auto names
        /// alike: after uVar_x and Var0 the next is Var2. The list only grows during a run, so each
        /// call gives a new name.
        /// </summary>
        public static string GetNewAutoVarDeclared()
        {
            string result = string.Format(AutoVariableNameFormat, VariablesIdentifiers.Count);
            VariablesIdentifiers.Add(result);
            return result;
        }

        /// <summary>
        /// True for any name already known in any table, and also for reserved words, so reserved
        /// names are refused as if taken.
        /// </summary>
        public static bool isVariableUsed(ref ReferencedString _errorRef, string _variableName)
        {
            return GetVariableType(ref _errorRef, _variableName) != VariableType.UNDEFINED;
        }

        /// <summary>
        /// Strips one naming prefix of each kind in turn, so "uVar_for" becomes "for" and
        /// "Lab3_end" becomes "3_end", then checks the stripped name against reserved words.
        /// </summary>
        public static VariableType GetVariableType(ref ReferencedString _errorRef, string _variableName, bool _showReservedWarning = true)
        {
            string newVariableName = _variableName;
            // The prefix is the format with its placeholders removed, "Lab" here; the checks below
            // build theirs the same way, so changing a format changes what is stripped.
            if (newVariableName.StartsWith(AutoLabelNameFormat.Replace("{0}", "").Replace("{1}", "")))
            {
                newVariableName = newVariableName.Substring(AutoLabelNameFormat.Replace("{0}", "").Replace("{1}", "").Length);
            }
            if (newVariableName.StartsWith(UserLabelNameFormat.Replace("{0}", "")))
            {
                newVariableName = newVariableName.Substring(UserLabelNameFormat.Replace("{0}", "").Length);
            }
            if (newVariableName.StartsWith(AutoVariableNameFormat.Replace("{0}", "")))
            {
                newVariableName = newVariableName.Substring(AutoVariableNameFormat.Replace("{0}", "").Length);
            }
            if (newVariableName.StartsWith(UserVariableNameFormat.Replace("{0}", "")))
            {
                newVariableName = newVariableName.Substring(UserVariableNameFormat.Replace("{0}", "").Length);
            }

            // A reserved name returns RESERVED before any table is searched, with a warning unless
            // _showReservedWarning is false.
            if (reservedVariablesNames.Contains(newVariableName))
            {
                if(_showReservedWarning) Code_LogWarningFormat(ref _errorRef, "Translator: '{0}' is a reserved keyword and cannot be used as a variable or label name.", newVariableName);
                return VariableType.RESERVED;
            }
            // Tables are searched with the full name in this order: labels, constants, variables,
            // arrays, aliases; the first hit decides the type.
            if (LabelIdentifiers.Contains(_variableName))
            {
                return VariableType.LABEL;
            }else if (ConstantsIdentifiers.ContainsKey(_variableName))
            {
                return VariableType.CONST;
            }else if (VariablesIdentifiers.Contains(_variableName))
            {
                return VariableType.VAR;
            }else if (VariablesIdentifiers.Contains(newVariableName)) // case of label_start ==> label_start as user defined once the templatte in variable/label is removed
            {
                return VariableType.VAR;
            }
            if (ArrayIdentifiers.ContainsKey(_variableName))
            {
                return VariableType.ARRAY;
            }
            if (Addresser.isRegisteredAlias(_variableName))
            {
                return VariableType.ALIAS;
            }

            return VariableType.UNDEFINED;
        }

        /// <summary>
        /// Returns a new list: one DEFINE per constant, then one per array offset, then the input
        /// lines unchanged. Protected constants are skipped when _addProtectedConst is false.
        /// </summary>
        public static List<ReferencedString> DumpAllConstantsDefinitions(List<ReferencedString> _input, bool _addProtectedConst=true)
        {
            List<ReferencedString> results = new List<ReferencedString>();

            foreach (KeyValuePair<ReferencedString, string> constant in ConstantsIdentifiers)
            {
                if (!_addProtectedConst && ProtectedConstantsIdentifiers.ContainsKey(constant.Key.text)) continue;

                results.Add(new ReferencedString(constant.Key, string.Format("DEFINE {0} {1}", constant.Key.text, constant.Value)));
            }

            // Offsets run on across all arrays in enumeration order: a size-5 array takes places 0
            // to 5, and a size-3 array after it takes places 6 to 9.
            int place = 0;
            foreach (KeyValuePair<ReferencedString, int> array in ArrayIdentifiers)
            {
                // The loop runs from 0 to the size inclusive, so each array gets size + 1
                // consecutive positions.
                for (int i = 0; i <= array.Value; i++)
                {
                    results.Add(new ReferencedString(array.Key, string.Format("DEFINE {0}_offset{1} {2}", array.Key.text, i, place++)));
                }
            }

            foreach (ReferencedString line in _input)
            {
                results.Add(line);
            }

            return results;
        }

        /// <summary>
        /// Splits on one character by turning it into a string separator and using the string
        /// overload.
        /// </summary>
        public static string[] SafeSplit(this string _input, char _separator)
        {
            return _input.SafeSplit(_separator.ToString());
        }

        public static string[] SafeSplit(this string _input, string _separator)
        {
            // Always returns exactly ten trimmed entries: parts beyond the tenth are dropped and
            // missing parts are empty strings, so fixed indexes never go out of range. "a[3]"
            // split on "[" gives "a", "3]" and eight empty strings.
            string[] results = new string[10];
            int idx = 0;

            string[] split = _input.Split(_separator);
            foreach (string token in split)
            {
                if (idx < 10) results[idx++] = token.Trim();
            }

            while (idx < 10)
            {
                results[idx++] = "";
            }

            return results;
        }

        /// <summary>
        /// Names of auto variables made by GetNewAutoVarDeclared, e.g. Var7.
        /// </summary>
        public const string AutoVariableNameFormat = "Var{0}";
        public const string VariableIndirectDeviceNameFormat = "Ind_{0}";
        /// <summary>
        /// Prefix given to every user variable, constant, array and alias name, e.g. "x" becomes
        /// uVar_x, so user names never clash with auto names.
        /// </summary>
        public const string UserVariableNameFormat = "uVar_{0}";
        /// <summary>
        /// Auto labels take the label count and a role suffix, e.g. Lab4_end.
        /// </summary>
        public const string AutoLabelNameFormat = "Lab{0}{1}";
        /// <summary>
        /// Prefix for labels written in the source, e.g. "loop:" becomes uLab_loop.
        /// </summary>
        public const string UserLabelNameFormat = "uLab_{0}";

        private const string RoutineSPVar_Suffix = "routineSP";
        private const string RoutineSPArray = "routineSPArray";
        /// <summary>
        /// Number of GOSUB return addresses the storage array can hold.
        /// </summary>
        private const int RoutineSPArray_Size = 50;
        /// <summary>
        /// Set by the first GOSUB in a run; a bare RETURN in main is rejected until it is true.
        /// </summary>
        public static bool RoutineSPVar_used = false;
        /// <summary>
        /// Set when a bare RETURN in main is translated.
        /// </summary>
        public static bool RoutineSPVar_returnDone = false;

        /// <summary>
        /// Every label name of the run, user and auto; its size also numbers the next group of auto
        /// labels.
        /// </summary>
        public static List<string> LabelIdentifiers = new List<string>();
        /// <summary>
        /// Every variable name of the run, user and auto; its size numbers the next auto variable.
        /// </summary>
        public static List<string> VariablesIdentifiers = new List<string>();
        /// <summary>
        /// Constant name mapped to its normalized value text, written out later as DEFINE lines.
        /// </summary>
        public static Dictionary<ReferencedString, string> ConstantsIdentifiers = new Dictionary<ReferencedString, string>();
        /// <summary>
        /// Color names available as constants on every run, with alternate spellings sharing a
        /// value.
        /// </summary>
        private static Dictionary<string, string> DefaultConstantsIdentifiers = new Dictionary<string, string>()
        {
            {"blue", "0"},
            {"grey", "1"},
            {"gray", "1"},
            {"green", "2"},
            {"orange", "3"},
            {"red", "4"},
            {"yellow", "5"},
            {"white", "6"},
            {"black", "7"},
            {"brown", "8"},
            {"khaki", "9"}, {"kaki", "9"},
            {"pink", "10"},
            {"purple", "11"},
        };
        /// <summary>
        /// Protected constants, mapped to their name without the '@'.
        /// </summary>
        public static Dictionary<ReferencedString, string> ProtectedConstantsIdentifiers = new Dictionary<ReferencedString, string>();
        /// <summary>
        /// Array name mapped to the size given in its declaration; sizes are turned into offset
        /// DEFINEs by DumpAllConstantsDefinitions.
        /// </summary>
        public static Dictionary<ReferencedString, int> ArrayIdentifiers = new Dictionary<ReferencedString, int>();

        /// <summary>
        /// Lines of the main program for the current run.
        /// </summary>
        private static List<ReferencedString> MainIntermediateCode = new List<ReferencedString>();
        /// <summary>
        /// Lines of each user function, keyed by scope name; a list appears when its first line is
        /// added.
        /// </summary>
        private static Dictionary<string, List<ReferencedString>> FunctionsIntermediateCode = new Dictionary<string, List<ReferencedString>>();
        /// <summary>
        /// Scope name of top-level code; compared with lower-cased, trimmed scope names.
        /// </summary>
        private const string MainCodeProgramName = "main";

        /// <summary>
        /// Compared with names after their prefixes are stripped, so a variable or label named "if"
        /// or "r0" is refused.
        /// </summary>
        private static List<string> reservedVariablesNames = new List<string>
        {
            // basicIC10 reserved keywords
            "if", "then", "else", "endif", 
            "while", "endwhile", 
            "function", "endfunction", 
            "for", "to", "step", "next", 
            "foreach", "in",
            "continue", "break", "goto", "gosub", "return",
            "var", "const", "alias", "batch", "name", "array", "channel",

            // IC10 reserved keywords
            "id", "yield", "db", "ic", "this", "pin",

            "device", "slot", "reagent",

            "pin0", "pin1", "pin2", "pin3", "pin4", "pin5",
            "d0", "d1", "d2", "d3", "d4", "d5",
            "dr0", "dr1", "dr2", "dr3", "dr4", "dr5",
            "r0", "r1", "r2", "r3", "r4", "r5",
        };

        /// <summary>
        /// Rounds to five decimal places, then drops trailing zeros from the scale. Math.Round
        /// rounds halves to the even digit: 0.000015 gives 0.00002, while 0.000005 gives 0.
        /// </summary>
        public static decimal Normalize(this decimal value)
        {
            return Math.Round(value, 5) / 1.0000000000000000000000000000m;
        }

        /// <summary>
        /// Same rounding as Normalize, written with the invariant culture: 2.50000 prints as "2.5"
        /// and 0.1234567 as "0.12346".
        /// </summary>
        public static string NormalizeToString(this decimal value)
        {
            return (Math.Round(value, 5) / 1.0000000000000000000000000000m).ToString(NUMBER_CULTURE);
        }

        /// <summary>
        /// The kind of name GetVariableType reports; UNDEFINED is the only value that means the
        /// name is free.
        /// </summary>
        public enum VariableType
        {
            UNDEFINED,

            RESERVED,
            LABEL,
            CONST,
            VAR,
            ARRAY,
            ALIAS
        };
    }

}
