using System;
using System.Collections.Generic;
using jalledex.basicIC10Compiler.Utils;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Lexer
    {

        public enum NODETYPE
        {
            UNDEFINED, // Node is undefined
            IDENTIFIER, // user variable
            STRUCT_IF, // code structure IF
            STRUCT_THEN, // code structure THEN
            STRUCT_ELSE, // code structure ELSE
            STRUCT_ELSEIF, // code structure ELSEIF
            STRUCT_ENDIF, // code structure ENDIF
            STRUCT_WHILE, // code structure WHILE
            STRUCT_ENDWHILE, // code structure ENDWHILE
            STRUCT_FOR, // code structure FOR
            STRUCT_FOR_TO, // code structure FOR's TO
            STRUCT_FOR_STEP, // code structure FOR's STEP
            STRUCT_FOREACH, // code structure FOREACH
            STRUCT_FOREACH_IN, // code structure FOREACH's IN
            STRUCT_NEXT, // code structure NEXT
            STRUCT_FUNCTION, // code structure FUNCTION
            STRUCT_ENDFUNCTION, // code structure ENDFUNCTION
            COMMAND_RETURN, // functon RETURN
            COMMAND_CONTINUE, // functon CONTINUE
            COMMAND_BREAK, // functon BREAK
            COMMAND_GOTO, // functon GOTO
            COMMAND_GOSUB, // functon GOSUB
            DECLARATION_VAR, // declaration VAR
            DECLARATION_ARRAY, // declaration ARRAY
            DECLARATION_CONST, // declaration CONST
            DECLARATION_ALIAS,// declaration ALIAS
            UNIT_PA, // unit of pressure
            UNIT_KPA, // unit of pressure
            UNIT_MPA, // unit of pressure
            UNIT_C, // unit of temperation
            UNIT_K, // unit of temperation
            UNIT_PCT, // unit erpesenting a percentage
            TOKEN, // any other token (value, operator, string...)

        }

        static bool LOG_ENABLED = false;

        private static List<KeyValuePair<NODETYPE, string>> nodes_types = new List<KeyValuePair<NODETYPE, string>>{
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_IF, "IF")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_THEN, "THEN")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_ELSE, "ELSE")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_ELSEIF, "ELSEIF")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_ENDIF, "ENDIF")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_WHILE, "WHILE")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_ENDWHILE, "ENDWHILE")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FUNCTION, "FUNCTION")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_ENDFUNCTION, "ENDFUNCTION")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FOR, "FOR")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FOR_TO, "TO")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FOR_STEP, "STEP")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FOREACH, "FOREACH")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_FOREACH_IN, "IN")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.STRUCT_NEXT, "NEXT")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.COMMAND_RETURN, "RETURN")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.COMMAND_CONTINUE, "CONTINUE")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.COMMAND_BREAK, "BREAK")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.COMMAND_GOTO, "GOTO")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.COMMAND_GOSUB, "GOSUB")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.DECLARATION_VAR, "VAR")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.DECLARATION_ARRAY, "ARRAY")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.DECLARATION_CONST, "CONST")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.DECLARATION_ALIAS, "ALIAS")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_PA, "PA")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_KPA, "KPA")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_MPA, "MPA")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_C, "C")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_K, "K")},
                {new KeyValuePair<NODETYPE, string>(NODETYPE.UNIT_PCT, "%")},
        };


        /*
            Generates nodeType for all structural keywords.
            Generates nodeType for all variable identifiers.
        */
        public static List<ProgramNode> ProcessNodes(List<ProgramNode> _input)
        {

            List<ProgramNode> output = new List<ProgramNode>(_input);


            ProgramNode previousNode = null;// list of nodes


            bool foundMatch;

            foreach (ProgramNode currentNode in output)
            {
                // if token is a string, search for keywords
                if (currentNode.tokenType == Tokenizer.TOKENTYPE.IDENTIFIER)
                {

                    foundMatch = false;
                    foreach (KeyValuePair<NODETYPE, string> node in nodes_types)
                    {
                        if (currentNode.key.text.ToLower() == node.Value.ToLower())
                        {
                            if (node.Key != NODETYPE.UNIT_C && node.Key != NODETYPE.UNIT_K && node.Key != NODETYPE.UNIT_PA && node.Key != NODETYPE.UNIT_KPA && node.Key != NODETYPE.UNIT_MPA && node.Key != NODETYPE.UNIT_PCT)
                            {
                                // We tag any identifier with its node type if a match to a keyword was found, unless the keyword is a unit.
                                currentNode.nodeType = node.Key;
                                foundMatch = true;
                                break;
                            }
                            else
                            {
                                // This is a unit.
                                if (previousNode != null && previousNode.tokenType == Tokenizer.TOKENTYPE.VALUE && previousNode.sourceLine == currentNode.sourceLine)
                                {
                                    // The unit comes after a value, we're okay
                                    currentNode.nodeType = node.Key;
                                    foundMatch = true;
                                    break;
                                }
                            }


                        }
                    }
                    if (!foundMatch)
                    {
                        // The current code node is not a keyword, but is tagged as an identifier.
                        currentNode.nodeType = Lexer.NODETYPE.IDENTIFIER;
                    }


                }
                else
                {
                    currentNode.nodeType = Lexer.NODETYPE.TOKEN;
                }

                previousNode = currentNode;
            }




            if (LOG_ENABLED)
            {
                System.Text.StringBuilder out_LOGDEBUG_LEXER_OUTPUT = new System.Text.StringBuilder();

                foreach (ProgramNode node in output)
                {
                    if (node.tokenType == Tokenizer.TOKENTYPE.IDENTIFIER)
                    { out_LOGDEBUG_LEXER_OUTPUT.AppendFormat("{0} ", node.nodeType.ToString()); }
                    else
                    { out_LOGDEBUG_LEXER_OUTPUT.AppendFormat("{0} ", node.tokenType.ToString()); }
                }

                ErrorMessages.App_LogFormat("Lexer: Result : '{0}'.", out_LOGDEBUG_LEXER_OUTPUT.ToString());
            }

            return output;
        }



    }
}
