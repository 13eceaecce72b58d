/*
 * Splits source lines into a flat list of ProgramNode tokens by testing an ordered list of
 * start-anchored regular expressions against the front of each trimmed line. ProcessInputString
 * walks the lines. TokenizeString peels off one token per recursive call until the line is used
 * up. GetRegexMatchLength measures each match by deleting it and comparing lengths. Identifiers
 * are extended until their square brackets balance, so an indexed name stays one token. Each node
 * records its 1-based source line, a position counter that keeps rising across lines, and its
 * character offset and length within the line.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using jalledex.basicIC10Compiler.Utils;
using System;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// A program node is an instance of a tokenized format.
    /// </summary>
    public class ProgramNode
    {

        /// <summary>
        /// The source unformated input.
        /// </summary>
        public string text = "";
        /// <summary>
        /// The node key.
        /// </summary>
        public ReferencedString key;
        /// <summary>
        /// The token type.
        /// </summary>
        public Tokenizer.TOKENTYPE tokenType;
        /// <summary>
        /// The node type.
        /// </summary>
        public Lexer.NODETYPE nodeType;
        /// <summary>
        /// Left UNDEFINED by the token constructor and supplied directly by the grammar
        /// constructor.
        /// </summary>
        public Parser.GRAMMARTYPE grammarType;
        /// <summary>
        /// The next node.
        /// </summary>
        public ProgramNode nextNode;
        /// <summary>
        /// The previous node.
        /// </summary>
        public ProgramNode previousNode;


        /// <summary>
        /// Holds the first 20 characters of the remaining line text (with " ..." appended when cut)
        /// for warnings; keeps "Unknown" unless assigned.
        /// </summary>
        public string tokenErrorRef = "Unknown";
        /// <summary>
        /// The node childs.
        /// </summary>
        public List<ProgramNode> childs = new List<ProgramNode>();
        /// <summary>
        /// A running counter set by TokenizeString; see ProcessInputString for how it keeps rising
        /// across lines.
        /// </summary>
        public int tokenPosition;
        /// <summary>
        /// Stays -1 until ProcessInputString sets the 1-based index of the input line.
        /// </summary>
        public int sourceLine = -1;
        public decimal decimalValue = 0.0m;

        public bool fromInput = false;
        public bool hasValue = false;

        /// <summary>
        /// Allocated variable according to Maps in Compiler.
        /// </summary>
        public string allocatedVariable = "";

        /// <summary>
        /// Scope name for functions only.
        /// </summary>
        public string functionScope = "undefined";

        /// <summary>
        /// Public ctor
        /// </summary>
        public ProgramNode(string _text, ReferencedString _key, Tokenizer.TOKENTYPE _type)
        {
            text = _text;
            key = _key;
            tokenType = _type;
            // Only this constructor sets fromInput, so grammar-built nodes keep false.
            fromInput = true;

            // The grammar type is unknown while tokenizing; nodeType is not set by this
            // constructor.
            grammarType = Parser.GRAMMARTYPE.UNDEFINED;
        }

        /// <summary>
        /// Ctor.
        /// </summary>

        public ProgramNode(string _text, ReferencedString _key, Parser.GRAMMARTYPE _type)
        {

            text = _text;
            key = _key;
            // Grammar-built nodes come from no token, so both the token type and the node type are
            // marked UNDEFINED.
            tokenType = Tokenizer.TOKENTYPE.UNDEFINED;
            nodeType = Lexer.NODETYPE.UNDEFINED;
            grammarType = _type;
        }

    }

    public static class Tokenizer
    {
        /// <summary>
        /// Given in milliseconds and turned into a 0.1 s TimeSpan for the timeout field below.
        /// </summary>
        private const float REGEX_TIMEOUT = 100; //ms Timeout for regex.

        /// <summary>
        /// Gates the per-regex trace and the final token-type dump.
        /// </summary>
        static bool LOG_ENABLED = false;

        //#### Types enum
        public enum TOKENTYPE
        {
            UNDEFINED,
            EOL,
            /// <summary>
            /// A lone '='; "==" is tried first and becomes OPERATOR_LOW.
            /// </summary>
            ASSIGNER,
            /// <summary>
            /// In regex_types this covers "&amp;&amp;", "*" and "/".
            /// </summary>
            OPERATOR_PRIO,
            /// <summary>
            /// Covers comparisons (&gt;=, &lt;=, !=, ==, &gt;, &lt;) and "||".
            /// </summary>
            OPERATOR_LOW,
            OPERATOR_LESS,
            OPERATOR_PLUS, 
            PARENTHESIS_BEGIN,
            PARENTHESIS_END,
            COMMA,
            VALUE,
            BOOL,
            STRING,
            /// <summary>
            /// Includes names with an optional '@' prefix, dots and brackets, plus a lone '%'.
            /// </summary>
            IDENTIFIER,
            COMMENT,
            /// <summary>
            /// A name followed by ':', tried before IDENTIFIER so "loop:" does not split into
            /// "loop" and an unmatched ':'.
            /// </summary>
            LABEL,
        }

        //#### Variables
        static char[] trimmedChars = new char[] { '\r', ' ', '\t' };
        //#### Regex types

        public static List<KeyValuePair<TOKENTYPE, string>> regex_types = new List<KeyValuePair<TOKENTYPE, string>>()
        {   
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.COMMENT, @"^(\#[\*\w\p{So} '´’""'“”,.;:?!%=\|\&()_\+\*\>\<\\\/\[\]\#-]+)$"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.COMMENT, @"^(\#[\*\w\p{So} '´’""'“”,.;:?!%=\|\&()_\+\*\>\<\\\/\[\]\#-]+)\r?\n"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.STRING, @"^([""'“”]{1}[\*\w '´’,.;:?!%=()_\[\]-]+[""'“”]{1})"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.VALUE, @"^(\d+\.?\d*)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.BOOL, @"^(true)\b"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.BOOL, @"^(false)\b"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\>\=)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\<\=)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\!\=)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\=\=)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\>)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\<)"), 
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.ASSIGNER, @"^(\=)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LOW, @"^(\|\|)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_PLUS, @"^(\+)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_LESS, @"^(\-)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_PRIO, @"^(\&\&)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_PRIO, @"^(\*)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.OPERATOR_PRIO, @"^(\/)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.PARENTHESIS_BEGIN, @"^(\()"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.PARENTHESIS_END, @"^(\))"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.COMMA, @"^(,)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.LABEL, @"^([a-z]+[a-z0-9_-]*\:)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.IDENTIFIER, @"^(@?[a-z]+[a-z0-9_.\[\]]*)"),
            new KeyValuePair<TOKENTYPE, string>(TOKENTYPE.IDENTIFIER, @"^(%)"),
            
        };
        /// <summary>
        /// Used only to continue an unbalanced identifier; the trailing '-' in the class is
        /// literal, and '*' allows a zero-length match, which the caller treats as failure.
        /// </summary>
        private const string EXTENDED_IDENTIFIER = @"^(['´’""'“”@a-z0-9_.\[\]\d-]*)";





        //#### String separators 
        public static List<char> allStringSeparators = new List<char>()
        {
                '\'',
                '´',
                '’',
                '"',
                '\"',
                '\'',
                '“',
                '”'
        };

        /// <summary>
        /// Timeout for regex exec.
        /// </summary>
        static TimeSpan timeout = TimeSpan.FromSeconds(REGEX_TIMEOUT / 1000f); //ms Timeout for regex.

        //########## FUNCTIONS
        private static string TrimLine(string _input)
        {
            // Strips carriage returns, spaces and tabs first, then any other whitespace.
            return _input.Trim(trimmedChars).Trim();
        }

        public static List<ProgramNode> ProcessInputString(List<ReferencedString> _input)
        {
            List<ProgramNode> lineResult = new List<ProgramNode>();
            List<ProgramNode> globalResult = new List<ProgramNode>();
            // Serves as the starting tokenPosition for each line, not as a character count.
            int charCount = 0;

            for (int i = 0; i < _input.Count; i++)
            {
                ReferencedString currInput = _input[i];
                charCount++;

                // TokenizeString replaces this list only when it reaches the end of the line, so
                // clearing it means a line with no usable result adds nothing.
                lineResult.Clear();

                ReferencedString r = new ReferencedString(currInput);
                r.text = TrimLine(currInput.text);


                // Starts with an empty accumulator and character offset 0 for this line.
                TokenizeString(new KeyValuePair<List<ProgramNode>, ReferencedString>(new List<ProgramNode>(), r), charCount, i, ref lineResult, 0);


                foreach (var _p in lineResult)
                {
                    _p.sourceLine = i + 1;

                    // Raises the counter to the last position used on this line so the next line
                    // continues after it.
                    if(_p.tokenPosition > charCount)
                    {
                        charCount = _p.tokenPosition;
                    }

                    globalResult.Add(_p);
                }
            }

            // An input that yields no tokens at all is reported once and produces null rather than
            // an empty list.
            if (globalResult.Count == 0) 
            {
                ReferencedString emptyRef = new ReferencedString("", ReferencedString.StringType.Undefined, ReferencedString.StringPriority.Undefined, 1, 0, 1);
                ErrorMessages.Code_LogWarning(ref emptyRef, "Tokenizer: Impossible to tokenize input ! No result found !");
                return null;
            }

            if (LOG_ENABLED)
            {
                StringBuilder sb = new StringBuilder();

                foreach (var _p in globalResult)
                {
                    sb.AppendFormat("{0} ", _p.tokenType.ToString());
                }

                ErrorMessages.App_LogFormat("Tokenizer: Result : '{0}'.", sb.ToString());
            }

            return globalResult;
        }

        static void TokenizeString(KeyValuePair<List<ProgramNode>, ReferencedString> _KVP_input, int _tokenPosition, int _lineNumber, ref List<ProgramNode> result, int _charNumber)
        {
            int endMatch;
            string tokenErrorRef;

            ReferencedString _ref = _KVP_input.Value;

            // Shortens long text so warnings stay readable.
            if (_KVP_input.Value.text.Length > 20)
            {
                tokenErrorRef = _KVP_input.Value.text.Substring(0, 20) + " ...";
            }
            else
            {
                tokenErrorRef = _KVP_input.Value.text;
            }


            // The first pattern with a non-zero match wins, so list order decides ties: ">="
            // precedes ">", "==" precedes "=", and LABEL and BOOL precede IDENTIFIER. IgnoreCase
            // lets "TRUE" and uppercase names match too.
            foreach (var type in regex_types)
            {
                endMatch = GetRegexMatchLength(_KVP_input.Value.text, type.Value, tokenErrorRef, _lineNumber, ref _ref);

                // A timeout or regex error also yields 0, so that pattern is simply skipped.
                if (endMatch != 0)
                {
                    // If it's an identifier we 
                    // try do capture operators between square brackets.
                    if(type.Key == TOKENTYPE.IDENTIFIER)
                    {
                        // For "d0[i-1]" the identifier pattern stops at "d0[i" (length 4, one open
                        // bracket); EXTENDED_IDENTIFIER then adds "-1]", giving length 7 and
                        // balanced brackets.
                        while (!isBalancedBrackets(_KVP_input.Value.text.Substring(0, endMatch)))
                        {
                            // extract the substring to check the next operator. 
                            string substring = _KVP_input.Value.text.Substring(endMatch);

                            // Stops when the line ends before a closing bracket, leaving the
                            // identifier unbalanced.
                            if (substring.Length == 0) 
                            {
                                break;
                            }

                            // Spaces are absorbed one at a time because EXTENDED_IDENTIFIER does
                            // not match them.
                            if (substring[0] == ' ')
                            {
                                endMatch++;
                            }
                            else
                            {

                                // apply other expression to continue the identifier.
                                int newMatch = GetRegexMatchLength(substring, EXTENDED_IDENTIFIER, tokenErrorRef, _lineNumber, ref _ref);
                      
                                // if regex failed.
                                if (newMatch <= 0)
                                {
                                    // A character such as '+' matches zero length here, so the
                                    // identifier ends at the current length.
                                    break;
                                }
                                else
                                {
                                    endMatch += newMatch;
                                }
                            }

                        }
                    }

                    // New identifier found.
                    ProgramNode pn = new ProgramNode(TrimLine(_KVP_input.Value.text.Substring(0, endMatch)), new ReferencedString(_KVP_input.Value, TrimLine(_KVP_input.Value.text.Substring(0, endMatch))), type.Key);

                    // The offset counts only matched lengths, because the remainder is trimmed
                    // before the next call.
                    pn.key.charRef = _charNumber;
                    // The untrimmed match length, which can include spaces absorbed inside
                    // brackets.
                    pn.key.charLength = endMatch;

                    pn.tokenErrorRef = tokenErrorRef;
                    // Each recursive call adds one, so tokens on one line get consecutive
                    // positions.
                    pn.tokenPosition = _tokenPosition;

                    // Comment tokens also have their key tagged, so later stages can tell them
                    // apart.
                    if (type.Key == TOKENTYPE.COMMENT)
                    {
                        pn.key.type = ReferencedString.StringType.Comment;
                    }

                    // Add the new token to the list.
                    List<ProgramNode> r = new List<ProgramNode>(_KVP_input.Key);
                    // The list is copied before adding, so each recursion level holds its own
                    // prefix of the line's tokens.
                    r.Add(pn);

                    // Apply regex to all next sub strings.
                    ReferencedString newInputSubString = new ReferencedString(_KVP_input.Value, TrimLine(_KVP_input.Value.text.Substring(endMatch)));

                    // The line is fully consumed, so the accumulated tokens become the caller's
                    // result.
                    if (newInputSubString.text.Length == 0)
                    {
                        result = r;
                        return;
                    }

                    // Continues on the rest of the line with the next position and the advanced
                    // character offset.
                    TokenizeString(new KeyValuePair<List<ProgramNode>, ReferencedString>(r, newInputSubString), _tokenPosition + 1, _lineNumber, ref result, _charNumber + endMatch);
                    return;
                }
            }

            // When no Token has been found.
            if (_KVP_input.Value.text.Length > 0)
            {
                // result is not assigned on this path, so the caller keeps the list it passed in
                // for this line.
                ErrorMessages.Code_LogWarningFormat(ref _ref, "Tokenizer: No match found for input '{0}' !", tokenErrorRef);
            }

            return;
        }

        public static bool isBalancedBrackets(string _input)
        {
            // Counts net bracket depth only; order is ignored, so "][" also counts as balanced.
            int balancedBrackets = 0;

            for (int i = 0; i < _input.Length; i++)
            {
                if(_input[i] == '[' )
                {
                    balancedBrackets++;
                }

                if(_input[i] == ']')
                {
                    balancedBrackets--;
                }
            }

            return balancedBrackets == 0;
        }

        /// <summary>
        /// Get the size of the Regex match from the beginning.
        /// </summary>
        /// <param name="_input">Input text string.</param>
        /// <param name="_regex">RegEx to apply.</param>
        /// <returns></returns>
        public static int GetRegexMatchLength(string _input, string _regex, string _tokenErrorRef, int _lineNumber, ref ReferencedString _reference)
        {
            string remainder;

            // Length before replacement, compared with what is left after the match is removed.
            int length = _input.Length;

            try
            {
                if (LOG_ENABLED)
                {
                    ErrorMessages.App_LogFormat("Tokenizer: Applying Regex '{0}' to input '{1}' ...", _regex, _tokenErrorRef);
                }

                // Every pattern is anchored with '^' and not multiline, so at most one match at
                // the start of the input is removed.
                remainder = Regex.Replace(_input, _regex, "", RegexOptions.IgnoreCase, timeout);
            }
            catch (RegexMatchTimeoutException)
            {
                ErrorMessages.Code_LogWarningFormat(ref _reference, "Tokenizer: Timeout of {2}ms when applying Regex '{0}' to input '{1}'.", _regex, _tokenErrorRef, REGEX_TIMEOUT);
                // On failure, nothing counts as removed, so the result is 0 and the pattern reads
                // as no match.
                remainder = _input;
            }
            catch (Exception e)
            {
                ErrorMessages.Code_LogErrorFormat(ref _reference, "Tokenizer: Error when applying Regex '{0}' to input '{1}': {2}", _regex, _tokenErrorRef, e.Message);
                remainder = _input;
            }

            // Example: input "12 + x" with the VALUE pattern leaves " + x", so 6 - 4 = 2
            // characters matched.
            return length - remainder.Length;
        }
    }
}
