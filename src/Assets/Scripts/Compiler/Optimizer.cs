/*
 * Shrinks the compiler's list of ReferencedString lines into shorter IC10 code through a fixed
 * pipeline run by OptimizeCode. First it makes sure the program loops and yields, appends the
 * bodies of called functions, turns HASH("...") arguments into hash values and inlines DEFINE
 * constants. Then it repeats peephole passes that fold single-use temporaries into neighbouring
 * instructions until a whole round removes no line. After register allocation and alias
 * declaration, it tries up to five priority thresholds on that same code, each time trimming
 * stack-pointer moves, pushes and jumps and turning labels into line numbers, and stops at the
 * first result under 128 lines. The public collapsables list is filled by CollapseVariables and
 * read later by RemoveUnnecessarySPChanges, so that call order must be kept.
 */
using jalledex.basicIC10Compiler.Utils;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// All passes are static methods that take a List&lt;ReferencedString&gt; and return the list
    /// to use next. Most build a new list and pass unchanged lines through as the same objects;
    /// ImportFunctions appends to the list it receives.
    /// </summary>
    public static class Optimizer
    {
        // LOG_ENABLED should be false in release
        static readonly bool LOG_ENABLED = false;

        /// <summary>
        /// Optimize and encode labels, hashes and constants definitions
        /// </summary>
        /// <param name="_inputCode"></param>
        /// <returns></returns>
        public static List<ReferencedString> OptimizeCode(List<ReferencedString> _inputCode)
        {
            // CheckMainLoop must run before CheckYield. CheckYield puts its YIELD after the target
            // of the last backward J, and CheckMainLoop makes sure such a jump exists whenever the
            // code has any code line.
            _inputCode = CheckMainLoop(_inputCode);
            _inputCode = CheckYield(_inputCode);

            // Import all functions code from callsites
            _inputCode = ImportFunctions(_inputCode);

            // Add all common constant values as definitions into code
            _inputCode = Translator.DumpAllConstantsDefinitions(_inputCode, true);

            // Encode all hash strings parameters as hashes
            _inputCode = EncodeHashs(_inputCode);

            // Replace constants
            _inputCode = ReplaceConstants(_inputCode);

            // Remove Operations operating on themselves
            _inputCode = RemoveNopOperations(_inputCode);

            // Cleaning loop
            bool _codeReduced = true;
            // Every pass in this loop only keeps or drops lines, so the count can never grow and
            // the loop ends after the first round that removes nothing. A fold in one pass can
            // create a new adjacent pair for another pass, so a single round is not enough.
            while (_codeReduced)
            {
                // The count is taken before the round so that it can be compared after all four
                // passes.
                int _linesCount = _inputCode.Count;

                // Runs first so that a MOVE_GET or MOVE_PUT with no matching GET or PUT becomes a
                // plain MOVE, which CollapseVariables can then fold into the instruction before
                // it.
                _inputCode = CollapseMovePutGetOperations(_inputCode);
                _inputCode = CollapseAddSubOperations(_inputCode);
                // Folds one link of a chain per call. For example, ADD T a b, MOVE U T, MOVE v U
                // (T and U temporaries) becomes ADD U a b, MOVE v U in one round and ADD v a b in
                // the next.
                _inputCode = CollapseVariables(_inputCode);
                // Needs the set instruction and its BEQZ to be adjacent, which the earlier folds
                // in the round can bring about.
                _inputCode = CollapseConditionalBranch(_inputCode);

                // Only the line count is compared. A round that rewrites lines without removing
                // any, such as turning MOVE_GET into MOVE, ends the loop.
                _codeReduced = (_linesCount > _inputCode.Count);
            }

            // Remove variables and allocate their respective registers definitions
            _inputCode = Allocator.DefineRegisters(_inputCode);

            // Add all common constant values as definitions into code
            _inputCode = Translator.DumpAllConstantsDefinitions(_inputCode, false);

            // Replace constants
            _inputCode = ReplaceConstants(_inputCode);

            // Parse code to clear unnecessary labels and instructions, or to replace those by MIPS macros, and add back allocated aliases to it
            _inputCode = Codegen.AddAliasesDeclarations(_inputCode);

            // Stop redundant sp operations
            List<ReferencedString> _originalCode = _inputCode;
            // Each round starts again from _originalCode rather than from the previous round's
            // result, with the minimum kept priority raised by one. A later round is therefore a
            // fresh and stricter attempt, not a further reduction of the earlier output.
            for (int i = 1; i <= 5; i++)
            {
                // The round number is cast to StringPriority, so the numeric values of that enum
                // decide which named levels survive each round.
                _inputCode = RemoveLowPriorityLines(_originalCode, i);
                // RemoveUnnecessarySPChanges reads collapsables, which CollapseVariables has
                // already filled in the cleaning loop above.
                _inputCode = RemoveUnnecessarySPChanges(_inputCode);
                _inputCode = RemoveUnnecessaryPopPushRa(_inputCode);
                // Runs after the stack-pointer passes, so the pushes it rewrites are the ones that
                // survived them.
                _inputCode = CollapseIndirectPushToStack(_inputCode);

                // Clean up
                _inputCode = RemoveEOLComments(_inputCode);
                // Called three times because one call only removes a jump that is followed by
                // labels, and removing it can expose an earlier jump. For example, J B, J A, A:,
                // B: loses J A on the first call and J B on the second.
                _inputCode = CollapseJumpToNextLine(_inputCode, true);
                _inputCode = CollapseJumpToNextLine(_inputCode, true);
                _inputCode = CollapseJumpToNextLine(_inputCode, true);
                // Keeps user labels visible, with their prefix stripped, in rounds 1 and 2, and
                // turns them into line numbers from round 3 on. It runs after every line-removing
                // step so the numbers match the final positions.
                _inputCode = ReplaceLabels(_inputCode, (i<3));

                // Try to reach a global minimum number of lines
                if (_inputCode.Count < 128) { break; }
            }

            // If no round gets under 128 lines, the fifth round's result, built with the highest
            // threshold, is returned.
            return _inputCode;
        }

        /// <summary>
        /// Check if code has a safe main loop, if not adding one
        /// </summary>
        static List<ReferencedString> CheckMainLoop(List<ReferencedString> _inputCode)
        {
            // Maps each label name to its index in the list. The extra "ra" entry at index 0 makes
            // a J ra count as a backward jump.
            Dictionary<string, int> _labels = GetAllLabels(_inputCode);
            _labels.Add("ra", 0);
            // Walks back from the last line. Non-code lines are skipped, and only the trailing run
            // of J lines is looked at, because the first code line from the end that is not a J
            // stops the search.
            for (int _linesCount = _inputCode.Count - 1; _linesCount >= 0; _linesCount--)
            {
                ReferencedString _line = _inputCode[_linesCount];
                if (_line.type == ReferencedString.StringType.Code)
                {
                    if (_line.text.StartsWith("J "))
                    {
                        string[] _split = Translator.SafeSplit(_line.text, " ");
                        int _lineRef;
                        // A J to an unknown label, or to a label at or after this line, is not a
                        // loop, so the search moves to the previous line.
                        if (!_labels.TryGetValue(_split[1], out _lineRef)) { continue; }
                        if (_lineRef >= _linesCount) { continue; }
                        if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: Main loop identified by label '{0}' going to line {1}.", _split[1], _lineRef); }
                        // A backward jump was found, so the code already loops and the input is
                        // returned as it is.
                        break;
                    }
                    else
                    {
                        // The last code line, after skipping trailing forward or unknown J lines,
                        // is not a jump. The whole program is therefore wrapped between a new
                        // StartAuto: label at the front and a J StartAuto at the end.
                        ErrorMessages.Code_LogWarning(ref _line, "Optimizer: No main loop identified. We will force the loop from the begining to end of the code.");
                        List<ReferencedString> _outputCode = new List<ReferencedString>();
                        _outputCode.Add(new ReferencedString("StartAuto:", ReferencedString.StringType.Label, ReferencedString.StringPriority.Critical));
                        foreach (ReferencedString _outputLine in _inputCode) { _outputCode.Add(_outputLine); }

                        _outputCode.Add(new ReferencedString("# Added automatically by CheckMainLoop", ReferencedString.StringType.Comment, ReferencedString.StringPriority.Debug));
                        _outputCode.Add(new ReferencedString("J StartAuto", ReferencedString.StringType.Code, ReferencedString.StringPriority.Critical));
                        return _outputCode;
                    }
                }
            }

            // Reached when the search found a backward jump, or when the list holds no code line
            // at all, in which case nothing is added.
            return _inputCode;
        }
        /// <summary>
        /// Check if code has a yield or yield/sleep, if not adding a yield on the main loop
        /// </summary>
        static List<ReferencedString> CheckYield(List<ReferencedString> _inputCode)
        {
            // Any line whose text starts with YIELD or SLEEP, whatever its type, counts as an
            // existing wait, and the code is returned unchanged.
            foreach (string _line in _inputCode)
            {
                if (_line.StartsWith("YIELD")) { return _inputCode; }
                if (_line.StartsWith("SLEEP")) { return _inputCode; }
            }

            // Unlike CheckMainLoop, no "ra" entry is added, so only jumps to labels declared in
            // the code are considered.
            Dictionary<string, int> _labels = GetAllLabels(_inputCode);
            // Searches from the end for the last J whose label lies before it. That label is taken
            // as the start of the main loop.
            for (int _linesCount = _inputCode.Count - 1; _linesCount >= 0; _linesCount--)
            {
                ReferencedString _line = _inputCode[_linesCount];
                if (_line.type == ReferencedString.StringType.Code && _line.text.StartsWith("J "))
                {
                    string[] _split = Translator.SafeSplit(_line.text, " ");
                    int _lineRef;
                    if (!_labels.TryGetValue(_split[1], out _lineRef)) { continue; }
                    if (_lineRef >= _linesCount) { continue; }
                    if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: Adding YIELD after label '{0}' at line {1}.", _split[1], _lineRef + 1); }

                    List<ReferencedString> _outputCode = new List<ReferencedString>();
                    for (int _outputLinesCounter = 0; _outputLinesCounter < _inputCode.Count; _outputLinesCounter++)
                    {
                        _outputCode.Add(_inputCode[_outputLinesCounter]);
                        // The comment and YIELD go right after the label line, so the YIELD runs
                        // on every pass of the loop. For example, Loop: at index 3 and J Loop at
                        // index 10 give Loop:, the comment, YIELD, then the old index 4.
                        if (_outputLinesCounter == _lineRef)
                        {
                            // Both inserted lines are built from the label's ReferencedString and
                            // then given their own type and priority.
                            _outputCode.Add(new ReferencedString(_inputCode[_outputLinesCounter], "# Added automatically by CheckYield") { type = ReferencedString.StringType.Comment, priority = ReferencedString.StringPriority.Debug });

                            _outputCode.Add(new ReferencedString(_inputCode[_outputLinesCounter], "YIELD") { type = ReferencedString.StringType.Code, priority = ReferencedString.StringPriority.Important });
                        }
                    }

                    ReferencedString _refLine = _inputCode[_lineRef];
                    // The warning is attached to the label line, and that line's lineRef is put in
                    // the message.
                    ErrorMessages.Code_LogWarningFormat(ref _refLine, "Optimizer: No yield or wait command found in code. It will be automatically added to the main loop at line {0}.", _refLine.lineRef);
                    return _outputCode;
                }
            }

            // No backward jump to a declared label exists, so no YIELD is added and no warning is
            // logged.
            return _inputCode;
        }

        /// <summary>
        /// Read the whole code and add all functions codes from callsites, replacing actual functions codes (if any)
        /// </summary>
        static List<ReferencedString> ImportFunctions(List<ReferencedString> _inputCode)
        {
            // A HashSet, so a function called from several JAL sites is imported only once.
            HashSet<string> _foundFunctions = new HashSet<string>();
            foreach (ReferencedString _line in _inputCode)
            {
                if (_line.type == ReferencedString.StringType.Code)
                {
                    string[] _split = Translator.SafeSplit(_line.text , " ");
                    // Token 1 of a JAL is its target. JAL lines that contain #SUBROUTINE are
                    // skipped, so their targets are not imported here.
                    if (_split[0] == "JAL" && !_line.text.Contains("#SUBROUTINE")) { _foundFunctions.Add(_split[1]); }
                }
            }

            foreach (string _function in _foundFunctions)
            {
                if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: Importing funtion '{0}'.", _function); }

                // Translator.GetFunctionCode supplies the body. Fewer than two lines is treated as
                // a missing or incomplete function.
                List<ReferencedString> _functionCode = Translator.GetFunctionCode(_function);
                if (_functionCode.Count < 2)
                {
                    // The warning is attached to a new empty Undefined line because a missing
                    // function has no line of its own.
                    ReferencedString _invalidLine = new ReferencedString("", ReferencedString.StringType.Undefined, ReferencedString.StringPriority.Undefined, 0, 0, 1);
                    ErrorMessages.Code_LogWarningFormat(ref _invalidLine, "Optimizer: Function '{0}' is not found or incomplete! Aborting import!", _function);
                    // Returns at once. Bodies appended in earlier iterations stay in the list,
                    // since the list is extended in place, and the remaining functions are not
                    // imported.
                    return _inputCode;
                }

                // Appends to the caller's own list, after all existing code, instead of building a
                // copy.
                foreach (ReferencedString _functionLine in _functionCode) { _inputCode.Add(_functionLine); }
            }

            return _inputCode;
        }

        /// <summary>
        /// Remove all no operations
        /// </summary>
        static List<ReferencedString> RemoveNopOperations(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            // BEQZ 1 never branches because 1 is not zero, and BNEZ 0 never branches because 0 is
            // zero, so both are dropped. The trailing space makes the operand match exactly, so
            // BEQZ 10 is kept.
            List<string> _blacklist = new List<string>(){
                "BEQZ 1 ",    // Equivalent of nop
                "BNEZ 0 ",    // Equivalent of nop
            };

            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                string _text = _inputCode[_counter].text;
                bool _match = false;
                // Only code lines are tested. Labels and comments always pass through.
                if (_inputCode[_counter].type == ReferencedString.StringType.Code)
                { 
                    foreach (string _check in _blacklist)
                    {
                        if (_text.StartsWith(_check)) { _match = true; }
                    }
                }

                if (!_match)
                { _outputCode.Add(_inputCode[_counter]); }
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: RemoveNopOperations code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }

        /// <summary>
        /// Remove all move, put or get sequences
        /// </summary>
        static List<ReferencedString> CollapseMovePutGetOperations(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                // The last line has no successor and is copied unchanged, as is any pair in which
                // either line is not code. A MOVE_GET or MOVE_PUT in such a position keeps its
                // name.
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Only names starting with Var plus Labeler.invalidLabelStartWith, called
                        // temporaries here, are folded. Example with T a temporary: MOVE_GET T 5
                        // then GET r1 d0 T becomes GET r1 d0 5, so the GET's last operand takes
                        // T's source.
                        if (_line_1[0] == "MOVE_GET" && _line_1[1].StartsWith(string.Format("Var{0}", Labeler.invalidLabelStartWith)))
                        {
                            bool _match = false;
                            if (_line_2[0] == "GET")
                            {
                                if (_line_1[1] == _line_2[3])
                                {
                                    _match = true;
                                    _line_1 = Translator.SafeSplit(string.Format("GET {0} {1} {2}", _line_2[1], _line_2[2], _line_1[2]), " ");
                                    // _counter is advanced before the new line is built, so the
                                    // fused GET takes its reference data from the GET line, not
                                    // from the MOVE_GET.
                                    _counter++;
                                }
                            }

                            // With no matching GET on the next line, MOVE_GET is lowered to MOVE T
                            // src and kept as one line.
                            if (!_match) { _line_1[0] = "MOVE"; }
                            _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Join(" ", _line_1).Trim()));
                            continue;
                        }
                        else if (_line_1[0] == "MOVE_PUT" && _line_1[1].StartsWith(string.Format("Var{0}", Labeler.invalidLabelStartWith)))
                        {
                            bool _match = false;
                            if (_line_2[0] == "PUT")
                            {
                                // The PUT's middle operand must be the temporary. Example:
                                // MOVE_PUT T r2 then PUT d0 T 7 becomes PUT d0 r2 7.
                                if (_line_1[1] == _line_2[2])
                                {
                                    _match = true;
                                    _line_1 = Translator.SafeSplit(string.Format("PUT {0} {1} {2}", _line_2[1], _line_1[2], _line_2[3]), " ");
                                    _counter++;
                                }
                            }

                            if (!_match) { _line_1[0] = "MOVE"; }
                            _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Join(" ", _line_1).Trim()));
                            continue;
                        }
                    }
                }

                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseMovePutGetOperations code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }

        /// <summary>
        /// Collapse sub and add 0 operations sequences into a single sub operation
        /// </summary>
        static List<ReferencedString> CollapseAddSubOperations(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Pattern: SUB0 T p q followed by ADD a b T becomes SUB a b q. Token p of
                        // the SUB0 is discarded.
                        if (_line_2[0] == "ADD" && _line_1[0] == "SUB0")
                        {
                            string _savedRegister = _line_2[3];
                            // The ADD's last operand and the SUB0's destination must be the same
                            // temporary; any other register blocks the fold.
                            if (_line_1[1] == _savedRegister && _savedRegister.StartsWith(string.Format("Var{0}", Labeler.invalidLabelStartWith)))
                            {
                                _line_2[3] = _line_1[3];
                                _line_2[0] = "SUB";
                                // Built before _counter is advanced, so the new SUB keeps the SUB0
                                // line's reference data.
                                _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Join(" ", _line_2).Trim()));
                                _counter++;
                                continue;
                            }
                        }
                    }
                }

                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseVariables code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }
        /// <summary>
        /// Public so RemoveUnnecessarySPChanges can check whether a command is one whose first
        /// operand CollapseVariables treats as the result. It stays empty until CollapseVariables
        /// first runs, and each call to CollapseVariables rebuilds it.
        /// </summary>
        public static List<string> collapsables = new List<string>();
        /// <summary>
        /// Remove all condensed operations followed by a move into a single operation
        /// </summary>
        static List<ReferencedString> CollapseVariables(List<ReferencedString> _inputCode)
        {
            // Creating list of collapsables functions
            collapsables = new List<string>()
            {
                // Condensed functions
                "ABS",
                "ROUND",
                "SEQZ",
                "ADD",
                "SUB",
                "MUL",
                "DIV",
                "OR",
                "AND",
                "SLT",
                "SLE",
                "SEQ",
                "SGE",
                "SGT",
                "SNE",
                "PEEK",
                "POP",
                "GET",
                "MOVE",
                "MIN",
                "MAX",
                "SELECT",
                "LBN",
                "LB",
                "LS",
                "LR",
                "L",
                "LBS",
                "LBNS",
            };

            foreach (string _key in Translator.mipsFunctions.Keys)
            {
                // Keys are uppercased to match the uppercase opcodes compared against _line_1[0].
                string _value = _key.ToUpper();
                if (!collapsables.Contains(_value)) { collapsables.Add(_value); }
            }

            foreach (string _key in Translator.mipsBitwiseFunctions.Keys)
            {
                // Bitwise keys lose their bit_ prefix before uppercasing, so each key must be at
                // least four characters long for Substring to succeed.
                string _value = _key.Substring("bit_".Length).ToUpper();
                if (!collapsables.Contains(_value)) { collapsables.Add(_value); }
            }

            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Example with T a temporary: ADD T r1 r2 then MOVE r5 T becomes ADD r5 r1
                        // r2, so the result is written straight to the MOVE's destination.
                        if (_line_2[0] == "MOVE" && collapsables.Contains(_line_1[0]))
                        {
                            string _savedRegister = _line_2[2];
                            // Only token 1 of the first line is compared with the MOVE's source.
                            // The fold therefore assumes every opcode in collapsables writes its
                            // result to its first operand.
                            if (_line_1[1] == _savedRegister && _savedRegister.StartsWith(string.Format("Var{0}", Labeler.invalidLabelStartWith)))
                            {
                                _line_1[1] = _line_2[1];
                                _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Join(" ", _line_1).Trim()));
                                // The MOVE is consumed, and the next comparison starts at the line
                                // after it.
                                _counter++;
                                continue;
                            }
                        }
                    }
                }

                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseVariables code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }

        /// <summary>
        /// Collapse sequences of BEQZ/BNEZ into place
        /// </summary>
        public static Dictionary<string, string> inverseBranchFunction = new Dictionary<string, string>()
        {
            {"SLT", "BGE"},
            {"SLE", "BGT"},
            {"SEQ", "BNE"},
            {"SGE", "BLT"},
            {"SGT", "BLE"},
            {"SNE", "BEQ"},
        };

        /// <summary>
        /// Find any Hash() functions in parameters and replace them by their hash value
        /// </summary>
        static List<ReferencedString> EncodeHashs(List<ReferencedString> _inputCode)
        {
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            int _counter = 0;
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                // Non-code lines are copied untouched.
                if (_inputCode[_linesCount].type != ReferencedString.StringType.Code)
                {
                    _outputCode.Add(_inputCode[_linesCount]);
                }
                else
                {
                    string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                    bool _added = false;
                    for (int _paramCounter = 0; _paramCounter < _split.Length; _paramCounter++)
                    {
                        // Empty tokens, such as those from repeated spaces, are skipped.
                        if (_split[_paramCounter] == "") { continue; }
                        // Only the first token starting with HASH triggers handling. The whole
                        // line is then rewritten at once, so several HASH() calls on one line are
                        // all replaced.
                        if (_split[_paramCounter].StartsWith("HASH"))
                        {
                            ReferencedString _refString = _inputCode[_linesCount];
                            string _line = _refString.text;
                            // The argument must be one quote character, one or more word
                            // characters, spaces or listed punctuation, then one quote character.
                            // Straight and curly single or double quotes are accepted, and the
                            // opening and closing quotes need not match.
                            MatchCollection _matches = new Regex("HASH\\(([\"'“”]{1}[\\*\\w '´’,.;:?!%=()_\\[\\]-]+[\"'“”]{1})\\)", RegexOptions.IgnoreCase).Matches(_line);
                            if (_matches.Count == 0)
                            {
                                // A line whose HASH token fails the pattern is logged as an error
                                // and then kept unchanged, because _added stays false.
                                ErrorMessages.Code_LogErrorFormat(ref _refString, "Optimizer: Badly formatted Hash() in pre-compiled command '{0}' !", _line);
                                break;
                            }

                            foreach (Match _match in _matches)
                            {
                                string _string = _match.Groups[1].Value;
                                // Removes the single opening and closing quote characters, so
                                // HASH("Door") hashes the text Door.
                                _string = _string.Substring(1, _string.Length - 2);
                                string _toHash = Hasher.Hash(_string);

                                // Replaces the exact matched text, so identical HASH(...) calls on
                                // the line are all swapped by this one call.
                                _line = _line.Replace("HASH(" + _match.Groups[1].Value + ")", _toHash);
                                // _counter counts matches only for the log message.
                                _counter++;
                            }

                            _outputCode.Add(new ReferencedString(_refString, _line));
                            _added = true;
                            break;
                        }
                    }

                    if (!_added)
                    {
                        _outputCode.Add(_inputCode[_linesCount]);
                    }
                }
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: EncodeHashs found {0} value to encode.", _counter); }
            return _outputCode;
        }

        /// <summary>
        /// Substitute direct values to declared constants
        /// </summary>
        static List<ReferencedString> ReplaceConstants(List<ReferencedString> _inputCode)
        {
            // Maps each name to its replacement value. It is filled from every DEFINE line before
            // any substitution, so a constant can be used above its DEFINE.
            Dictionary<string, string> _constantsAliases = new Dictionary<string, string>();

            // Fill substitution Dictionary
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                if (_inputCode[_linesCount].type == ReferencedString.StringType.Code)
                {
                    string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                    // Lines containing #PROTECTED are neither collected here nor removed in the
                    // second pass.
                    if (_split[0].StartsWith("DEFINE") && (!_inputCode[_linesCount].text.Contains("#PROTECTED")))
                    {
                        string _constValue;
                        // Names listed in Translator.ProtectedConstantsIdentifiers map to that
                        // table's value instead of the DEFINE's own operand.
                        if (Translator.ProtectedConstantsIdentifiers.TryGetValue(_split[1], out _constValue))
                        {
                            _constantsAliases.Add(_split[1], _constValue);
                        }
                        else
                        {
                            // Dictionary.Add throws if the same name is defined twice.
                            _constantsAliases.Add(_split[1], _split[2]);
                        }
                    }
                }
            }

            // Substitute all _constantsAliases
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                if (_inputCode[_linesCount].type != ReferencedString.StringType.Code)
                {
                    _outputCode.Add(_inputCode[_linesCount]);
                }
                else
                {
                    string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                    // Collected DEFINE lines are removed, since their uses are inlined. A
                    // protected identifier is re-emitted as DEFINE <protected value>
                    // <ConstantsIdentifiers value> #PROTECTED, which later calls of this method
                    // leave in place.
                    if (_split[0].StartsWith("DEFINE") && (!_inputCode[_linesCount].text.Contains("#PROTECTED")))
                    {
                        string _constValue;
                        if (Translator.ProtectedConstantsIdentifiers.TryGetValue(_split[1], out _constValue))
                        {
                            _outputCode.Add(new ReferencedString(_inputCode[_linesCount], string.Format("DEFINE {0} {1} #PROTECTED", _constValue, Translator.ConstantsIdentifiers.GetValue(_split[1]))));
                        }
                        continue;
                    }

                    bool _added = false;
                    // Index 0, the opcode, is never replaced. Only whole tokens equal to a name
                    // are substituted, so a name inside a longer token is untouched. Example: with
                    // DEFINE MaxTemp 300, SGT T r0 MaxTemp becomes SGT T r0 300.
                    for (int _paramCounter = 1; _paramCounter < _split.Length; _paramCounter++)
                    {
                        if (_split[_paramCounter] == "") { continue; }
                        // A token replaced here is still compared with the remaining entries, so
                        // it can be replaced again.
                        foreach (KeyValuePair<string, string> _constant in _constantsAliases)
                        {
                            if (_split[_paramCounter] == _constant.Key)
                            {
                                _split[_paramCounter] = _constant.Value;
                                _added = true;
                            }
                        }
                    }

                    // Only changed lines are rebuilt from the joined tokens. Unchanged lines are
                    // passed through as the same object.
                    if (_added)
                    {
                        _outputCode.Add(new ReferencedString(_inputCode[_linesCount], string.Join(" ", _split).Trim()));
                    }
                    else
                    {
                        _outputCode.Add(_inputCode[_linesCount]);
                    }
                }
            }

            return _outputCode;
        }


        /// <summary>
        /// Remove all lines with priority lower than _priorityMin
        /// </summary>
        static List<ReferencedString> RemoveLowPriorityLines(List<ReferencedString> _inputCode, int _priorityMin)
        {
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                // Lines whose priority equals the threshold are kept; only lower ones are dropped.
                if (_inputCode[_linesCount].priority >= (ReferencedString.StringPriority)_priorityMin)
                {
                    _outputCode.Add(_inputCode[_linesCount]);
                }
            }

            return _outputCode;
        }

        /// <summary>
        /// Remove all EOL comments
        /// </summary>
        static List<ReferencedString> RemoveEOLComments(List<ReferencedString> _inputCode)
        {
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                // Labels and comment lines are kept whole. Only code lines lose trailing comments.
                if (_inputCode[_linesCount].type != ReferencedString.StringType.Code)
                {
                    _outputCode.Add(_inputCode[_linesCount]);
                    continue;
                }

                string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                int _paramCounter;
                string _tmp;
                bool _found = false;
                // The scan stops at the first empty token or the first token starting with #. A #
                // that comes after an empty token, for instance after two spaces, is not treated
                // as a comment.
                for (_paramCounter = 0; _paramCounter < _split.Length; _paramCounter++)
                {
                    _tmp = _split[_paramCounter].Trim();
                    if (_tmp == "")
                    {
                        break;
                    }
                    else if (_tmp.StartsWith("#"))
                    {
                        _found = true;
                        break;
                    }
                }

                // _paramCounter is 0 when the first token is empty or starts with #. Such code
                // lines are dropped entirely.
                if (_paramCounter > 0)
                {
                    if (_found)
                    {
                        // Keeps only the tokens before the # token, so MOVE r0 1 #note becomes
                        // MOVE r0 1.
                        _outputCode.Add(new ReferencedString(_inputCode[_linesCount], string.Join(" ", _split, 0, _paramCounter).Trim()));
                    }
                    else
                    {
                        _outputCode.Add(_inputCode[_linesCount]);
                    }
                }
            }

            return _outputCode;
        }

        /// <summary>
        /// Remove all condensed operations followed by a move into a single operation
        /// </summary>
        static List<ReferencedString> CollapseConditionalBranch(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Example with T a temporary: SLT T a b then BEQZ T L becomes BGE a b L.
                        // BEQZ jumps when a < b is false, and inverseBranchFunction supplies the
                        // negated branch for each comparison.
                        if (_line_2[0] == "BEQZ" && inverseBranchFunction.ContainsKey(_line_1[0]))
                        {
                            string _savedRegister = _line_2[1];
                            if (_line_1[1] == _savedRegister && _savedRegister.StartsWith(string.Format("Var{0}", Labeler.invalidLabelStartWith)))
                            {
                                // The BEQZ's label becomes the third operand. The new line is
                                // built from the set instruction's line before _counter advances.
                                string _newLine = string.Format("{0} {1} {2} {3}", inverseBranchFunction[_line_1[0]], _line_1[2], _line_1[3], _line_2[2]);
                                _outputCode.Add(new ReferencedString(_inputCode[_counter], _newLine));
                                _counter++;
                                continue;
                            }
                        }
                    }
                }

                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseConditionalBranch code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }

        /// <summary>
        /// Remove all unnecessary move sp due to no stack use in sequence
        /// </summary>
        static List<ReferencedString> RemoveUnnecessarySPChanges(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            // Lowercased names from Allocator.contextKeepingCommands. These commands leave the
            // tracked stack-pointer state valid.
            HashSet<string> _contextKeepingValues = new HashSet<string>();
            foreach (string _text in Allocator.contextKeepingCommands)
            {
                _contextKeepingValues.Add(_text.ToLower().Trim());
            }

            // _spOffset is the tracked sp value, absolute when _lastMoveSpDiff is empty and
            // relative to the register named there otherwise. _changedState records that a label
            // or unknown command since the last sp assignment has made tracking unreliable. At the
            // start sp is assumed to be 0.
            int _spOffset = 0;
            string _lastMoveSpDiff = "";
            bool _changedState = false;
            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                string[] _line = Translator.SafeSplit(_inputCode[_counter].text, " ");
                // Lowercased, so pop, push and the context-keeping names match whatever the case.
                string _command = _line[0].ToLower().Trim();
                
                // Comments change nothing and are kept.
                if (_inputCode[_counter].type == ReferencedString.StringType.Comment) 
                {
                }
                else if (_inputCode[_counter].type == ReferencedString.StringType.Label) 
                {
                    // A label can be reached by a jump from elsewhere, so the tracked sp can no
                    // longer be trusted.
                    _changedState = true;
                    _lastMoveSpDiff = "";
                }
                else if (_command == "pop")
                {
                    // pop and push move sp by one, and the tracked value follows them.
                    _spOffset--;
                }
                else if (_command == "push")
                {
                    _spOffset++;
                }
                else if (_inputCode[_counter].ToLower().StartsWith("move sp"))
                {
                    // A move sp N line is dropped when sp is known to equal N absolutely, with
                    // nothing in between that could change it. Example: move sp 3, push r1, pop
                    // r1, move sp 3 loses the last line. A leading move sp 0 before any label or
                    // other command is also dropped.
                    if (int.TryParse(_line[2], out int _tmp))
                    {
                        if (!_changedState)
                        {
                            if (_tmp == _spOffset)
                            {
                                if (_lastMoveSpDiff == "") 
                                {
                                    continue;
                                }
                            }
                        }    
                        // The line is kept and becomes the new known sp value.
                        _spOffset = _tmp;   
                        _changedState = false;
                        _lastMoveSpDiff = "";
                    }
                    else
                    {
                        // A move sp R with a register is tracked as offset 0 from R. A repeat of
                        // move sp R with no change, push or pop in between is dropped.
                        _tmp = 0;
                        if (!_changedState)
                        {
                            if (_tmp == _spOffset)
                            {
                                if (_lastMoveSpDiff == _line[2]) 
                                {
                                    continue;
                                }
                            }
                        }   
                        _spOffset = _tmp;   
                        _changedState = false;
                        _lastMoveSpDiff = _line[2];
                    }
                }
                else if (_inputCode[_counter].ToLower().StartsWith("add sp"))
                {
                    // An add sp N R is tracked as offset N from register R, and a repeat with the
                    // same N and R and nothing in between is dropped. A non-numeric N makes sp
                    // unknown.
                    if (int.TryParse(_line[2], out int _tmp))
                    {
                        if (!_changedState)
                        {
                            if (_tmp == _spOffset)
                            {
                                if (_lastMoveSpDiff == _line[3]) 
                                {
                                    continue;
                                }
                            }
                        }    
                        _spOffset = _tmp;   
                        _changedState = false;
                        _lastMoveSpDiff = _line[3];
                    }
                    else
                    {
                        _changedState = true;
                        _lastMoveSpDiff = "";
                    }
                }
                else if (_contextKeepingValues.Contains(_command))
                {
                    // A context-keeping command only invalidates tracking when it is in
                    // collapsables and its first operand is the register that sp was based on.
                    if (_lastMoveSpDiff != "")
                    {
                        if (collapsables.Contains(_command.ToUpper()) && _lastMoveSpDiff == _line[1])
                        {
                            _changedState = true;
                            _lastMoveSpDiff = "";
                        }
                    }
                }
                else
                {
                    // Any other command may change sp or jump elsewhere, so tracking is reset.
                    if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: Command {0} is considered as context-changer at line {1}.", _command, _counter); }
                    _changedState = true;
                    _lastMoveSpDiff = "";
                }

                // Every line that reaches this point is kept. Only the continue statements above
                // drop lines.
                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: RemoveUnnecessarySPChanges code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            // Runs again on its own output until a pass removes no line.
            if (_linesCount != _outputCode.Count) { return RemoveUnnecessarySPChanges(_outputCode); }
            return _outputCode;
        }


        /// <summary>
        /// Remove all unnecessary pop ra push ra pairs
        /// </summary>
        static List<ReferencedString> RemoveUnnecessaryPopPushRa(List<ReferencedString> _inputCode)
        {
            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Matches POP ra directly followed by PUSH ra, with uppercase opcodes, and
                        // removes both lines. The pair leaves sp where it was.
                        if (_line_1[0] == "POP" && _line_2[0] == "PUSH" && _line_1[1] == "ra" && _line_2[1] == "ra")
                        {
                            _counter++;
                            continue;
                        }
                    }
                }
                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseConditionalBranch code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }

        /// <summary>
        /// Replace all labels by line numbers and remove the declarations
        /// </summary>
        static List<ReferencedString> ReplaceLabels(List<ReferencedString> _inputCode, bool _showUserLabels)
        {
            Dictionary<string, string> _labelsAliases = new Dictionary<string, string>();

            // Fill substitution Dictionary
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            // Compiler label starts with this forbidden that cannot be mixed up with user-defined
            string _userLabelPrefix = string.Format("uLab_{0}", Labeler.invalidLabelStartWith);
            // Labels starting with _basicCompilerLabelPrefix are always turned into line numbers.
            // _userLabelPrefix is the text stripped from labels that are kept.
            string _basicCompilerLabelPrefix = string.Format("Lab{0}{1}", Labeler.invalidLabelStartWith, Labeler.invalidLabelStartWith);

            // Operate line offset removing for debug purpose, non-effective on the IC10 code behavior
            int _offset = 0;
            // _offset counts the lines that will be emitted. A hidden label gets the index of the
            // line after it, while a kept label line takes an index itself. Example: three lines
            // and then a hidden L: give L the value 3, so J L becomes J 3.
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                if (_inputCode[_linesCount].type == ReferencedString.StringType.Label)
                {
                    string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                    // Label lines whose first token does not end with ':' fall through and are
                    // kept and counted like other lines.
                    if (_split[0].EndsWith(":"))
                    {
                        // Hide internal labels but always show basic compiler labels as it's used by Hub (Button_XYZ) and UI (StartUser for restart)
                        if (_split[0].StartsWith(_basicCompilerLabelPrefix) || !_showUserLabels)
                        {
                            // The declaration line is removed, and the name maps to _offset
                            // formatted as N0, a whole number. Dictionary.Add throws if a label
                            // name appears twice.
                            _labelsAliases.Add(_split[0].Replace(":", "").Trim(), _offset.ToString("N0"));
                        }

                        // Keep user labels without their prefix
                        else
                        {
                            string _key = _split[0].Replace(":", "").Trim();
                            // Replace removes the prefix wherever it occurs. The substitution
                            // below renames every use to the same stripped name.
                            string _value = _key.Replace(_userLabelPrefix, "");

                            _labelsAliases.Add(_key, _value);
                            // A kept label line takes up an output line, so it advances _offset.
                            _offset++;
                            _outputCode.Add(new ReferencedString(_inputCode[_linesCount], _value + ":"));
                        }

                        continue;
                    }
                }


                // Every other line, comments included, advances _offset.
                _offset++;
                _outputCode.Add(_inputCode[_linesCount]);
            }

            // Substitute all labels and remove previous labels declarations
            _inputCode = _outputCode;
            _outputCode = new List<ReferencedString>();
            for (int _linesCount = 0; _linesCount < _inputCode.Count; _linesCount++)
            {
                // Labels and comments are copied as they are. Kept label declarations were already
                // renamed in the first pass.
                if (_inputCode[_linesCount].type != ReferencedString.StringType.Code)
                {
                    _outputCode.Add(_inputCode[_linesCount]);
                }
                else
                {
                    string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                    bool _found = false;
                    // Every operand from index 1 on is compared as a whole token with every label
                    // name. Jump targets and any other operand equal to a label are both
                    // rewritten.
                    for (int _paramCounter = 1; _paramCounter < _split.Length; _paramCounter++)
                    {
                        if (_split[_paramCounter] == "") { continue; }
                        foreach (KeyValuePair<string, string> _label in _labelsAliases)
                        {
                            if (_split[_paramCounter] == _label.Key)
                            {
                                _split[_paramCounter] = _label.Value;
                                _found = true;
                            }
                        }
                    }

                    if (_found)
                    {
                        _outputCode.Add(new ReferencedString(_inputCode[_linesCount], string.Join(" ", _split).Trim()));
                    }
                    else
                    {
                        _outputCode.Add(_inputCode[_linesCount]);
                    }
                }
            }

            return _outputCode;
        }

        /// <summary>
        /// Remove all pairs of mv sp to value followed by push only
        /// </summary>
        static List<ReferencedString> CollapseIndirectPushToStack(List<ReferencedString> _inputCode)
        {
            List<string> _paginatedRegisters = new List<string>();
            // Lists register names from r(maxImmediateRegisters) to r(maxImmediateRegisters +
            // maxPaginatedRegisters - 1). For example, 10 and 4 would give r10 to r13. Only these
            // registers can be the go-between in the patterns below.
            for (int _counter = Allocator.maxImmediateRegisters; _counter < (Allocator.maxImmediateRegisters + Allocator.maxPaginatedRegisters); _counter++)
            {
                _paginatedRegisters.Add("r" + _counter.ToString());
            }

            int _linesCount = _inputCode.Count;
            List<ReferencedString> _outputCode = new List<ReferencedString>();
            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                // move ra stack_offset && move sp ra && push hash
                if (_counter < _inputCode.Count - 2)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code && _inputCode[_counter + 2].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");
                        string[] _line_3 = Translator.SafeSplit(_inputCode[_counter + 2].text, " ");

                        // Three-line form: MOVE rP v, MOVE sp n, PUSH rP becomes MOVE sp n, PUSH
                        // v, where v is a number and n an integer. The number is pushed directly
                        // instead of passing through rP.
                        if (_line_1[0] == "MOVE" && _line_2[0] == "MOVE" && _line_3[0] == "PUSH")
                        {
                            if (_paginatedRegisters.Contains(_line_1[1]) && _line_2[1] == "sp" && _line_3[1] == _line_1[1])
                            {
                                if (decimal.TryParse(_line_1[2], Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE, out _)
                                    && int.TryParse(_line_2[2], out _))
                                {
                                    // Both replacement lines are built from the first line's
                                    // reference data.
                                    _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Format("MOVE sp {0}", _line_2[2])));
                                    _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Format("PUSH {0}", _line_1[2])));
                                    _counter += 2;
                                    continue;
                                }
                            }
                        }
                    }
                }

                // move ra hash && push ra
                if (_counter < _inputCode.Count - 1)
                {
                    if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter + 1].type == ReferencedString.StringType.Code)
                    {
                        string[] _line_1 = Translator.SafeSplit(_inputCode[_counter].text, " ");
                        string[] _line_2 = Translator.SafeSplit(_inputCode[_counter + 1].text, " ");

                        // Two-line form, tried when the three-line form does not match at this
                        // line: MOVE rP v, PUSH rP becomes PUSH v.
                        if (_line_1[0] == "MOVE" && _line_2[0] == "PUSH")
                        {
                            if (_paginatedRegisters.Contains(_line_1[1]) && _line_2[1] == _line_1[1])
                            {
                                // v must parse as a decimal using Translator.NUMBER_STYLE and
                                // NUMBER_CULTURE. Register or name operands are left alone.
                                if (decimal.TryParse(_line_1[2], Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE, out _))
                                {
                                    _outputCode.Add(new ReferencedString(_inputCode[_counter], string.Format("PUSH {0}", _line_1[2])));
                                    _counter++;
                                    continue;
                                }
                            }
                        }
                    }
                }

                // If no pattern then add code
                _outputCode.Add(_inputCode[_counter]);
            }

            if (LOG_ENABLED) { ErrorMessages.App_LogFormat("Optimizer: CollapseIndirectPushToStack code reduction from {0} to {1}.", _linesCount, _outputCode.Count); }
            return _outputCode;
        }
    
        /// <summary>
        /// Remove all jumps to next lines
        /// </summary>
        static List<ReferencedString> CollapseJumpToNextLine(List<ReferencedString> _inputCode, bool _canIncludeAliases = true)
        {
            Dictionary<string, int> _branchingAliases = new Dictionary<string, int>();
            List<ReferencedString> _outputCode = new List<ReferencedString>();

            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                // Only unconditional J lines are examined. Conditional branches are never removed
                // here.
                if (_inputCode[_counter].type == ReferencedString.StringType.Code && _inputCode[_counter].text.StartsWith("J "))
                {
                    // Token 1 of the J is the target label name.
                    string _label = Translator.SafeSplit(_inputCode[_counter].text, " ")[1];
                    bool _writeCode = true;

                    // Looks only through the run of label lines right after the jump. If one of
                    // them is the target, the jump lands on the next instruction anyway and is
                    // dropped. A comment line ends the search just as code does.
                    for (int _linesCount = _counter + 1; _linesCount < _inputCode.Count; _linesCount++)
                    {
                        string[] _split = Translator.SafeSplit(_inputCode[_linesCount].text, " ");
                        if (_inputCode[_linesCount].type != ReferencedString.StringType.Label) { break; } // Only labels are valid to check Jump Next line
                        if (_split[0] == _label + ":")
                        {
                            _writeCode = false;
                            break;
                        }
                    }

                    if (!_writeCode) { continue; }
                }

                _outputCode.Add(_inputCode[_counter]);
            }

            return _outputCode;
        }


        /// <summary>
        /// Look for _label in the code and return its line number if found
        /// </summary>
        /// <returns></returns>
        static Dictionary<string, int> GetAllLabels(List<ReferencedString> _inputCode)
        {
            Dictionary<string, int> _referencedLabels = new Dictionary<string, int>();

            for (int _counter = 0; _counter < _inputCode.Count; _counter++)
            {
                if (isLabel(_inputCode[_counter], out string _label))
                {
                    // The value is the index in the given list. Dictionary.Add throws if two lines
                    // declare the same label.
                    _referencedLabels.Add(_label, _counter);
                }
            }

            return _referencedLabels;
        }

        /// <summary>
        /// Return if the given line is a label
        /// </summary>
        private static bool isLabel(ReferencedString _inputLine, out string _label)
        {
            // A null line is reported as not a label, with an empty name.
            if (_inputLine != null)
            {
                if (_inputLine.type != ReferencedString.StringType.Label)
                {
                    _label = "";
                    return false;
                }

                string _labelCode = _inputLine.text;
                // Text after # is ignored, so Loop: # note yields Loop.
                if (_labelCode.Contains("#")) { _labelCode = _labelCode.Split("#", StringSplitOptions.None)[0].Trim(); }
                // Text starting with S or L followed by a space is rejected even when the line is
                // typed as a label and contains a colon.
                if (!_labelCode.StartsWith("S ") && !_labelCode.StartsWith("L ") && _labelCode.Contains(":"))
                {
                    // The label is everything before the first colon, trimmed.
                    _labelCode = _labelCode.Split(":", StringSplitOptions.None)[0].Trim();
                    _label = _labelCode;
                    return true;
                }
            }

            _label = "";
            return false;
        }
    }
}
