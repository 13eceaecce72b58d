/*
 * Assigns each variable token in a list of BASIC IC10 lines to a register and rewrites the lines
 * to use those registers. DefineRegisters first drops VAR declarations. It then scans the lines
 * backwards to find each variable's first use, its last use and how many separate clusters of use
 * it has. Immediate registers from r0 upward go out in order of use density, and each variable
 * reserves its register over its whole range. A variable that finds no free immediate register
 * gets a numbered i register, mapped line by line onto the spare registers above the immediate
 * ones, with loads and write-backs inserted around the lines that use it. The static settings and
 * contextKeepingCommands are refilled on every call, so they reflect the most recent allocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using jalledex.basicIC10Compiler.Utils;

namespace jalledex.basicIC10Compiler.Compiler
{

    /// <summary>
    /// Class <c>Allocator</c> define the BASIC IC10 register allocation process. 
    /// </summary>
    public static class Allocator
    {
        /// <summary>
        /// Log all variables behaviour into the output page. Use that for heavy debugging only.
        /// </summary>
        static bool LOG_ENABLED = false;

        /// <summary>
        /// Command words that leave the allocation context intact; it is rebuilt at the start of
        /// each DefineRegisters call from Optimizer.collapsables plus the commands added there. Any
        /// non-comment line whose first word is not in this set becomes an atom line. An atom line
        /// ends the gap-filling windows and forces live ranges that cross it to run to the end of
        /// the code.
        /// </summary>
        public static HashSet<string> contextKeepingCommands = new HashSet<string>();

        /// <summary>
        /// The number of available immediate registers (they are all named rX). 
        /// </summary>
        public static int maxImmediateRegisters { get; private set; }
        /// <summary>
        /// The number of indirect registers. 
        /// </summary>
        public static int maxPaginatedRegisters { get; private set; }
        /// <summary>
        /// The number of lines that a register may be left unused before being reallocated for a new usage.
        /// </summary>
        public static int deferredVariableLines { get; private set; }

        /// <summary>
        /// Allocate variable to the available registers for a given process, and return the list of final registers. 
        /// If it is impossible to fit all the variables into the input code, the process logs a warning and returns an empty list.
        /// 
        /// Warning : Since variables can be used several time along the code, the final code may be bigger than the input code if variable allocation
        /// requires to use a "paginated" register, resulting in push/pull or put/get operations.
        /// </summary>
        /// <param name="_inputCode">The input code to which variables shall be allocated.</param>
        /// <returns>A list of `ReferencedString` containing all the pure BASIC IC10 commands after variable allocation.</returns>
        public static List<ReferencedString> DefineRegisters(List<ReferencedString> _inputCode)
        {
            // Line index to the set of variable names the backward scan treats as live on that
            // line; every line gets an entry, comment lines included.
            Dictionary<int, HashSet<string>> registersPerLine = new Dictionary<int, HashSet<string>>();

            // Variables used within the last few scanned lines, each with a countdown of lines
            // left before its window closes. A second use while the entry is still present joins
            // the two uses into one live stretch instead of counting a new cluster.
            Dictionary<string, int> plannedLines = new Dictionary<string, int>();
            // Number of separate use clusters per variable, not the raw number of occurrences: a
            // use counts only when the variable is not already in plannedLines.
            Dictionary<string, int> variableDensity = new Dictionary<string, int>();
            // Earliest line index at which the variable appears; the backward scan overwrites it
            // on every use, so it ends at the lowest index.
            Dictionary<string, int> variableStart = new Dictionary<string, int>();
            // Latest line index of use, set once when the backward scan first meets the variable,
            // and later widened to the last line in the cases handled below.
            Dictionary<string, int> variableEnd = new Dictionary<string, int>();

            // Name prefixes that mark variable tokens: uVar_ for immediate variables, uVar_iii for
            // variables that must bypass immediate registers, Var for the paginated kind and Ind_
            // for indirect use of a variable, which ends up as a d-prefixed register.
            string immediateVarName = string.Format("uVar_{0}", "");
            string immediateIVarName = string.Format("uVar_{0}", "iii");
            string paginatedVarName = string.Format("Var{0}", "");
            string indirectVarName = string.Format("Ind_{0}", "");

            // Replacing the set on each call keeps entries from a previous run from lingering; the
            // commands added after the collapsables keep the current context and so do not split
            // variable windows.
            contextKeepingCommands = new HashSet<string>(Optimizer.collapsables);
            contextKeepingCommands.Add("PUSH");
            contextKeepingCommands.Add("PUT");
            contextKeepingCommands.Add("DEFINE");
            contextKeepingCommands.Add("S");
            contextKeepingCommands.Add("SS");
            contextKeepingCommands.Add("SB");
            contextKeepingCommands.Add("SBS");
            contextKeepingCommands.Add("SBN");

            contextKeepingCommands.Add("YIELD");
            contextKeepingCommands.Add("SLEEP");

            // Only the collapsable commands count as context-deleting. When one of them names a
            // variable as its first operand, that operand is treated as written, which decides
            // global live ranges, dirty marking and whether a reload can be skipped.
            HashSet<string> contextDeletingCommands = new HashSet<string>(Optimizer.collapsables);

            // The register budgets and window length are read from Meta on every call and kept in
            // the static properties, so they reflect the last allocation run.
            maxImmediateRegisters = Meta.GetMetaValue<int>("ImmediateRegisters");
            maxPaginatedRegisters = Meta.GetMetaValue<int>("PaginatedRegisters");
            deferredVariableLines = Meta.GetMetaValue<int>("DeferredVariableLines");

            // Selects the spill form: MOVE sp with PUSH and POP when set, otherwise PUT and GET on
            // db at indirect_registers offsets.
            bool useLegacyStack = Translator.useLegacyStack;

            // Remove declarations
            List<ReferencedString> validatedLines = new List<ReferencedString>();
            // Drops every line whose first word is VAR. The result is a new list assigned to the
            // parameter, so the caller's list is left as passed.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (Translator.SafeSplit(_inputCode[i].text, " ")[0] != "VAR")
                {
                    validatedLines.Add(_inputCode[i]);
                }
            }
            _inputCode = validatedLines;

            // Get all variables densities
            HashSet<int> atomLines = new HashSet<int>();
            // Atom lines are non-comment lines that are labels or whose command word is not in
            // contextKeepingCommands. They act as barriers: plannedLines is cleared there, the
            // pagination gap fill restarts there, and dirty paginated values are written back just
            // before one.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                string[] parts = Translator.SafeSplit(_inputCode[i], " ");
                // Comment lines are never atom lines, whatever they contain.
                if (_inputCode[i].type != ReferencedString.StringType.Comment)
                {
                    // Labels are always barriers, whatever their first word is.
                    if (_inputCode[i].type == ReferencedString.StringType.Label)
                        atomLines.Add(i);
                    if (!contextKeepingCommands.Contains(parts[0]))
                        atomLines.Add(i);
                }
            }

            // Walking from the last line to the first means the first sighting of a variable is
            // its last use, which fixes variableEnd, while each later sighting moves variableStart
            // down.
            for (int i = _inputCode.Count - 1; i >= 0; i--)
            {
                string line = _inputCode[i];
                registersPerLine[i] = new HashSet<string>();

                if (_inputCode[i].type != ReferencedString.StringType.Comment)
                {
                    string[] parts = Translator.SafeSplit(line, " ");

                    // Cleared before this line's own operands are read, so a use here never joins
                    // a later use across the barrier and starts a new cluster instead.
                    if (atomLines.Contains(i))
                    {
                        plannedLines.Clear();
                    }

                    // Index 0 is the command word, so only operands are examined; empty tokens
                    // from repeated spaces are skipped.
                    for (int j = 1; j < parts.Length; j++)
                    {
                        string part = parts[j];
                        if (part == "")
                            continue;
                        // Ind_ tokens are reduced to the variable they refer to, so direct and
                        // indirect uses share one live range and one register.
                        if (part.StartsWith(immediateVarName) || part.StartsWith(paginatedVarName) || part.StartsWith(indirectVarName))
                        {
                            if (part.StartsWith(indirectVarName))
                            {
                                part = part.Substring(indirectVarName.Length);
                            }

                            if (plannedLines.ContainsKey(part))
                            {
                                for (int k = i; k < variableStart[part]; k++)
                                    registersPerLine[k].Add(part);
                            }
                            else
                            {
                                //density
                                if (!variableDensity.ContainsKey(part))
                                    variableDensity[part] = 0;
                                variableDensity[part]++;
                            }

                            // Every use restarts the full window.
                            plannedLines[part] = deferredVariableLines;

                            // The line itself is always marked live for the variable.
                            registersPerLine[i].Add(part);

                            // Because the scan runs backwards, this assignment leaves the smallest
                            // index once the scan is done.
                            if (!variableStart.ContainsKey(part))
                                variableStart[part] = i;
                            variableStart[part] = i;

                            // First sighting in the backward scan, so this line is the variable's
                            // last use.
                            if (!variableEnd.ContainsKey(part))
                            {
                                variableEnd[part] = i;

                                // global variables :
                                if (part.StartsWith(immediateVarName) && contextDeletingCommands.Contains(parts[0]) && j == 1)
                                {
                                    variableEnd[part] = _inputCode.Count - 1;
                                    for (int k = i; k < _inputCode.Count; k++)
                                        registersPerLine[k].Add(part);
                                }
                            }
                        }
                    }

                    // The countdown ticks once per non-comment line, so comment lines do not
                    // shorten a window; the key list is copied because entries are removed while
                    // iterating.
                    foreach (string key in new List<string>(plannedLines.Keys))
                    {
                        plannedLines[key]--;
                        if (plannedLines[key] <= 0)
                            plannedLines.Remove(key);
                    }
                }
            }

            // A live range that contains an atom line before its last line is stretched to the end
            // of the code. Example: start 3, end 9 and an atom line at 5 give an end of Count - 1.
            // An atom line on the end line itself does not trigger this, since the check stops at
            // end - 1.
            foreach (string part in variableStart.Keys)
            {
                int registerStart = variableStart[part];
                int registerEnd = variableEnd[part];

                for (int j = registerEnd - 1, i = registerStart; i <= j; i++)
                {
                    if (atomLines.Contains(i))
                    {
                        variableEnd[part] = _inputCode.Count - 1;
                        break;
                    }
                }
            }

            List<KeyValuePair<string, float>> variableDensities = new List<KeyValuePair<string, float>>();
            foreach (var kvp in variableDensity)
            {
                float density = (float)kvp.Value / (variableEnd[kvp.Key] - variableStart[kvp.Key] + 1);
                variableDensities.Add(new KeyValuePair<string, float>(kvp.Key, density));
            }

            var variableDensitiesOrdered = new List<KeyValuePair<string, float>>(variableDensities);
            // Densest variables come first, so short, heavily used ranges get immediate registers
            // before long, sparse ones. List.Sort is not stable, so the relative order of equal
            // densities is not fixed.
            variableDensitiesOrdered.Sort((var1, var2) => var2.Value.CompareTo(var1.Value));

            // Line index to the registers, rN or iN, occupied on that line; it drives both the
            // conflict checks below and the pagination pass.
            var orderedRegistersPerLine = new Dictionary<int, HashSet<string>>();

            // Variable name to the register name it was given.
            Dictionary<string, string> registerUsed = new Dictionary<string, string>();
            // Counts the i registers handed out; its final value is the size of the
            // indirect_registers array.
            int countPaginated = 0;
            foreach (var kvp in variableDensitiesOrdered)
            {
                string register;

                var varName = kvp.Key;

                // Variables with the uVar_iii prefix skip this search and go straight to an i
                // register.
                if (!varName.StartsWith(immediateIVarName))
                {
                    // Priority for immediate registers
                    bool found = false;
                    // First fit over r0 to r(max-1): a register is free only if no line in the
                    // variable's whole inclusive range already holds it.
                    for (int reg = 0; reg <= maxImmediateRegisters - 1; reg++)
                    {
                        register = $"r{reg}";
                        bool regTaken = false;
                        for (int j = variableStart[varName]; j <= variableEnd[varName]; j++)
                        {
                            if (orderedRegistersPerLine.ContainsKey(j) && orderedRegistersPerLine[j].Contains(register))
                            {
                                regTaken = true;
                                break;
                            }
                        }
                        if (!regTaken)
                        {
                            registerUsed[varName] = register;
                            // The chosen register is reserved on every line of the range, so no
                            // later, less dense variable can share any part of it.
                            for (int j = variableStart[varName]; j <= variableEnd[varName]; j++)
                            {
                                if (!orderedRegistersPerLine.ContainsKey(j))
                                    orderedRegistersPerLine[j] = new HashSet<string>();
                                orderedRegistersPerLine[j].Add(register);
                            }
                            found = true;
                            break;
                        }
                    }

                    if (found)
                        continue;
                }
                // Force paginates (because we found no available immediate register !)
                register = $"i{countPaginated++}";
                registerUsed[varName] = register;

                // Unlike immediate registers, an i register is marked only on lines that use the
                // variable, from its first use to the end of the code. It is also marked on the
                // lines between two uses closer than deferredVariableLines with no atom line
                // between them.
                int lastUsedLine = -1;
                for (int j = variableStart[varName]; j < _inputCode.Count; j++)
                {
                    var lineParts = Translator.SafeSplit(_inputCode[j].text, " ");

                    // An atom line breaks the chain, so no gap is filled across it.
                    if (atomLines.Contains(j))
                    {
                        lastUsedLine = -1;
                    }

                    for (int i = 1; i < lineParts.Length; i++)
                    {
                        string part = lineParts[i];
                        // Empty tokens and tokens starting with # are skipped.
                        if (part == "" || part.StartsWith("#"))
                            continue;
                        // Matches the bare name or its Ind_ form; the break records at most one
                        // use per line.
                        if (part == varName || part == indirectVarName + varName)
                        {
                            if (!orderedRegistersPerLine.ContainsKey(j))
                                orderedRegistersPerLine[j] = new HashSet<string>();
                            orderedRegistersPerLine[j].Add(register);

                            if (lastUsedLine > -1 && j - lastUsedLine < deferredVariableLines)
                            {
                                for (int k = j; k > lastUsedLine; k--)
                                {
                                    if (!orderedRegistersPerLine.ContainsKey(k))
                                        orderedRegistersPerLine[k] = new HashSet<string>();
                                    orderedRegistersPerLine[k].Add(register);
                                }
                            }

                            lastUsedLine = j;
                            break;
                        }
                    }
                }
            }

            // Sorted by line number only for the log output below.
            var registersPerLineOrdered = new List<KeyValuePair<int, HashSet<string>>>(orderedRegistersPerLine);
            registersPerLineOrdered.Sort((var1, var2) => var1.Key.CompareTo(var2.Key));

            // Debug dump of densities, register assignments and per-line registers, produced only
            // when LOG_ENABLED is set.
            if (LOG_ENABLED)
            {
                ErrorMessages.App_Log($"Allocator: Variables density:");
                foreach (var kvp in variableDensitiesOrdered)
                {
                    ErrorMessages.App_LogFormat("Allocator: Variable {0} density: {1:F2}", kvp.Key, kvp.Value);
                }
                ErrorMessages.App_Log($"Allocator: Variables usage:");
                foreach (var kvp in registerUsed)
                {
                    ErrorMessages.App_LogFormat("Allocator: Variable '{0}' set to register '{1}', used {2} times, from L{3} to L{4}.", kvp.Key, kvp.Value, variableDensity[kvp.Key], variableStart[kvp.Key], variableEnd[kvp.Key]);
                }
                ErrorMessages.App_Log($"Allocator: Variables in lines:");
                foreach (var kvp in registersPerLineOrdered)
                {
                    ErrorMessages.App_LogFormat("Allocator: L{0} : {1}.", kvp.Key.ToString(), string.Join(", ", kvp.Value));
                }
            }

            // The largest register count on any line, and that line's reference, are kept for the
            // warning issued if pagination runs out of registers.
            int maxRegistersUsed = 0;
            string maxRegistersUsedLine = "";
            foreach (var kvp in orderedRegistersPerLine)
            {
                // The strict comparison keeps the first line found with the top count.
                if (maxRegistersUsed < kvp.Value.Count)
                {
                    maxRegistersUsed = kvp.Value.Count;
                    maxRegistersUsedLine = _inputCode[kvp.Key].lineRef.ToString();
                }
            }
            if (LOG_ENABLED) ErrorMessages.App_LogFormat("Allocator: Maximum allocation of {0} registers at {1}.", maxRegistersUsed.ToString(), maxRegistersUsedLine);

            {
                // Reorganise paginated registers
                validatedLines = new List<ReferencedString>();
                // The pagination pass runs only when at least one variable received an i register.
                // It declares an indirect_registers array with one slot per i register.
                if (countPaginated > 0)
                {
                    // Now put/get the recursive registers
                    Translator.ArrayIdentifiers.Add(
                            new ReferencedString("indirect_registers", ReferencedString.StringType.Code, ReferencedString.StringPriority.Critical), 
                            countPaginated
                        );

                    // Maps each i register back to its variable name; immediate assignments are
                    // left out, so lookups here fail for r registers.
                    Dictionary<string, string> registerPaginatedInverseMap = new Dictionary<string, string>();
                    foreach (var kvp in registerUsed)
                    {
                        if (!kvp.Value.StartsWith("i")) 
                            continue;
                        registerPaginatedInverseMap[kvp.Value] = kvp.Key;
                    }

                    // registersStored holds the registers occupied on the previous line, and
                    // comparing it with the current line decides loads and releases.
                    var registersStored = new List<string>();
                    // Filled per line with the i registers present on the previous line but not
                    // this one, whose physical register can be released.
                    var registersStoredNamed = new List<string>();
                    // Filled per line with the i registers present on this line but not the
                    // previous one, which need a load.
                    var storedItems = new List<string>();
                    // The i registers occupied on either the previous or the current line; only
                    // these are compared.
                    var touchedImmediateRegisters = new HashSet<string>();
                    // i registers whose variable was written and whose value must be stored back
                    // to the array before its physical register is freed or control reaches an
                    // atom line.
                    var restoreRegisters = new HashSet<string>();
                    // Physical registers above the immediate ones, each mapped to the variable it
                    // currently holds, or to an empty string when free. Example: with 10 immediate
                    // and 3 paginated registers the keys are r10, r11 and r12.
                    var paginatedMap = new Dictionary<string, string>();
                    for (int i = maxImmediateRegisters; i < maxImmediateRegisters + maxPaginatedRegisters; i++)
                    {
                        paginatedMap.Add($"r{i}", "");
                    }
                    // Runs one step past the last line; that extra step emits no line and releases
                    // every i register still held, writing back the dirty ones.
                    for (int i = 0; i <= _inputCode.Count; i++)
                    {
                        string[] partsPrev;
                        // iPrev anchors write-backs emitted after the previous line, and iNext
                        // anchors loads emitted before the current one; both are clamped to valid
                        // indexes for the first and extra steps. partsPrev holds the tokens of
                        // line i.
                        int iPrev = i - 1, iNext = i;
                        if (iPrev < 0)
                            iPrev = 0;
                        if (i < _inputCode.Count)
                        {
                            partsPrev = Translator.SafeSplit(_inputCode[i].text, " ");
                        }
                        else
                        {
                            // On the extra step iNext falls back to the last line so the End
                            // templates still have a reference, and the tokens come from an empty
                            // string.
                            iNext = _inputCode.Count - 1;
                            partsPrev = Translator.SafeSplit("", " ");
                        }

                        // Ensures every step has an entry, since it is read here and copied into
                        // registersStored at the end of the step.
                        if (!orderedRegistersPerLine.ContainsKey(i))
                        {
                            orderedRegistersPerLine[i] = new HashSet<string>();
                        }
                        touchedImmediateRegisters.Clear();
                        foreach (var reg in registersStored)
                        {
                            if (reg.StartsWith("i"))
                            {
                                touchedImmediateRegisters.Add(reg);
                            }
                        }

                        if (i < _inputCode.Count)
                        {
                            // Adds the i registers needed on this line to those held from the
                            // previous one.
                            foreach (var reg in orderedRegistersPerLine[i])
                            {
                                if (reg.StartsWith("i"))
                                {
                                    touchedImmediateRegisters.Add(reg);
                                }
                            }
                        }

                        storedItems.Clear();
                        registersStoredNamed.Clear();
                        if (i < _inputCode.Count)
                        {
                            // An i register newly present on this line needs a load, and one
                            // present on the previous line but not on this one is released.
                            foreach (var reg in touchedImmediateRegisters)
                            {
                                if (!reg.StartsWith("i")) continue;
                                if (!registersStored.Contains(reg) && orderedRegistersPerLine[i].Contains(reg))
                                {
                                    storedItems.Add(reg);
                                }
                                if (registersStored.Contains(reg) && !orderedRegistersPerLine[i].Contains(reg))
                                {
                                    registersStoredNamed.Add(reg);
                                }
                            }
                        }
                        else
                        {
                            // On the extra step every held i register is released.
                            foreach (var reg in registersStored)
                            {
                                if (!reg.StartsWith("i"))
                                    continue;
                                registersStoredNamed.Add(reg);
                            }
                        }

                        // Templates for inserted lines: the Start pair borrows line iPrev's
                        // reference and the End pair borrows line iNext's; comments get Debug
                        // priority and code gets Critical.
                        var commentStringStart = new ReferencedString(_inputCode[iPrev], "");
                        commentStringStart.priority = ReferencedString.StringPriority.Debug;
                        commentStringStart.type = ReferencedString.StringType.Comment;

                        var codeStringStart = new ReferencedString(_inputCode[iPrev], "");
                        codeStringStart.priority = ReferencedString.StringPriority.Critical;
                        codeStringStart.type = ReferencedString.StringType.Code;

                        var commentStringEnd = new ReferencedString(_inputCode[iNext], "");
                        commentStringEnd.priority = ReferencedString.StringPriority.Debug;
                        commentStringEnd.type = ReferencedString.StringType.Comment;

                        var codeStringEnd = new ReferencedString(_inputCode[iNext], "");
                        codeStringEnd.priority = ReferencedString.StringPriority.Critical;
                        codeStringEnd.type = ReferencedString.StringType.Code;

                        // Release step: find the physical register holding the variable, write its
                        // value back if it is dirty, then mark the register free.
                        foreach (var register in registersStoredNamed)
                        {
                            if (registerPaginatedInverseMap.TryGetValue(register, out var varName))
                            {
                                // Get the offset in the store array.
                                var paginatedRegisterFreed = "";
                                foreach (var kvp in paginatedMap)
                                {
                                    if (kvp.Value == varName)
                                    {
                                        paginatedRegisterFreed = kvp.Key;
                                    }
                                }
                                // Only dirty registers are written back; a variable that was only
                                // read since its load is not stored again.
                                if (restoreRegisters.Contains(register))
                                {
                                    int registerIndex = 0;
                                    // The index is the digits after i; a parse failure is reported
                                    // and leaves the index at 0.
                                    if (!int.TryParse(Translator.SafeSplit(register, "i")[1], out registerIndex))
                                    {
                                        ErrorMessages.Code_LogErrorFormat(ref codeStringStart, "Allocator: Unable to parse '{0}' to get index value !", register);
                                    }
                                    // Slots are numbered from the top: with countPaginated 3, i0
                                    // maps to offset 2, i1 to offset 1 and i2 to offset 0.
                                    registerIndex = countPaginated - registerIndex - 1;

                                    // The legacy form points sp at the slot and pushes; the other
                                    // form writes the same slot in db with PUT.
                                    if (useLegacyStack)
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringStart,
                                                string.Format("MOVE sp {0}_offset{1}", "indirect_registers", registerIndex)
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringStart,
                                                string.Format("# push {0} into stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringStart,
                                                string.Format("PUSH {0}", paginatedRegisterFreed)
                                                )
                                            );
                                    }
                                    else
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringStart,
                                                string.Format("# put {0} into stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringStart,
                                                string.Format("PUT db {1}_offset{2} {0}", paginatedRegisterFreed, "indirect_registers", registerIndex)
                                                )
                                            );
                                    }

                                    // The register is clean again after its write-back.
                                    restoreRegisters.Remove(register);
                                }
                                // Because releases run before loads, the freed physical register
                                // can be reused by a load on this same step.
                                paginatedMap[paginatedRegisterFreed] = "";
                            }
                        }

                        // Load step: each newly needed i register takes the first free physical
                        // register found in paginatedMap.
                        foreach (var register in storedItems)
                        {
                            // Every entry here is an i register, and every i register was recorded
                            // in registerUsed, so the lookup finds it.
                            var varName = registerPaginatedInverseMap[register];

                            // Get the first available paginated register
                            var paginatedRegister = "";
                            foreach (var kvp in paginatedMap)
                            {
                                if (kvp.Value == "")
                                {
                                    paginatedRegister = kvp.Key;
                                    break;
                                }
                            }

                            // With no free physical register the whole allocation fails: two
                            // warnings are logged and an empty list is returned.
                            if (paginatedRegister == "")
                            {
                                // Unable to allocate paginated register !!
                                string lineName = _inputCode[i].lineRef.ToString();
                                ErrorMessages.Code_LogWarningFormat(ref codeStringEnd, "Allocator: Impossible to allocate variable '{0}' to an indirect register at {1}.", varName, lineName);
                                ErrorMessages.Code_LogWarningFormat(ref codeStringEnd, "Allocator: {0} registers allocated at {1}. Try to simplify the script !", maxRegistersUsed.ToString(), maxRegistersUsedLine);

                                return new List<ReferencedString>();
                            }

                            paginatedMap[paginatedRegister] = varName;

                            {
                                // Restore paginated register
                                bool mustRestore = true;

                                // A load is skipped when this line's context-deleting command
                                // writes the variable as its first operand, since the old value is
                                // overwritten. It is still loaded if the variable is also read as
                                // a later operand.
                                if (contextDeletingCommands.Contains(partsPrev[0]))
                                {
                                    if (partsPrev[1] == varName)
                                    {
                                        mustRestore = false;
                                    }
                                    for (int j = 2; j < partsPrev.Length; j++)
                                    {
                                        if (partsPrev[j] == varName)
                                        {
                                            mustRestore = true;
                                            break;
                                        }
                                    }
                                }

                                if (mustRestore)
                                {
                                    int registerIndex = 0;
                                    if (!int.TryParse(Translator.SafeSplit(register, "i")[1], out registerIndex))
                                    {
                                        ErrorMessages.Code_LogErrorFormat(ref codeStringEnd, "Allocator: Unable to parse '{0}' to get index value !", register);
                                    }
                                    // Same slot numbering as the write-back, so loads and stores
                                    // touch the same offset.
                                    registerIndex = countPaginated - registerIndex - 1;

                                    // The legacy form sets sp one past the slot so that POP, which
                                    // steps sp down before reading, reads the slot PUSH wrote.
                                    if (useLegacyStack)
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("MOVE sp {0}_offset{1}", "indirect_registers", registerIndex + 1)
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringEnd,
                                                string.Format("# pop {0} from stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("POP {0}", paginatedRegister)
                                                )
                                            );
                                    }
                                    else
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringEnd,
                                                string.Format("# get {0} from stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        // GET reads the same db slot that PUT writes.
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("GET {0} db {1}_offset{2}", paginatedRegister, "indirect_registers", registerIndex)
                                                )
                                            );
                                    }
                                }
                            }
                        }

                        // A context-deleting command writes its first operand, so that operand's
                        // register is marked dirty. The check runs before the line's tokens are
                        // rewritten below, while they still hold variable names. Only i registers
                        // are acted on later, because write-backs look registers up in the inverse
                        // map.
                        if (_inputCode[iNext].type == ReferencedString.StringType.Code && contextDeletingCommands.Contains(partsPrev[0]))
                        {
                            var varName = partsPrev[1];
                            if (registerUsed.ContainsKey(varName))
                            {
                                var register = registerUsed[varName];
                                //Insert into restore
                                restoreRegisters.Add(register);
                            }
                        }

                        // Emits line i with each variable held in a physical register replaced by
                        // that register; other tokens are left for the final pass.
                        if (i < _inputCode.Count)
                        {
                            if (_inputCode[i].type == ReferencedString.StringType.Code)
                            {
                                for (int j = 1; j < partsPrev.Length; j++)
                                {
                                    var part = partsPrev[j];

                                    foreach (var kvp in paginatedMap)
                                    {
                                        if (kvp.Value == "") continue;
                                        if (kvp.Value != part && indirectVarName + kvp.Value != part) continue;
                                        // A bare name becomes rK and an Ind_ name becomes drK.
                                        partsPrev[j] = (kvp.Value == part ? "" : "d") + kvp.Key;
                                    }
                                }

                                validatedLines.Add(new ReferencedString(_inputCode[i], string.Join(" ", partsPrev).Trim()));
                            }
                            else
                            {
                                // Non-code lines are copied as they are.
                                validatedLines.Add(_inputCode[i]);
                            }
                        }

                        // Before an atom line every dirty i register is written back, so the array
                        // holds current values at any label or context-breaking command. The
                        // physical register stays mapped, and the set is copied because entries
                        // are removed inside the loop.
                        if (atomLines.Contains(i + 1))
                        {
                            // Clean every content if we have a command that enforce context deletion, and put them into the stack
                            foreach (var register in new List<string>(restoreRegisters))
                            {
                                // Immediate registers in the set find no entry here and are left
                                // in place.
                                if (registerPaginatedInverseMap.TryGetValue(register, out var varName))
                                {
                                    // Get the offset in the store array.
                                    var paginatedRegisterFreed = "";
                                    foreach (var kvp in paginatedMap)
                                    {
                                        if (kvp.Value == varName)
                                        {
                                            paginatedRegisterFreed = kvp.Key;
                                            break;
                                        }
                                    }

                                    int registerIndex = 0;
                                    if (!int.TryParse(Translator.SafeSplit(register, "i")[1], out registerIndex))
                                    {
                                        ErrorMessages.Code_LogErrorFormat(ref codeStringEnd, "Allocator: Unable to parse '{0}' to get index value !", register);
                                    }
                                    registerIndex = countPaginated - registerIndex - 1;

                                    if (useLegacyStack)
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("MOVE sp {0}_offset{1}", "indirect_registers", registerIndex)
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringEnd,
                                                string.Format("# push {0} into stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("PUSH {0}", paginatedRegisterFreed)
                                                )
                                            );
                                    }
                                    else
                                    {
                                        validatedLines.Add(
                                            new ReferencedString(
                                                commentStringEnd,
                                                string.Format("# put {0} into stack", varName.Replace(immediateVarName, "").Replace(paginatedVarName, ""))
                                                )
                                            );
                                        validatedLines.Add(
                                            new ReferencedString(
                                                codeStringEnd,
                                                string.Format("PUT db {1}_offset{2} {0}", paginatedRegisterFreed, "indirect_registers", registerIndex)
                                                )
                                            );
                                    }

                                    // The register stays clean until a later write marks it dirty
                                    // again.
                                    restoreRegisters.Remove(register);
                                }
                            }
                        }

                        // This line's registers become the previous line's registers for the next
                        // step.
                        registersStored = new List<string>(orderedRegistersPerLine[i]);
                    }

                    // The final pass reads the code with loads and write-backs inserted.
                    _inputCode = validatedLines;
                }
            }

            // Final pass: on code lines, each operand naming a variable, directly or through Ind_,
            // becomes its register from registerUsed, with a d prefix when indirect. Tokens
            // already rewritten to physical registers no longer match a variable name and pass
            // through unchanged.
            validatedLines = new List<ReferencedString>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                var parts = Translator.SafeSplit(_inputCode[i].text, " ");
                if (_inputCode[i].type == ReferencedString.StringType.Code)
                {
                    // Replace variables with their own register
                    for (int j = 1; j < parts.Length; j++)
                    {
                        var variableUsed = parts[j];

                        bool indirect = false;
                        // Ind_ is stripped for the lookup and remembered so the d prefix can be
                        // added back.
                        if (variableUsed.StartsWith(indirectVarName))
                        {
                            variableUsed = variableUsed.Substring(indirectVarName.Length);
                            indirect = true;
                        }

                        // Operands with no entry in registerUsed stay as written.
                        if (registerUsed.TryGetValue(variableUsed, out var newVar))
                        {
                            parts[j] = (indirect ? "d" : "") + newVar;
                        }
                    }
                    // Join and Trim rebuild the text; Trim removes spaces only at the ends.
                    validatedLines.Add(new ReferencedString(_inputCode[i], string.Join(" ", parts).Trim()));
                }
                else
                {
                    validatedLines.Add(_inputCode[i]);
                }
            }

            // Returns the rewritten lines; the early return in the load step gives an empty list
            // instead when pagination runs out of registers.
            return validatedLines;
        }
    }
}
