/*
 * Mirrors a UI Toolkit TextField into a Label as rich text, wrapping each token in a color tag
 * chosen by its tokenizer type. Every 0.05 s of real time it splits the field's value into lines.
 * It then re-highlights either every line or only the line at a rotating cursor, reusing cached
 * markup for the rest. A token is found by removing each Tokenizer.regex_types pattern from the
 * remaining line and measuring how many characters disappeared. Identifiers get a second lookup
 * among keywords. The loop yields once per line, so one pass is spread over several frames.
 */
#region Includes 
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using jalledex.basicIC10Compiler.Compiler;
using UnityEngine;
using UnityEngine.UIElements;
#endregion 

namespace jalledex.basicIC10Compiler.UI
{
    public class KeywordsHighlighter_V2 : MonoBehaviour
    {
        #region Public variables set in inspector
        public string textFieldName;
        #endregion

        #region Private / Not set in inspector variables
        /// <summary>
        /// The empty string for IDENTIFIER is a signal to search highlightsIdentifiers instead. A
        /// type missing from this map logs a warning and its text is emitted uncolored.
        /// </summary>
        private static Dictionary<Tokenizer.TOKENTYPE, string> highlightsTokensColors = new()
        {
            {Tokenizer.TOKENTYPE.COMMENT, "#5C5470" },
            {Tokenizer.TOKENTYPE.STRING, "#5f61d4" },
            {Tokenizer.TOKENTYPE.VALUE, "#39A7FF" },  // Numbers highlighting color
            {Tokenizer.TOKENTYPE.BOOL, "#87C4FF" },

            {Tokenizer.TOKENTYPE.OPERATOR_LOW, "#61ff7c" },  // Mathematical symbols color
            {Tokenizer.TOKENTYPE.ASSIGNER, "#1b8dca" },      // Equal sign / assigment color
            {Tokenizer.TOKENTYPE.OPERATOR_PRIO, "#61ff7c" }, // Mathematical symbols color
            {Tokenizer.TOKENTYPE.OPERATOR_LESS, "#61ff7c" }, // Mathematical symbols color

            {Tokenizer.TOKENTYPE.PARENTHESIS_BEGIN, "#Edff68" },     // Parenthesis 
            {Tokenizer.TOKENTYPE.PARENTHESIS_END, "#Edff68" },
            {Tokenizer.TOKENTYPE.COMMA, "#Edff68" },

            {Tokenizer.TOKENTYPE.LABEL, "#7752FE" },

            {Tokenizer.TOKENTYPE.IDENTIFIER, "" } // Will try to find "keywords" colors in the second dictionary
        };

        /// <summary>
        /// Keys are compared after lowering both sides, so 'while' and 'While' get the same color
        /// as 'WHILE'.
        /// </summary>
        private static Dictionary<string, string> highlightsIdentifiers = new()
        {
            { "VAR", "#1b8dca" }, 
            { "CONST", "#1b8dca" },
            { "ALIAS", "#1b8dca" },
            { "BATCH", "#1b8dca" },
            { "NAME", "#1b8dca"  },
            { "ARRAY",  "#1b8dca" },

            { "IF", "#De8923" },
            { "THEN", "#De8923" },
            { "ELSE", "#De8923" },
            { "ENDIF", "#De8923" },

            { "WHILE", "#De8923" },
            { "ENDWHILE", "#De8923" },

            { "FUNCTION", "#De8923" },
            { "ENDFUNCTION", "#De8923" },
        };

        // Special color for indexes like alias[1]
        private static string highlightIndexesInIdentifiers = "#Fd8900";

        private VisualElement currentVisualElement;

        private TextField inputField;
        private Label codeHighlight;
        #endregion

        private IEnumerator Start()
        {
            // The field and the label are looked up inside the container named textFieldName, so
            // the same inner names can repeat in other containers of the document.
            currentVisualElement = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(textFieldName);

            inputField = currentVisualElement.Q < TextField > ("CodeDisplay");
            codeHighlight = currentVisualElement.Q<Label>("CodeHighlights");

            // processingLine is the rotating cursor for incremental updates. totalLines and
            // lastLength hold the previous poll's line count and text length, which are used to
            // detect changes.
            int processingLine = 0;
            int totalLines = 0;
            int lastLength = 0;
            bool processAll = false;

            // Cache of highlighted lines by index. It grows to fit but never shrinks, so entries
            // past the current line count are stale and never read.
            var allCodeProcessed = new string[0];

            StringBuilder sb = new System.Text.StringBuilder();

            float nextCompleteUpdate = 0f;

            while (true)
            {
                yield return new WaitForSecondsRealtime(0.05f);

                // Splitting on '\n' gives one more entry than there are newlines, so an empty
                // field still yields one empty line.
                string[] allCodeOutput = inputField.value.Split("\n");
                // A full pass (processAll) is forced by a changed line count, by a second passing
                // since the last full pass, or by more than 15 characters added since the last
                // poll, as with a paste. Deleting text gives a negative difference and does not
                // force one on its own.
                int totalLinesNow = allCodeOutput.Length;

                // If a line has been added, need to reprocess all the text
                processAll = (totalLinesNow != totalLines) || (Time.unscaledTime > nextCompleteUpdate) 
                    || (inputField.value.Length - lastLength) > 15;  // Or if the text added is too much too

                // Keeps the cache at least as long as the line array, so indexing it by count
                // stays in range.
                if (totalLinesNow > allCodeProcessed.Length)
                    System.Array.Resize(ref allCodeProcessed, totalLinesNow);

                if (!processAll)
                {
                    if (inputField.value.Length == lastLength)
                    {
                        if (processingLine == 0)
                            continue;
                    }
                }

                lastLength = inputField.value.Length;

                // For some reason, new line "\r" remains in the text sometimes (only colorize when not presing any key)
                if (processAll)
                {
                    // lastLength was recorded before this strip, so any removed '\r' makes the
                    // next poll see a length change. The lines being highlighted were split before
                    // the strip and may still hold '\r'.
                    inputField.value = inputField.value.Replace("\r", "");

                    // Force a complete update each second to make sure everything is fine and if paste something cost too much time
                    //  nothing will be processed
                    nextCompleteUpdate = Time.unscaledTime + 1f;
                }

                sb.Clear();

                for (int count = 0; count < totalLinesNow; count++)
                {
                    // Yields one frame per line, so a 100-line pass takes at least 100 frames.
                    // Edits made during that time are picked up by a later poll, not this one.
                    yield return 0;

                    // In incremental mode only the line at processingLine is re-tokenized; in a
                    // full pass every line is.
                    if ((count == processingLine) || processAll)
                    {
                        int lenBefore = 0;
                        int lenNow = 0;
                        var sbLine = allCodeOutput[count];

                        var sbOut = new System.Text.StringBuilder();

                        bool foundToken = true;
                        Tokenizer.TOKENTYPE tokenFound = Tokenizer.TOKENTYPE.UNDEFINED;
                        // Consumes the line from the left. Each round strips one leading space or
                        // tab, or one token, and stops when the line is empty or no pattern
                        // shortens it.
                        while (foundToken)
                        {
                            foundToken = false;

                            var sbTest = sbLine;
                            if (sbTest.Length == 0)
                                break;

                            // Always ignore tabulation
                            if ((sbTest[0] == ' ') || (sbTest[0] == '\t'))
                            {
                                sbOut.Append(sbTest[0]);
                                sbLine = sbTest.Substring(1);
                                foundToken = true;
                            }
                            else
                            {
                                // Patterns are tried in the dictionary's enumeration order, and
                                // the first one that removes any characters wins. The replaced
                                // string becomes the new remainder. Example: if a pattern turns a
                                // 7-character remainder into 4 characters, the first 3 characters
                                // of sbTest are taken as the token.
                                foreach (KeyValuePair<Tokenizer.TOKENTYPE, string> kvp in Tokenizer.regex_types)
                                {
                                    lenBefore = sbTest.Length; 
                                    sbLine = Regex.Replace(sbTest, kvp.Value, "", RegexOptions.IgnoreCase);
                                    lenNow = sbLine.Length;
                                    if (lenNow < lenBefore)
                                    {
                                        foundToken = true;
                                        tokenFound = kvp.Key;
                                        break;
                                    }
                                }
                                
                                if (foundToken) 
                                { 
                                
                                    // sbTest still holds the text before the replacement, so the
                                    // token is cut from it, while sbLine already holds the
                                    // remainder.
                                    var sbFound = sbTest.Substring(0, lenBefore - lenNow);

                                    if (!highlightsTokensColors.TryGetValue(tokenFound, out string color))
                                    {
                                        Debug.LogWarningFormat("Highlighter: No color found for token type {0}.", tokenFound.ToString());
                                        sbOut.Append(sbFound);
                                    }
                                    else
                                    {
                                        // For identifiers, a keyword match gets that keyword's
                                        // color. Anything else is emitted as-is with only its
                                        // square brackets colored, so 'alias[1]' shows just the
                                        // '[' and ']' in the index color.
                                        if (color == "")
                                        {
                                            // Not ideal... It means it contains a value token type "IDENTIFIER" but is not recognized by the IC as an identifier
                                            //  We will look in the highlighted keywords dictionnary
                                            bool foundInDico = false;
                                            foreach (KeyValuePair<string, string> kvp in highlightsIdentifiers)
                                            {
                                                if (kvp.Key.ToLower() == sbFound.ToLower())
                                                {
                                                    sbOut.AppendFormat("<color={0}>{1}</color>", kvp.Value, sbFound);
                                                    foundInDico = true;
                                                    break;
                                                }
                                            }

                                            if (!foundInDico)
                                            {
                                                // Also colorize index for arrays and aliases
                                                sbOut.Append(
                                                    sbFound.Replace("[", "<color=" + highlightIndexesInIdentifiers + ">[</color>")
                                                        .Replace("]", "<color=" + highlightIndexesInIdentifiers + ">]</color>"));

                                            }

                                        }
                                        else
                                            sbOut.AppendFormat("<color={0}>{1}</color>", color, sbFound);
                                    }
                                }

                            }
                        }
                        // Append rest of the line if any in case of comments
                        sbOut.Append( sbLine);

                        // The unmatched remainder was appended just before this. Caching the
                        // finished line lets later incremental polls reuse it without
                        // re-tokenizing.
                        allCodeProcessed[count] = sbOut.ToString();
                        sb.Append(allCodeProcessed[count]);

                        // Except last one
                        if (count < (totalLinesNow - 1))
                            sb.Append("\n");

                    }
                    else
                    {
                        if (count < allCodeProcessed.Length)
                        {
                            // Lines not re-highlighted in this poll reuse their cached markup.
                            // That markup can lag behind edits until the cursor or a full pass
                            // reaches them.
                            sb.Append(allCodeProcessed[count]);
                        }
                        else
                            sb.Append(allCodeOutput[count]);

                        // Except last one
                        if (count < (totalLinesNow - 1))
                            sb.Append("\n");
                    }

                }

                // Advances the cursor after every poll that gets this far and wraps it to 0 at the
                // end; with 3 lines it visits 0, 1, 2, 0. Once it is back at 0 and the length is
                // unchanged, incremental polls stop.
                if ((++processingLine) >= totalLinesNow)
                    processingLine = 0;

                totalLines = totalLinesNow;
                // The label is assigned once, after the whole pass, so it never shows a half-built
                // text.
                codeHighlight.text = sb.ToString();
            }
        }
    }
}
