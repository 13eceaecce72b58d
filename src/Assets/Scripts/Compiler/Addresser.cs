/*
 * Turns identifier text such as IC.Pin[2].On, d0[1], arr[i] or
 * IC.Device["X"].Name["Y"].Temperature.Max into lines of intermediate load, store and stack
 * commands. GenerateIdentifierAccess_READ and _WRITE clear the shared static buffers, call
 * TryParse, and wrap each collected line with the source reference. TryParse splits the text with
 * GetNextToken and fills an Identifier and its Destination from names, keywords and bracket
 * arguments, expanding aliases and bracket contents through recursive calls. It then hands the
 * result to GenerateReadFunction or GenerateWriteFunction, which append the final lines. The
 * static alias table must be seeded by ResetAliases and filled by RegisterIdentifierAlias before
 * aliased identifiers are parsed.
 */
using jalledex.basicIC10Compiler.Utils;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// All members are static, so the buffers below are shared by every caller and every nested
    /// parse; one access must be generated and its result consumed before the next one starts.
    /// </summary>
    public static class Addresser
    {
        /// <summary>
        /// Raw command lines collected during one access. The two generators append to it, and
        /// nested TryParse calls for bracket arguments append their own lines first, so a load of
        /// an index or hash comes before the line that uses it.
        /// </summary>
        private static List<string> CommandsResult = new List<string>();
        /// <summary>
        /// Output list returned by both Generate methods. It is the same instance every time, so
        /// the next Generate call clears what a caller still holds unless the caller copies it
        /// first.
        /// </summary>
        private static List<ReferencedString> ReferencedCommandsResult = new List<ReferencedString>();

        /// <summary>
        /// Alias name to alias target text. TryParse looks keys up either as "uVar_" plus the
        /// lowercase name or as the plain lowercase name, so a key in any other form is never
        /// found. ResetAliases fills in the built-ins.
        /// </summary>
        private static Dictionary<string, string> declaredAliases = new Dictionary<string, string>();
        /// <summary>
        /// Pin register, "d" plus one digit, mapped to the first alias name bound to it, stored
        /// without its "uVar_" prefix. RegisterIdentifierAlias writes it and ResetAliases clears
        /// it.
        /// </summary>
        public static Dictionary<string, string> usedPinAliases = new Dictionary<string, string>();


        /// <summary>
        /// Generates the commands that read an identifier and reports where the value ends up. On
        /// success _readValue is an auto variable, a literal number, a constant's value, a variable
        /// name or a string, and the numeric outs are set when the value is a number. For example,
        /// "5" gives _readValue "5", _isNumericValue true and 5. On failure it returns an empty
        /// list, _readValue stays empty and the numeric result stays 0.1.
        /// </summary>
        public static List<ReferencedString> GenerateIdentifierAccess_READ(ReferencedString _identifierText, out string _readValue, out bool _isNumericValue, out decimal _numericValueResult)
        {
            _readValue = "";

            string _inputValue = "";

            // Both buffers must start empty because every nested parse for this identifier appends
            // to CommandsResult.
            CommandsResult.Clear();
            ReferencedCommandsResult.Clear();

            Identifier resultIdentifier = new Identifier();

            _isNumericValue = false;
            _numericValueResult = 0.1m;

            // The ! applies to TryParse's result before the comparison with true, so this branch
            // runs when parsing or generation fails.
            if (!TryParse(_identifierText, ref resultIdentifier, Mode.READ, _inputValue) == true)
            {
                return new List<ReferencedString>();
            }

            // TryParse receives resultIdentifier by ref and may replace it with an alias's parse
            // result, so these values come from whichever Identifier the parse ended with.
            _readValue = resultIdentifier.resultVariable;
            _isNumericValue = resultIdentifier.isNumericValue;
            _numericValueResult = resultIdentifier.numericValueResult;

            // Every collected line, including lines from nested bracket parses, is wrapped with
            // the reference of the whole identifier text.
            foreach (var line in CommandsResult)
            {
                ReferencedCommandsResult.Add(new ReferencedString(_identifierText, line));
            }

            return ReferencedCommandsResult;
        }

        /// <summary>
        /// Generates the commands that store _writingValue into the place the identifier names. The
        /// value is inserted verbatim as the last operand of the final store line, so
        /// "IC.Pin[2].On" with "1" yields "S d2 On 1". Returns an empty list when parsing or
        /// generation fails, with the warning already logged.
        /// </summary>
        public static List<ReferencedString> GenerateIdentifierAccess_WRITE(ReferencedString _identifierText, string _writingValue = "")
        {
            CommandsResult.Clear();
            ReferencedCommandsResult.Clear();

            Identifier resultIdentifier = new Identifier();

            if (!TryParse(_identifierText, ref resultIdentifier, Mode.WRITE, _writingValue) == true)
            {
                return new List<ReferencedString>();
            }

            foreach (var line in CommandsResult)
            {
                ReferencedCommandsResult.Add(new ReferencedString(_identifierText, line));
            }

            return ReferencedCommandsResult;
        }


        /// <summary>
        /// Records an alias and, when its target names a pin, remembers which alias owns that pin.
        /// A repeated name is warned about and dropped, so the first target stays in force. For
        /// example, ("uVar_pump", "IC.Pin[3]") adds the alias and maps "d3" to "pump".
        /// </summary>
        public static void RegisterIdentifierAlias(string _identifierText, string _aliasOf, ReferencedString _reference)
        {
            if (declaredAliases.ContainsKey(_identifierText) == true)
            {
                ErrorMessages.Code_LogWarningFormat(ref _reference, "Addresser : Identifier alias '{0}' is declared more than 1 time and will be ignored !", _identifierText);

                return;
            }

            declaredAliases.Add(_identifierText, _aliasOf);

            // Matches Pin[3], pin3, Pin3 or d3 anywhere in the target and takes the first match;
            // only a single digit is captured.
            Match pinMatch = Regex.Match(_aliasOf, @"([Pp]in\[?(?'id'\d)\]?|d(?'id'\d))");

            if (pinMatch.Success == false)
            {
                return;
            }

            // Both alternatives capture into the named group 'id'. Named groups are numbered after
            // the unnamed outer group, so 'id' is group 2; for "IC.Pin[3]" this gives "d3".
            string newId = "d" + pinMatch.Groups[2].Value;

            // A pin already owned by an earlier alias keeps its first owner.
            if (usedPinAliases.ContainsKey(newId) == true)
            {
                return;
            }

            // Formatting with an empty argument gives the prefix "uVar_", which is stripped so the
            // map holds the bare name.
            string toRemove = string.Format("uVar_{0}", "");

            if (_identifierText.StartsWith(toRemove) == true)
            {
                _identifierText = _identifierText.Substring(toRemove.Length);
            }

            usedPinAliases.Add(newId, _identifierText);
        }

        /// <summary>
        /// Exact, case-sensitive key test, so the caller must pass the key in the form it was
        /// registered with, including any "uVar_" prefix.
        /// </summary>
        public static bool isRegisteredAlias(string _identifierText)
        {
            return declaredAliases.ContainsKey(_identifierText);
        }

        /// <summary>
        /// Restores the alias table to its built-in state: db for the IC itself, plus pin0 to pin5
        /// and d0 to d5 for the six pins, 13 entries in all. It also clears usedPinAliases. Until
        /// this runs, even the built-in names are unknown to TryParse.
        /// </summary>
        public static void ResetAliases()
        {
            declaredAliases.Clear();

            declaredAliases.Add("db", "IC");

            // The bound of 6 matches the 0 to 5 range that TryParse enforces for .Pin[].
            for (int i = 0; i < 6; i++)
            {
                declaredAliases.Add("pin" + i.ToString(), "IC.Pin[" + i.ToString() + "]");
                declaredAliases.Add("d" + i.ToString(), "IC.Pin[" + i.ToString() + "]");
            }

            usedPinAliases.Clear();
        }
        

        /// <summary>
        /// One piece of identifier text. previousToken links tokens backwards so that a bracket
        /// argument can tell which keyword or name it follows; the first token's link is null.
        /// </summary>
        private class Token
        {
            public TOKEN_TYPE type;
            public string text;


            public Token previousToken;


            public Token(string _text, TOKEN_TYPE _type)
            {
                text = _text;
                type = _type;
            }
        }


        /// <summary>
        /// Batch-mode words mapped to the code placed in batch load lines: average 0, sum 1, min or
        /// minimum 2, max or maximum 3. Keys are lowercase and every lookup lowercases first.
        /// TryParse also uses the keys to decide whether a word is a batch mode or a variable.
        /// </summary>
        private static Dictionary<string, int> batchModes = new Dictionary<string, int>() {
                { "average", 0 },
                { "sum", 1 },

                { "minimum", 2 },
                { "min", 2 },

                { "maximum", 3 },
                { "max", 3 }
            };


        /// <summary>
        /// Result of parsing one identifier: where it points, which slot, reagent, batch mode and
        /// variable were named, and where a read value ends up. resultVariable starts as an auto
        /// variable and is replaced by a literal, constant value or variable name when no load is
        /// needed.
        /// </summary>
        public class Identifier
        {
            public bool isNumericValue;
            public bool isIntValue;
            public bool isStringValue;
            public string resultVariable = "";

            /// <summary>
            /// Meaningful only when isNumericValue is true; 0.1 is just the starting value.
            /// </summary>
            public decimal numericValueResult = 0.1m;

            public Destination destination = new Destination();

            /// <summary>
            /// Holds a slot number, a slot word already turned into 0, 1 or 2, a variable name, or
            /// an array index. Arrays start with "0".
            /// </summary>
            public string slot = "";                   // .Slot
            public string reagent = "";                // .Reagent

            /// <summary>
            /// Holds the word as written until a generator replaces it with its numeric code from
            /// batchModes.
            /// </summary>
            public string batchMode = "";              // MAX MIN AVERAGE SUM
            /// <summary>
            /// When empty, the generators fill in a default: Setting, Quantity for slot reads, or
            /// Contents for reagent reads.
            /// </summary>
            public string variable = "";               // Setting, LogicType, Temperature, Mode
        }


        /// <summary>
        /// Flags describing what the leading name resolved to and which modifiers followed. Several
        /// can be true at once: IC sets isIC and isPin, and .Device[] adds isBatch on top, so the
        /// generators test combinations rather than single flags. isSet becomes true once the
        /// leading name has been resolved.
        /// </summary>
        public class Destination
        {
            public bool isSet;
            public bool isConst;
            public bool isVar;

            public bool isChannel;
            public bool isPort;

            public bool isIC;
            public bool isPin;
            public bool isArray;
            public bool isBatch;
            public bool isName;
            public bool isReferenceID;

            /// <summary>
            /// varName holds a constant's value, or the name of a variable, a protected constant or
            /// an array.
            /// </summary>
            public string varName = "";
            /// <summary>
            /// pin is "db" for the IC, "dN" for a constant pin number, or "Ind_" plus a value name
            /// for a computed pin.
            /// </summary>
            public string pin = "";

            /// <summary>
            /// Either HASH("text") for a string argument, or the raw variable or number text.
            /// </summary>
            public string hashDevice = "";
            public string hashName = "";

            /// <summary>
            /// channel and channelPort hold digits from constant arguments only: 0 to 7 for the
            /// channel and 0 to 9 for the port.
            /// </summary>
            public string channel = "";
            public string channelPort = "";
            public string referenceId = "";
        }


        /// <summary>
        /// READ and WRITE make the generators emit commands. NOP only resolves the destination and
        /// is used when expanding aliases, so an alias emits no command of its own.
        /// </summary>
        private enum Mode
        {
            NOP,
            READ,
            WRITE
        }

        /// <summary>
        /// GetNextToken produces only NAME, DOT and SQUARE_ARG. TryParse then retypes names that
        /// equal a keyword, ignoring case, and treats ic, this and db all as IC_KEYWORD.
        /// </summary>
        private enum TOKEN_TYPE
        {
            UNDEFINED,
            NAME,
            SQUARE_ARG,
            DOT,
            IC_KEYWORD,
            PIN_KEYWORD,
            REAGENT_KEYWORD,
            SLOT_KEYWORD,
            DEVICE_KEYWORD,
            NAME_KEYWORD,
            PORT_KEYWORD,
            CHANNEL_KEYWORD,
            IDREFERENCE_KEYWORD
        }


        /// <summary>
        /// Parses one identifier into identifier and, unless _mode is NOP, generates its commands.
        /// _specialParseModel is the type of the token before the brackets this text came from; it
        /// unlocks literal forms such as reagent names or import, export and content.
        /// recursivityLevel counts nested alias and bracket parses. On error it logs a warning and
        /// returns false, and identifier may be left partly filled.
        /// </summary>
        private static bool TryParse(ReferencedString _input, ref Identifier identifier, Mode _mode = Mode.READ, string _writingValue = "", TOKEN_TYPE _specialParseModel = TOKEN_TYPE.UNDEFINED, int recursivityLevel = 0)
        {
            // Caps alias and bracket nesting at 20 levels, so an alias chain that loops back, such
            // as a pointing to b and b back to a, fails here instead of recursing without end.
            if (recursivityLevel > 20)
            {
                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '{0}' may be refering directly or indirectly to another alias and couldn't be resolved recursively.", _input);

                return false;
            }

            // Every call, nested ones included, takes a new name from
            // Translator.GetNewAutoVarDeclared to hold its read result. The literal, constant and
            // variable paths later overwrite it.
            identifier.resultVariable = Translator.GetNewAutoVarDeclared();


            List<Token> tokenList = new List<Token>();

            Token token;
            Token lastToken = null;

            int startIndex = 0;

            // GetNextToken advances startIndex and returns false at the end of the text or at an
            // unmatched '['.
            while (GetNextToken(ref _input, ref startIndex, out token) == true)
            {
                tokenList.Add(token);

                // Keyword matching ignores case, so IC, Ic and ic are all the IC keyword. A token
                // that equals no keyword keeps the type GetNextToken gave it.
                string tokenText = token.text.ToLower();

                if (tokenText == "ic" || tokenText == "this" || tokenText == "db")
                {
                    token.type = TOKEN_TYPE.IC_KEYWORD;
                }

                if (tokenText == "pin")
                {
                    token.type = TOKEN_TYPE.PIN_KEYWORD;
                }

                if (tokenText == "reagent")
                {
                    token.type = TOKEN_TYPE.REAGENT_KEYWORD;
                }

                if (tokenText == "slot")
                {
                    token.type = TOKEN_TYPE.SLOT_KEYWORD;
                }

                if (tokenText == "device")
                {
                    token.type = TOKEN_TYPE.DEVICE_KEYWORD;
                }

                if (tokenText == "name")
                {
                    token.type = TOKEN_TYPE.NAME_KEYWORD;
                }

                if (tokenText == "id")
                {
                    token.type = TOKEN_TYPE.IDREFERENCE_KEYWORD;
                }

                if (tokenText == "port")
                {
                    token.type = TOKEN_TYPE.PORT_KEYWORD;
                }

                if (tokenText == "channel")
                {
                    token.type = TOKEN_TYPE.CHANNEL_KEYWORD;
                }

                // The bracket handling below follows this back link to find the keyword before
                // each [ ].
                token.previousToken = lastToken;
                lastToken = token;
            }

            // GetNextToken stopped before the end: the identifier has unbalanced brackets
            if (startIndex < _input.text.Length)
            {
                return false;
            }

            // Only empty text yields no tokens, such as the inside of Pin[], because GetNextToken
            // always returns a token while text remains unless a bracket is unmatched.
            if (tokenList.Count == 0)
            {
                ErrorMessages.Code_LogWarning(ref _input, "Addresser : Empty identifier detected. Check if all the brackets have value or variable in it: '[value]'.");

                return false;
            }

            // For example, ".Setting" or "[0]" on their own are rejected here.
            if (tokenList[0].type == TOKEN_TYPE.DOT || tokenList[0].type == TOKEN_TYPE.SQUARE_ARG)
            {
                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : An identifier must start with a name in '{0}'.", _input);

                return false;
            }

            // A single-token read can be a literal that needs no device access: an integer, or,
            // inside particular brackets, a reagent name or a slot word.
            if (tokenList.Count == 1 && _mode == Mode.READ)
            {

                Token tokenFirst = tokenList[0];

                int i;

                // Only whole integers qualify here; "-1" becomes -1. A decimal such as 1.5 never
                // arrives as one token, because the dot splits it into three.
                if (int.TryParse(tokenFirst.text, out i) == true)
                {
                    identifier.isIntValue = true;
                    identifier.isNumericValue = true;
                    identifier.numericValueResult = i;
                    identifier.resultVariable = tokenFirst.text;

                    return true;
                }

                // Only inside .Reagent[...]: a known reagent name in any case is capitalised, so
                // "iron" or "IRON" gives "Iron". It is marked as a string so the caller wraps it
                // in HASH("...").
                if (_specialParseModel == TOKEN_TYPE.REAGENT_KEYWORD)
                {
                    List<string> knownReagents = new List<string>() { "silicon", "iron", "gold", "copper", "silver", "lead", "steel", "electrum", "invar", "constantan", "solder", "astroloy", "hastelloy", "inconel", "waspaloy", "stellite", "nickel" };

                    if (knownReagents.Contains(tokenFirst.text.ToLower()) == true)
                    {
                        identifier.isStringValue = true;
                        identifier.resultVariable = string.Format("{0}", tokenFirst.text[0].ToString().ToUpper() + tokenFirst.text.ToLower().Substring(1));

                        return true;
                    }
                }

                // Inside .Slot[...], or in brackets straight after a plain name, import, export
                // and content stand for slots 0, 1 and 2. So d0[export] addresses slot 1.
                if (_specialParseModel == TOKEN_TYPE.SLOT_KEYWORD || _specialParseModel == TOKEN_TYPE.NAME)
                {
                    Dictionary<string, string> builtInStrings = new Dictionary<string, string>
                    {
                        { "import", "0" },
                        { "export", "1" },
                        { "content", "2" }
                    };

                    if (builtInStrings.TryGetValue(tokenFirst.text.ToLower(), out string resultVariable))
                    {
                        identifier.isIntValue = true;
                        identifier.isNumericValue = true;
                        identifier.numericValueResult = int.Parse(resultVariable);
                        identifier.resultVariable = resultVariable;

                        return true;
                    }
                }
            }

            // Walks the tokens left to right. Until the destination is set, the first token and
            // plain names are resolved as aliases, IC, constants, variables or arrays. After that,
            // each token modifies the destination or names the variable and batch mode.
            for (int i = 0; i < tokenList.Count; i++)
            {
                Token tok = tokenList[i];

                if (identifier.destination.isSet == false)
                {
                    // i == 0 lets a keyword such as IC start the identifier even though its type
                    // is no longer NAME.
                    if (tok.type == TOKEN_TYPE.NAME || i == 0)
                    {
                        string tokenClear = tok.text.ToLower().Trim();
                        // User names are stored with the "uVar_" prefix, so pump is looked up as
                        // uVar_pump.
                        string tokenUserVariable = string.Format("uVar_{0}", tokenClear);

                        // User aliases are checked before built-in ones, so a user alias named
                        // pin0 hides the built-in of the same name.
                        if (declaredAliases.TryGetValue(tokenUserVariable, out string _aliasOf) == true)
                        {
                            Identifier result = new Identifier();

                            // The alias target is parsed one level deeper in NOP mode, so it only
                            // fills a new Identifier and emits no commands.
                            if (TryParse(new ReferencedString(_input, _aliasOf), ref result, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1) == false)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Impossible to process the alias '{0}'. Check its declaration !", tok.text);

                                return false;
                            }

                            // The alias's Identifier replaces the current one entirely, and the
                            // remaining tokens then modify it. With pump aliased to IC.Pin[3],
                            // "pump.On" ends with pin "d3" and variable "On".
                            identifier = result;

                            continue;
                        }

                        // Built-in aliases are keyed by the plain lowercase name, such as pin0, d3
                        // or db.
                        if (declaredAliases.TryGetValue(tokenClear, out _aliasOf) == true)
                        {
                            Identifier result = new Identifier();

                            if (TryParse(new ReferencedString(_input, _aliasOf), ref result, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1) == false)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Impossible to process the alias '{0}'. Check its declaration !", tok.text);

                                return false;
                            }

                            identifier = result;

                            continue;
                        }

                        // IC on its own addresses the IC's own register "db" and is flagged as a
                        // pin, so pin modifiers apply to it. A later .Pin[] replaces "db".
                        if (tok.type == TOKEN_TYPE.IC_KEYWORD)
                        {
                            identifier.destination.isIC = true;
                            identifier.destination.isPin = true;
                            identifier.destination.isSet = true;

                            identifier.destination.pin = "db";

                            continue;
                        }

                        // The constant, variable and array checks are independent, so when a name
                        // matches several tables the flags add up and the last matching check sets
                        // varName.
                        if (Translator.ConstantsIdentifiers.ContainsKey(tokenClear) == true)
                        {
                            identifier.destination.isSet = true;
                            identifier.destination.isConst = true;

                            identifier.destination.varName = Translator.ConstantsIdentifiers.GetValue(tokenClear);
                        }
                        
                        // Protected constants keep their "uVar_" name as varName instead of their
                        // value, so reads use the name rather than the value.
                        if (Translator.ConstantsIdentifiers.ContainsKey(tokenUserVariable) == true)
                        {
                            identifier.destination.isSet = true;
                            identifier.destination.isConst = true;

                            if (Translator.ProtectedConstantsIdentifiers.ContainsKey(tokenUserVariable) == true)
                            {
                                identifier.destination.varName = tokenUserVariable;
                            }
                            else
                            {
                                identifier.destination.varName = Translator.ConstantsIdentifiers.GetValue(tokenUserVariable);
                            }
                        }

                        if (Translator.VariablesIdentifiers.Contains(tokenUserVariable) == true)
                        {
                            identifier.destination.isSet = true;
                            identifier.destination.isVar = true;

                            identifier.destination.varName = tokenUserVariable;
                        }

                        // Arrays default to index "0", so a bare array name reads or writes its
                        // first element; a following [ ] replaces the index.
                        if (Translator.ArrayIdentifiers.ContainsKey(tokenUserVariable) == true)
                        {
                            identifier.destination.isSet = true;
                            identifier.destination.isArray = true;

                            identifier.destination.varName = tokenUserVariable;
                            identifier.slot = "0";
                        }

                        if (Translator.ArrayIdentifiers.ContainsKey(tokenClear) == true)
                        {
                            identifier.destination.isSet = true;
                            identifier.destination.isArray = true;

                            identifier.destination.varName = tokenClear;
                            identifier.slot = "0";
                        }

                        // A lone unresolved word inside .Device[], .Reagent[] or .Name[] is taken
                        // as literal text. Device["MyDevice"] and Device[MyDevice] both give
                        // MyDevice, which the caller then hashes.
                        if (tokenList.Count == 1 && identifier.destination.isSet == false)
                        {
                            if (_specialParseModel == TOKEN_TYPE.DEVICE_KEYWORD || _specialParseModel == TOKEN_TYPE.REAGENT_KEYWORD || _specialParseModel == TOKEN_TYPE.NAME_KEYWORD)
                            {
                                identifier.isStringValue = true;
                                identifier.resultVariable = tok.text.Trim();

                                // Strips one string separator at each end when present, leaving
                                // the text between the quotes.
                                if (Tokenizer.allStringSeparators.Contains(identifier.resultVariable[0]))
                                {
                                    identifier.resultVariable = identifier.resultVariable.Substring(1);
                                }

                                int resultVariableLength = identifier.resultVariable.Length;
                                if (Tokenizer.allStringSeparators.Contains(identifier.resultVariable[resultVariableLength - 1]))
                                {
                                    identifier.resultVariable = identifier.resultVariable.Substring(0, resultVariableLength - 1);
                                }

                                return true;
                            }
                        }

                        if (identifier.destination.isSet == true)
                        {
                            continue;
                        }

                        // Any leading token that matched none of the checks above, such as an
                        // undeclared name, stops the parse.
                        ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Incorrect variable name '{0}'. It must start by a variable, or IC.", tok.text);

                        return false;
                    }
                }

                if (identifier.destination.isSet == false)
                {
                    ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Incorrect format of identifier '{0}'. It must start by a variable, or IC.", _input);

                    return false;
                }

                // Once tokens exist, dots only separate parts and carry no meaning.
                if (tok.type == TOKEN_TYPE.DOT)
                {
                    continue;
                }

                // A constant or variable is a plain value, so anything after it other than dots,
                // as in x.Setting, is an error.
                if (identifier.destination.isConst == true || identifier.destination.isVar == true)
                {
                    string destinationType = "Constant";

                    if (identifier.destination.isVar == true)
                    {
                        destinationType = "Variable";
                    }

                    ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Identifier of type {1} cannot be followed by any variable in '{0}'.", _input, destinationType);

                    return false;
                }

                // previousToken is never null here, because a bracket cannot be the first token
                // (checked above).
                if (tok.type == TOKEN_TYPE.SQUARE_ARG)
                {
                    Identifier result = new Identifier();

                    // The bracket content is parsed one level deeper in READ mode, with the
                    // previous token's type as its special model. Any load it needs is appended to
                    // CommandsResult before this identifier's own line, and result.resultVariable
                    // names the value.
                    if (ParseArgNodeIntoVariable(new ReferencedString(_input, tok.text), tok.previousToken.type, ref result, recursivityLevel + 1) == false)
                    {
                        return false;
                    }

                    // Pin[] must follow IC and come before any other modifier. A constant 0 to 5
                    // gives "dN", so IC.Pin[4] gives "d4". Any non-numeric value gives "Ind_" plus
                    // its value name, for example "Ind_uVar_k" for a variable k.
                    if (tok.previousToken.type == TOKEN_TYPE.PIN_KEYWORD)
                    {
                        if (identifier.destination.isIC == false || identifier.destination.isName == true || identifier.destination.isBatch == true || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isReferenceID == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier .Pin[] must be set after IC in '{0}'.", _input);

                            return false;
                        }

                        identifier.destination.isPin = true;
                        identifier.destination.isSet = true;

                        if (result.isNumericValue == true)
                        {
                            if (result.numericValueResult < 0 || result.numericValueResult > 5)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.Pin[]' identifier must have a valid pin number between 0 and 5 in '{0}'.", tok.text);

                                return false;
                            }

                            identifier.destination.pin = string.Format("d{0}", result.resultVariable);
                        }
                        else
                        {
                            identifier.destination.pin = string.Format("Ind_{0}", result.resultVariable);
                        }
                    }
                    else if (tok.previousToken.type == TOKEN_TYPE.DEVICE_KEYWORD)
                    {
                        // Device[] turns the destination into a batch over devices with that hash.
                        // It may not follow Name[], Channel[], Port[], ID[] or another Device[]. A
                        // string gives HASH("text"); a number or variable is used as the hash
                        // directly. isPin stays true from IC, so the generators test isBatch
                        // before taking the pin path.
                        if (identifier.destination.isBatch == true || identifier.destination.isName == true || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isReferenceID == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Device[]' must be set after '.IC' in '{0}'.", _input);

                            return false;
                        }

                        identifier.destination.isBatch = true;
                        identifier.destination.isSet = true;

                        if (result.isStringValue == true)
                        {
                            identifier.destination.hashDevice = string.Format("HASH(\"{0}\")", result.resultVariable);
                        }
                        else
                        {
                            identifier.destination.hashDevice = result.resultVariable;
                        }
                    }
                    else if (tok.previousToken.type == TOKEN_TYPE.NAME_KEYWORD)
                    {
                        // Name[] needs an earlier Device[] and narrows the batch by a name hash,
                        // built the same way as the device hash.
                        if (identifier.destination.isBatch == false || identifier.destination.isName == true || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isReferenceID == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Name[]' must be set after '.Device[]' in '{0}'.", _input);

                            return false;
                        }

                        identifier.destination.isName = true;

                        if (result.isStringValue == true)
                        {
                            identifier.destination.hashName = string.Format("HASH(\"{0}\")", result.resultVariable);
                        }
                        else
                        {
                            identifier.destination.hashName = result.resultVariable;
                        }
                    }
                    else if (tok.previousToken.type == TOKEN_TYPE.IDREFERENCE_KEYWORD)
                    {
                        // ID[] must follow IC and come before any other modifier. It takes a
                        // number or variable, not a string.
                        if (identifier.destination.isIC == false || identifier.destination.isName == true || identifier.destination.isBatch == true || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isReferenceID == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier .ID[] must be set after IC in '{0}'.", _input);

                            return false;
                        }

                        identifier.destination.isReferenceID = true;
                        identifier.destination.isSet = true;

                        if (result.isStringValue == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier .ID[] only support ID refence number (not hexadecimal) in '{0}'.", _input);

                            return false;
                        }

                        identifier.destination.referenceId = result.resultVariable;
                    }
                    else if (tok.previousToken.type == TOKEN_TYPE.SLOT_KEYWORD)
                    {
                        // Slot[] needs a pin or batch destination without port, channel or ID. Its
                        // value is a number, a slot word's number or a variable, and a later
                        // Slot[] overwrites an earlier one.
                        if ((identifier.destination.isBatch == false && identifier.destination.isPin == false) || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isReferenceID == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Slot[]' must be set after an Alias, Batch, .Device[], or .Pin[] identifier in '{0}'.", _input);

                            return false;
                        }

                        identifier.slot = result.resultVariable;
                    }
                    else
                    {
                        // Brackets straight after the first name are a shorthand: the slot for a
                        // pin, IC or batch alias, or the index for an array, as in d0[2] or
                        // arr[i]. For any other destination the bracket falls through to the
                        // checks below and ends in the general error.
                        if (tok.previousToken.type == TOKEN_TYPE.NAME && tok.previousToken.previousToken == null)
                        {
                            if (identifier.destination.isIC == true || identifier.destination.isPin == true || identifier.destination.isArray == true || identifier.destination.isBatch == true)
                            {
                                identifier.slot = result.resultVariable;

                                continue;
                            }
                        }

                        // Reagent[] needs a plain pin or IC destination. A string reagent is
                        // wrapped in HASH; anything else is used as given.
                        if (tok.previousToken.type == TOKEN_TYPE.REAGENT_KEYWORD)
                        {
                            if (identifier.destination.isPin == false || identifier.destination.isChannel == true || identifier.destination.isPort == true || identifier.destination.isBatch == true || identifier.destination.isName == true || identifier.destination.isReferenceID == true)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Reagent[]' must be set after an Alias or .Pin[] identifier in '{0}'.", _input);

                                return false;
                            }

                            if (result.isStringValue == true)
                            {
                                identifier.reagent = string.Format("HASH(\"{0}\")", result.resultVariable);
                            }
                            else
                            {
                                identifier.reagent = result.resultVariable;
                            }
                        }
                        else if (tok.previousToken.type == TOKEN_TYPE.PORT_KEYWORD)
                        {
                            // Port[] needs a plain pin destination with no reagent, and a constant
                            // 0 to 9; variables are refused. The digit is later placed after the
                            // pin, as in d0:3.
                            if (identifier.destination.isPin == false || identifier.reagent != "" || identifier.destination.isBatch == true || identifier.destination.isName == true || identifier.destination.isReferenceID == true)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Port[]' must be set after an Alias or .Pin[] identifier in '{0}'.", _input);

                                return false;
                            }

                            if (result.isNumericValue == true)
                            {
                                if (result.numericValueResult < 0 || result.numericValueResult > 9)
                                {
                                    ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.Port[]' identifier must have a valid port number in '{0}'.", _input);

                                    return false;
                                }
                            }
                            else
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.Port[]' identifier must use a constant port number (and not a variable) in '{0}'.", _input);

                                return false;
                            }

                            identifier.destination.channelPort = result.resultVariable;
                            identifier.destination.isPort = true;
                        }
                        else if (tok.previousToken.type == TOKEN_TYPE.CHANNEL_KEYWORD)
                        {
                            // Channel[] needs Port[] first and a constant 0 to 7.
                            // IC.Pin[0].Port[3].Channel[5] ends with channelPort "3" and channel
                            // "5".
                            if (identifier.destination.isPin == false || identifier.destination.isPort == false || identifier.reagent != "" || identifier.destination.isBatch == true || identifier.destination.isName == true || identifier.destination.isReferenceID == true)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Modifier '.Channel[]' must be set after a .Port[] identifier in '{0}'.", _input);

                                return false;
                            }

                            if (result.isNumericValue == true)
                            {
                                if (result.numericValueResult < 0 || result.numericValueResult > 7)
                                {
                                    ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.Channel[]' identifier must have a valid channel number between 0 and 7 in '{0}'.", _input);

                                    return false;
                                }
                            }
                            else
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.Channel[]' identifier must use a constant channel number (and not a variable) in '{0}'.", _input);

                                return false;
                            }

                            identifier.destination.channel = result.resultVariable;
                            identifier.destination.isChannel = true;
                        }
                        else
                        {
                            // Brackets after any other token, such as a variable word in
                            // Setting[1], are rejected.
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Identifier between [ ] must be set after a device or array identifier, .Slot, .Reagent, .Pin, .Device or .Name modifiers in '{0}'.", _input);

                            return false;
                        }
                    }
                }
                else
                {
                    // Keyword tokens carry no value themselves; the bracket that follows reads
                    // their meaning through previousToken. A keyword with no bracket after it
                    // therefore changes nothing.
                    if (tok.type == TOKEN_TYPE.IC_KEYWORD || tok.type == TOKEN_TYPE.PIN_KEYWORD || tok.type == TOKEN_TYPE.DEVICE_KEYWORD || tok.type == TOKEN_TYPE.NAME_KEYWORD || tok.type == TOKEN_TYPE.SLOT_KEYWORD || tok.type == TOKEN_TYPE.REAGENT_KEYWORD || tok.type == TOKEN_TYPE.PORT_KEYWORD || tok.type == TOKEN_TYPE.CHANNEL_KEYWORD || tok.type == TOKEN_TYPE.IDREFERENCE_KEYWORD)
                    {
                        continue;
                    }

                    // After Channel[], nothing but dots and keywords may follow.
                    if (identifier.destination.isChannel)
                    {
                        string destinationType = "Channel";

                        ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Identifier of type {1} cannot be followed by any variable in '{0}'.", _input, destinationType);

                        return false;
                    }

                    // A later word of the form pinN, as in IC.pin2, is resolved through the
                    // built-in alias of that name and replaces the destination parsed so far. A
                    // four-letter pin word without such an alias, such as pin9, is an error.
                    if (tok.text.ToLower().StartsWith("pin") == true && tok.text.Length == 4)
                    {
                        if (declaredAliases.TryGetValue(tok.text.ToLower(), out string _aliasOf) == true)
                        {
                            Identifier result = new Identifier();

                            if (TryParse(new ReferencedString(_input, _aliasOf), ref result, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1) == false)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Impossible to process the built-in alias '{0}'. Check its declaration !", tok.text);
                            }

                            identifier = result;
                        }
                        else
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : '.pin_' identifier must have a pin number (ex: .Pin0). Impossible to parse '{0}'.", tok.text);

                            return false;
                        }
                    }
                    else
                    {
                        // sum, average, min and minimum are always batch modes. max and maximum
                        // become the variable when none is set yet, and the batch mode otherwise.
                        // Any other word becomes the variable, and a second variable is an error.
                        // isNotSet is true when a variable has already been recorded. So
                        // Device["X"].Temperature.Max sets variable Temperature and mode Max,
                        // while Pin[0].Maximum reads the variable Maximum.
                        string clearToken = tok.text.ToLower().Trim();

                        bool isBatchMode = batchModes.ContainsKey(clearToken);

                        bool isMinMax = clearToken == "max" || clearToken == "maximum";
                        bool isNotSet = identifier.variable != "";

                        if ((isMinMax == false && isBatchMode == true) || (isMinMax == true && isNotSet == true))
                        {
                            identifier.batchMode = tok.text;

                        }
                        else if (isNotSet == false)
                        {
                            identifier.variable = tok.text;
                        }
                        else
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Identifier '{0}' is already set with variable '{1}' and it cannot override '{2}'.", _input, tok.text, identifier.variable);

                            return false;
                        }
                    }
                }
            }

            if (identifier.destination.isSet == false)
            {
                ErrorMessages.Code_LogWarningFormat(ref _input, "Addresser : Incorrect format of identifier '{0}'. It must start by a variable, or IC.", _input);

                return false;
            }


            //** RESOLVE
            bool generated = false;

            // READ loads into the resultVariable chosen at the start of this call, or the one from
            // a replacing alias parse.
            if (_mode == Mode.READ)
            {
                generated = GenerateReadFunction(ref identifier, identifier.resultVariable, _input);
            }

            if (_mode == Mode.WRITE)
            {
                generated = GenerateWriteFunction(ref identifier, _writingValue, _input);
            }

            // NOP only validates and fills the Identifier, which is all that alias expansion
            // needs.
            if (_mode == Mode.NOP)
            {
                generated = true;
            }

            return generated;
        }

        /// <summary>
        /// Removes the first and last characters, which GetNextToken guarantees are a matching [
        /// and ], so "[import]" becomes "import". The inside is then parsed as a READ, so it yields
        /// a value name plus any load commands it needs.
        /// </summary>
        private static bool ParseArgNodeIntoVariable(ReferencedString _input, TOKEN_TYPE _specialParseModel, ref Identifier resultIdentifier, int recursivityLevel)
        {
            _input = new ReferencedString(_input, _input.text.Substring(1, _input.text.Length - 2));

            return TryParse(_input, ref resultIdentifier, Mode.READ, "", _specialParseModel, recursivityLevel);
        }

        /// <summary>
        /// Cuts one token starting at _startIndex and moves _startIndex past it. Tests run in this
        /// order: a dot, then a quoted string, then a bracket group, and otherwise a name running
        /// up to the next dot or [. A stray ] therefore becomes part of a name.
        /// </summary>
        private static bool GetNextToken(ref ReferencedString _phrase, ref int _startIndex, out Token _token)
        {
            if (_startIndex >= _phrase.text.Length)
            {
                _token = null;

                return false;
            }

            if (_phrase.text[_startIndex] == '.')
            {
                _token = new Token(".", TOKEN_TYPE.DOT);

                _startIndex += 1;

                return true;
            }

            // A quoted string is taken whole, quotes included, using the length
            // Tokenizer.GetRegexMatchLength reports for the STRING pattern from this position, so
            // dots or brackets inside the quotes do not split it. If the length is zero, the
            // character is handled by the later rules.
            if (Tokenizer.allStringSeparators.Contains(_phrase.text[_startIndex]))
            {
                string regex = "";
                foreach (var pair in Tokenizer.regex_types)
                {
                    if (pair.Key == Tokenizer.TOKENTYPE.STRING)
                    {
                        regex = pair.Value;
                        break;
                    }
                }
                if (regex != "")
                {
                    int length = Tokenizer.GetRegexMatchLength(_phrase.text.Substring(_startIndex), regex, _phrase, 0, ref _phrase);

                    if (length > 0)
                    {
                        _token = new Token(_phrase.text.Substring(_startIndex, length), TOKEN_TYPE.NAME);

                        _startIndex += length;

                        return true;
                    }
                }
            }

            // Brackets are matched by depth, so "[a[1]].Setting" yields the token "[a[1]]"; the
            // recursive argument parse handles the inner brackets later.
            if (_phrase.text[_startIndex] == '[')
            {
                int squareBracketCount = 1;

                for (int endIndex = _startIndex + 1; endIndex < _phrase.text.Length; endIndex++)
                {
                    if (_phrase.text[endIndex] == '[')
                    {
                        squareBracketCount++;
                    }
                    else if (_phrase.text[endIndex] == ']')
                    {
                        squareBracketCount--;

                        if (squareBracketCount == 0)
                        {
                            _token = new Token(_phrase.text.Substring(_startIndex, endIndex - _startIndex + 1), TOKEN_TYPE.SQUARE_ARG);

                            _startIndex = endIndex + 1;

                            return true;
                        }
                    }
                }

                // An unmatched [ leaves _startIndex unchanged, which TryParse detects by comparing
                // it with the text length.
                ErrorMessages.Code_LogWarningFormat(ref _phrase, "Addresser : Incorrect number of brackets [ ] in identifier '{0}' !", _phrase.text);

                _token = null;

                return false;
            }

            // The scan starts at _startIndex + 1, so the first character is always included and a
            // name is never empty.
            for (int endIndex = _startIndex + 1; endIndex < _phrase.text.Length; endIndex++)
            {
                if (_phrase.text[endIndex] == '.' || _phrase.text[endIndex] == '[')
                {
                    _token = new Token(_phrase.text.Substring(_startIndex, endIndex - _startIndex), TOKEN_TYPE.NAME);

                    _startIndex = endIndex;

                    return true;
                }
            }

            // No separator remains, so the name runs to the end of the text.
            _token = new Token(_phrase.text.Substring(_startIndex, _phrase.text.Length - _startIndex), TOKEN_TYPE.NAME);

            _startIndex = _phrase.text.Length;

            return true;
        }

        /// <summary>
        /// Appends the lines that load the identifier's value into _resultVariable. It picks a form
        /// by testing the destination in a fixed order: constant, variable, channel, array element,
        /// pin, plain batch, named batch, reference ID. Constants and variables emit nothing and
        /// instead replace resultVariable. Defaults for an unnamed variable and the batch-mode code
        /// are written back into the Identifier through ref.
        /// </summary>
        private static bool GenerateReadFunction(ref Identifier _identifier, string _resultVariable, ReferencedString _inputIdentifierText)
        {
            if (_identifier.destination.isConst == true)
            {
                _identifier.resultVariable = _identifier.destination.varName;

                // The constant's text is tested as a number with Translator's style and culture.
                // The result fills isNumericValue and numericValueResult, which the .Pin[],
                // .Port[] and .Channel[] range checks rely on.
                _identifier.isNumericValue = decimal.TryParse(_identifier.resultVariable, Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE, out _identifier.numericValueResult);

                return true;
            }

            if (_identifier.destination.isVar == true)
            {
                _identifier.resultVariable = _identifier.destination.varName;

                return true;
            }

            // A channel read needs Port[] and Channel[], no variable word, and a two-character pin
            // starting with d. IC.Pin[0].Port[3].Channel[5] read into r gives "L r d0:3 Channel5".
            if (_identifier.destination.isPort == true)
            {
                if (_identifier.destination.isChannel != true)
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel must be defined by a '.Port[]' and a '.Channel[]' in '{0}'.", _inputIdentifierText);

                    return false;
                }

                if (_identifier.variable != "")
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel cannot specify a '.variable' in '{0}'.", _inputIdentifierText);

                    return false;
                }

                if (_identifier.destination.pin.Length != 2 || _identifier.destination.pin[0] != 'd')
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel must specify a constant '.Pin[]' modifier without a variable in '{0}'.", _inputIdentifierText);

                    return false;
                }

                CommandsResult.Add(string.Format("L {0} {1}:{2} Channel{3}", _resultVariable, _identifier.destination.pin, _identifier.destination.channelPort, _identifier.destination.channel));

                return true;
            }

            bool isSlot = false;
            bool isSlotNumeric = false;
            int slotNumericValue = -1;

            // The slot counts as numeric only when it parses as an int. "2", and numbers from
            // import, export or content, are numeric; variable names are not.
            if (_identifier.slot != "")
            {
                isSlot = true;

                int t;
                if (int.TryParse(_identifier.slot, out t) == true)
                {
                    slotNumericValue = t;
                    isSlotNumeric = true;
                }
            }

            // Array access uses a new auto variable t for the address and one of two forms chosen
            // by Translator.useLegacyStack. For an array stored as uVar_arr, arr[2] read into r
            // gives "MOVE_GET t uVar_arr_offset2" then "GET r db t"; the legacy form gives "MOVE
            // sp uVar_arr_offset3" then "POP r".
            if (_identifier.destination.isArray == true && isSlot == true)
            {
                var resultVariable = Translator.GetNewAutoVarDeclared();

                if (isSlotNumeric == true)
                {
                    // Bounds are checked only for constant indexes, and only when the array's
                    // length is known; a length of 4 accepts 0 to 3.
                    if (Translator.ArrayIdentifiers.TryGetValue(_identifier.destination.varName, out int arrayLength) == true)
                    {
                        if (slotNumericValue < 0)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative array index {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                            return false;
                        }

                        if (slotNumericValue >= arrayLength)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid array index {1} for an array of size {2} (maximum index is {3}) in '{0}'.", _inputIdentifierText, slotNumericValue, arrayLength, arrayLength - 1);

                            return false;
                        }
                    }

                    // Both legacy read forms point one above the plain index before the POP:
                    // offset{n+1} for a constant, and offset1 plus the index for a variable.
                    if (Translator.useLegacyStack == true)
                    {
                        CommandsResult.Add(string.Format("MOVE sp {0}_offset{1}", _identifier.destination.varName, (slotNumericValue + 1).ToString()));
                    }
                    else
                    {
                        CommandsResult.Add(string.Format("MOVE_GET {2} {0}_offset{1}", _identifier.destination.varName, slotNumericValue.ToString(), resultVariable));
                    }
                }
                else
                {
                    if (Translator.useLegacyStack == true)
                    {
                        CommandsResult.Add(string.Format("ADD sp {0}_offset1 {1}", _identifier.destination.varName, _identifier.slot));
                    }
                    else
                    {
                        CommandsResult.Add(string.Format("ADD {2} {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot, resultVariable));
                    }
                }

                // The load step uses the address set up above: a POP into the result on the legacy
                // stack, otherwise a GET with db and the temporary.
                if (Translator.useLegacyStack == true)
                {
                    CommandsResult.Add(string.Format("POP {0}", _resultVariable));
                }
                else
                {
                    CommandsResult.Add(string.Format("GET {0} db {1}", _resultVariable, resultVariable));
                }

                return true;
            }

            // Plain pin or IC access. isBatch, isName and isReferenceID are excluded here because
            // IC leaves isPin true under those modifiers.
            if (_identifier.destination.isPin == true && _identifier.destination.isBatch != true && _identifier.destination.isName != true && _identifier.destination.isReferenceID != true)
            {
                // Reagent reads cannot take a slot. The variable picks the mode, case ignored:
                // Contents by default, content or contents 0, required 1, recipe 2.
                // d0.Reagent[iron].Required read into r gives "LR r d0 1 HASH("Iron")".
                if (_identifier.reagent != "")
                {
                    if (isSlot == true)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to read a Reagent in a Slot in '{0}'.", _inputIdentifierText);

                        return false;
                    }

                    if (_identifier.variable == "")
                    {
                        _identifier.variable = "Contents";
                    }

                    Dictionary<string, int> reagentModes = new Dictionary<string, int>()
                    {
                        { "content", 0 },
                        { "contents", 0 },
                        { "required", 1 },
                        { "recipe", 2 }
                    };

                    int result_ReagentMode = 0;

                    if (reagentModes.TryGetValue(_identifier.variable.ToLower(), out result_ReagentMode) == false)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Unknown ReagentMode '{1}' in '{0}'.", _inputIdentifierText, _identifier.variable);

                        return false;
                    }

                    CommandsResult.Add(string.Format("LR {0} {1} {2} {3}", _resultVariable, _identifier.destination.pin, result_ReagentMode, _identifier.reagent));

                    return true;
                }

                // Slot reads default to the Quantity variable, so d0[1] read into r gives "LS r d0
                // 1 Quantity". Negative constant slots are refused.
                if (isSlot == true)
                {
                    if (_identifier.variable == "")
                    {
                        _identifier.variable = "Quantity";
                    }

                    if (isSlotNumeric == true && slotNumericValue < 0)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                        return false;
                    }

                    CommandsResult.Add(string.Format("LS {0} {1} {2} {3}", _resultVariable, _identifier.destination.pin, _identifier.slot, _identifier.variable));

                    return true;
                }

                // Plain reads default to Setting; IC.Pin[1].On read into r gives "L r d1 On".
                if (_identifier.variable == "")
                {
                    _identifier.variable = "Setting";
                }
                CommandsResult.Add(string.Format("L {0} {1} {2}", _resultVariable, _identifier.destination.pin, _identifier.variable));

                return true;
            }

            // From here on the destination is a batch, a named batch or a reference ID. The batch
            // mode defaults to Average and is replaced by its code from batchModes, so "Max"
            // becomes "3".
            if (_identifier.batchMode == "")
            {
                _identifier.batchMode = "Average";
            }

            int result_BatchMode = 0;

            if (batchModes.TryGetValue(_identifier.batchMode.ToLower(), out result_BatchMode) == false)
            {
                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Unknown BatchMode '{1}' in '{0}'.", _inputIdentifierText, _identifier.batchMode);

                return false;
            }

            _identifier.batchMode = result_BatchMode.ToString();

            // IC.Device["X"].Temperature.Max read into r gives "LB r HASH("X") Temperature 3".
            // With a slot, LBS inserts the slot before the variable, and the variable defaults to
            // Quantity.
            if (_identifier.destination.isBatch == true && _identifier.destination.isName != true )
            {
                if (isSlot == true)
                {
                    if (_identifier.variable == "")
                    {
                        _identifier.variable = "Quantity";
                    }

                    if (isSlotNumeric == true && slotNumericValue < 0)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                        return false;
                    }

                    CommandsResult.Add(string.Format("LBS {0} {1} {2} {3} {4}", _resultVariable, _identifier.destination.hashDevice, _identifier.slot, _identifier.variable, _identifier.batchMode));

                    return true;
                }

                if (_identifier.variable == "")
                {
                    _identifier.variable = "Setting";
                }

                CommandsResult.Add(string.Format("LB {0} {1} {2} {3}", _resultVariable, _identifier.destination.hashDevice, _identifier.variable, _identifier.batchMode));

                return true;
            }

            // Named batches also need the device hash. LBNS and LBN put the name hash after it and
            // otherwise follow the LBS and LB layouts.
            if (_identifier.destination.isName == true)
            {
                if (_identifier.destination.hashDevice == "")
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A .Device[] modifier must be set before using .Name[] in '{0}'.", _inputIdentifierText);

                    return false;
                }

                if (isSlot == true)
                {
                    if (_identifier.variable == "")
                    {
                        _identifier.variable = "Quantity";
                    }

                    if (isSlotNumeric == true && slotNumericValue < 0)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                        return false;
                    }

                    CommandsResult.Add(string.Format("LBNS {0} {1} {2} {3} {4} {5}", _resultVariable, _identifier.destination.hashDevice, _identifier.destination.hashName, _identifier.slot, _identifier.variable, _identifier.batchMode));

                    return true;
                }

                if (_identifier.variable == "")
                {
                    _identifier.variable = "Setting";
                }

                CommandsResult.Add(string.Format("LBN {0} {1} {2} {3} {4}", _resultVariable, _identifier.destination.hashDevice, _identifier.destination.hashName, _identifier.variable, _identifier.batchMode));

                return true;
            }

            // Reference-ID reads address one device by number; IC.ID[123].On read into r gives "LD
            // r 123 On".
            if (_identifier.destination.isReferenceID == true)
            {
                if (_identifier.variable == "")
                {
                    _identifier.variable = "Setting";
                }

                CommandsResult.Add(string.Format("LD {0} {1} {2}", _resultVariable, _identifier.destination.referenceId, _identifier.variable));

                return true;
            }

            // Any other destination produces no command but still reports success.
            return true;
        }

        /// <summary>
        /// Builds one store line by choosing a format, then filling it from one fixed argument
        /// list: {0} value, {1} pin, {2} variable, {3} device hash, {4} slot, {5} name hash, {6}
        /// port, {7} channel, {8} reference ID. Array writes first emit their index setup lines.
        /// Destinations are tested in the same order as reads, and constants cannot be written.
        /// </summary>
        private static bool GenerateWriteFunction(ref Identifier _identifier, string _inputValue, ReferencedString _inputIdentifierText)
        {
            String format = "";



            if (_identifier.destination.isConst == true)
            {
                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to write a value on the constant '{0}'. Change it to a VAR declaration to be able to edit it.", _inputIdentifierText);

                return false;
            }

            if (_identifier.destination.isVar == true)
            {
                // The variable's name goes into the format itself, so writing 5 to x stored as
                // uVar_x gives "MOVE uVar_x 5".
                format = "MOVE " + _identifier.destination.varName + " {0}";
            }
            else if (_identifier.destination.isPort == true)
            {
                // Same checks as the channel read; setting IC.Pin[0].Port[3].Channel[5] to v gives
                // "S d0:3 Channel5 v".
                if (_identifier.destination.isChannel != true)
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel must be defined by a '.Port[]' and a '.Channel[]' in '{0}'.", _inputIdentifierText);

                    return false;
                }

                if (_identifier.variable != "")
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel cannot specify a '.variable' in '{0}'.", _inputIdentifierText);

                    return false;
                }

                if (_identifier.destination.pin.Length != 2 || _identifier.destination.pin[0] != 'd')
                {
                    ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A Channel must specify a constant '.Pin[]' modifier without a variable in '{0}'.", _inputIdentifierText);

                    return false;
                }

                format = "S {1}:{6} Channel{7} {0}";
            }
            else
            {
                bool isSlot = false;
                bool isSlotNumeric = false;
                int slotNumericValue = -1;

                if (_identifier.slot != "")
                {
                    isSlot = true;

                    int t;
                    if (int.TryParse(_identifier.slot, out t) == true)
                    {
                        slotNumericValue = t;
                        isSlotNumeric = true;
                    }
                }

                // Array writes mirror array reads but use different legacy offsets: offset{n} for
                // a constant index, and offset0 plus the index for a variable, followed by a PUSH
                // of the value. The newer form ends with "PUT db t value".
                if (_identifier.destination.isArray == true && isSlot == true)
                {
                    var resultVariable = Translator.GetNewAutoVarDeclared();

                    if (isSlotNumeric == true)
                    {
                        if (Translator.ArrayIdentifiers.TryGetValue(_identifier.destination.varName, out int arrayLength) == true)
                        {
                            if (slotNumericValue < 0)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative array index {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                                return false;
                            }

                            if (slotNumericValue >= arrayLength)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid array index {1} for an array of size {2} (maximum index is {3}) in '{0}'.", _inputIdentifierText, slotNumericValue, arrayLength, arrayLength - 1);

                                return false;
                            }
                        }

                        if (Translator.useLegacyStack == true)
                        {
                            CommandsResult.Add(string.Format("MOVE sp {0}_offset{1}", _identifier.destination.varName, slotNumericValue.ToString()));
                        }
                        else
                        {
                            CommandsResult.Add(string.Format("MOVE_PUT {2} {0}_offset{1}", _identifier.destination.varName, slotNumericValue.ToString(), resultVariable));
                        }
                    }
                    else
                    {
                        if (Translator.useLegacyStack == true)
                        {
                            CommandsResult.Add(string.Format("ADD sp {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot));
                        }
                        else
                        {
                            CommandsResult.Add(string.Format("ADD {2} {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot, resultVariable));
                        }
                    }

                    if (Translator.useLegacyStack == true)
                    {
                        format = "PUSH {0}";
                    }
                    else
                    {
                        // The auto variable is formatted in now, and " {0}" is appended so the
                        // value fills in at the end.
                        format = string.Format("PUT db {0}", resultVariable) + " {0}";
                    }
                }
                else if (_identifier.destination.isPin == true && _identifier.destination.isBatch != true && _identifier.destination.isName != true && _identifier.destination.isReferenceID != true)
                {
                    if (_identifier.destination.pin == "")
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to write a value without specifying a .Pin[] or Device in '{0}'.", _inputIdentifierText);

                        return false;
                    }

                    // Setting is assigned before the slot test, so a slot write with no variable
                    // also uses Setting, whereas the slot read defaults to Quantity.
                    if (_identifier.variable == "")
                    {
                        _identifier.variable = "Setting";
                    }

                    if (_identifier.reagent != "")
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to write a value to a reagent in '{0}'.", _inputIdentifierText);

                        return false;
                    }

                    if (isSlot == true)
                    {
                        if (isSlotNumeric == true && slotNumericValue < 0)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                            return false;
                        }

                        // Setting d0[1].Open to v gives "SS d0 1 Open v".
                        format = "SS {1} {4} {2} {0}";
                    }
                    else
                    {
                        // Setting IC.Pin[2].On to 1 gives "S d2 On 1".
                        format = "S {1} {2} {0}";
                    }
                }
                else
                {
                    // The mode is normalised as for reads, but no write format contains it, so
                    // batch stores carry no mode.
                    if (_identifier.batchMode == "")
                    {
                        _identifier.batchMode = "Average";
                    }

                    int result_BatchMode = 0;

                    if (batchModes.TryGetValue(_identifier.batchMode.ToLower(), out result_BatchMode) == false)
                    {
                        ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Unknown BatchMode '{1}' in '{0}'.", _inputIdentifierText,_identifier.batchMode);

                        return false;
                    }

                    _identifier.batchMode = result_BatchMode.ToString();

                    if (_identifier.destination.isBatch == true && _identifier.destination.isName != true)
                    {
                        if (isSlot == true)
                        {
                            if (_identifier.variable == "")
                            {
                                _identifier.variable = "Quantity";
                            }

                            if (isSlotNumeric == true && slotNumericValue < 0)
                            {
                                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, slotNumericValue);

                                return false;
                            }

                            // With a slot and no variable, this gives "SBS h 0 Quantity v" for
                            // device hash h, slot 0 and value v.
                            format = "SBS {3} {4} {2} {0}";
                        }
                        else
                        {
                            if (_identifier.variable == "")
                            {
                                _identifier.variable = "Setting";
                            }

                            // Setting IC.Device[h].On to 1 gives "SB h On 1".
                            format = "SB {3} {2} {0}";
                        }
                    }
                    else if (_identifier.destination.isName == true)
                    {
                        if (_identifier.destination.hashDevice == "")
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : A .Device[] modifier must be set before using .Name[] in '{0}'.", _inputIdentifierText);

                            return false;
                        }

                        // Slot writes to a named batch are refused.
                        if (isSlot == true)
                        {
                            ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to write a value to slot in a batch name device (not implemented in Stationeers yet) in '{0}'.", _inputIdentifierText);

                            return false;
                        }

                        if (_identifier.variable == "")
                        {
                            _identifier.variable = "Setting";
                        }

                        format = "SBN {3} {5} {2} {0}";
                    }
                    else if (_identifier.destination.isReferenceID == true)
                    {
                        if (_identifier.variable == "")
                        {
                            _identifier.variable = "Setting";
                        }

                        // Setting IC.ID[123].On to 1 gives "SD 123 On 1".
                        format = "SD {8} {2} {0}";
                    }
                }
            }

            // format stays empty when the destination reaches the batch branch without batch, name
            // or ID flags, so no line can be built.
            if (format == "")
            {
                ErrorMessages.Code_LogWarningFormat(ref _inputIdentifierText, "Addresser : Impossible to write a wrongly formatted identifier '{0}'.", _inputIdentifierText);

                return false;
            }

            // String.Format ignores arguments a format does not reference, so every format can
            // share this one argument list.
            string resultLine = String.Format(format, _inputValue, _identifier.destination.pin, _identifier.variable, _identifier.destination.hashDevice, _identifier.slot, _identifier.destination.hashName, _identifier.destination.channelPort, _identifier.destination.channel, _identifier.destination.referenceId);

            CommandsResult.Add(resultLine);

            return true;
        }
    }
}
