/*
 * Turns a flat list of lexed program nodes into a syntax tree by recursive descent with
 * backtracking over a grammar table. ParseNodes first links the nodes into a doubly linked chain
 * and gives each one a grammar symbol, then asks ParseNodeRecursively to match MAIN_PROGRAM from
 * the first node. That method tries each alternative of a rule in table order, and it recurses
 * into a sub-rule only when the current node's type is in that rule's FIRST set;
 * PrepareLL1Dictionary computes these sets once into static dictionaries. Each successful match
 * becomes a new node that takes the place of its span in the chain. The error at the furthest
 * token position reached is the single error reported. All state is static and shared, including
 * the FIRST tables, which are built lazily on the first parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using jalledex.basicIC10Compiler.Utils;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Parser
    {
        /// <summary>
        /// Grammar symbols. The TOKEN_ and NODE_ values mirror token and lexer node kinds, so
        /// PrepareNode can map each raw node onto one of them. The grammar-level values name rules
        /// in grammar_definitions, except N_REPEAT, which is a marker inside a rule. A node's
        /// grammarType is compared directly against these values while parsing, so a new raw node
        /// kind needs both an entry here and a mapping case in PrepareNode.
        /// </summary>
        public enum GRAMMARTYPE
        {
            UNDEFINED, // Used for default values, if the grammarType has been badly set
            
            // Token types - matching the Tokenizer.TOKENTYPE enum
            TOKEN_ASSIGNER,
            /// <summary>
            /// In the grammar, PRIO operators join terms inside an EXPRESSION, while LOW, LESS and
            /// PLUS operators join an EXPRESSION to a following VALUE. PRIO operators therefore end
            /// up deeper in the tree: "a + b * c" nests as a, +, (b * c).
            /// </summary>
            TOKEN_OPERATOR_PRIO,
            TOKEN_OPERATOR_LOW,
            /// <summary>
            /// Besides binary minus, this symbol starts the unary-minus VARIABLE alternative. Two
            /// of them in a row after an identifier form a DIRECT_INCREMENT.
            /// </summary>
            TOKEN_OPERATOR_LESS,
            /// <summary>
            /// As with LESS, two consecutive PLUS tokens after an identifier form a
            /// DIRECT_INCREMENT.
            /// </summary>
            TOKEN_OPERATOR_PLUS,
            TOKEN_PARENTHESIS_BEGIN,
            TOKEN_PARENTHESIS_END,
            /// <summary>
            /// Only ARGS uses commas, placed between up to five VALUEs.
            /// </summary>
            TOKEN_COMMA,
            TOKEN_VALUE,
            TOKEN_BOOL,
            TOKEN_STRING,
            TOKEN_COMMENT,
            /// <summary>
            /// A label or a comment forms a COMMAND_LINE on its own.
            /// </summary>
            TOKEN_LABEL,
            
            // Node types - matching the Lexer.NODETYPE enum
            NODE_IDENTIFIER,
            /// <summary>
            /// The only symbol that triggers the forward scan in ParseNodeRecursively, which picks
            /// one of the four if-shapes.
            /// </summary>
            NODE_STRUCT_IF,
            NODE_STRUCT_THEN,
            NODE_STRUCT_ELSE,
            NODE_STRUCT_ELSEIF,
            NODE_STRUCT_ENDIF,
            /// <summary>
            /// A while-loop has no 'then' symbol: the condition VALUE is followed straight by the
            /// body PROGRAM.
            /// </summary>
            NODE_STRUCT_WHILE,
            NODE_STRUCT_ENDWHILE,
            /// <summary>
            /// There are two for-loop alternatives. The one with 'step' is listed first, so an
            /// explicit step is tried before the shorter form.
            /// </summary>
            NODE_STRUCT_FOR,
            NODE_STRUCT_FOR_TO,
            NODE_STRUCT_FOR_STEP,
            /// <summary>
            /// 'foreach' takes two plain identifiers around 'in', not expressions.
            /// </summary>
            NODE_STRUCT_FOREACH,
            NODE_STRUCT_FOREACH_IN,
            NODE_STRUCT_NEXT,
            NODE_STRUCT_FUNCTION,
            NODE_STRUCT_ENDFUNCTION,
            NODE_COMMAND_RETURN,
            NODE_COMMAND_CONTINUE,
            NODE_COMMAND_BREAK,
            NODE_COMMAND_GOTO,
            NODE_COMMAND_GOSUB,
            /// <summary>
            /// "var x = 1" is tried as an ASSIGNATION before the bare "var x" form is tried.
            /// </summary>
            NODE_DECLARATION_VAR,
            NODE_DECLARATION_ARRAY,
            /// <summary>
            /// A const value is a single VARIABLE, so "5 kPa" or "-3" is accepted but an operator
            /// expression is not.
            /// </summary>
            NODE_DECLARATION_CONST,
            /// <summary>
            /// An alias takes two identifiers, with or without an '=' between them.
            /// </summary>
            NODE_DECLARATION_ALIAS,
            /// <summary>
            /// Unit symbols are accepted only directly after a TOKEN_VALUE inside a VARIABLE.
            /// </summary>
            NODE_UNIT_PA,
            NODE_UNIT_KPA,
            NODE_UNIT_MPA,
            NODE_UNIT_C,
            NODE_UNIT_K,
            NODE_UNIT_PCT,

            // Grammar level types
            MAIN_PROGRAM, // Root-level
            /// <summary>
            /// PROGRAM is one or more STRUCTUREs in a row. Its repetition stops at the first node
            /// that cannot start or complete another STRUCTURE, such as the 'endif' or 'next'
            /// closing the enclosing block.
            /// </summary>
            PROGRAM,
            STRUCTURE,
            ELSEIF_STRUCTURE,
            ELSEIF_STRUCTURE_REPEATED,
            /// <summary>
            /// COMMAND_LINE is the last STRUCTURE alternative, covering single-line statements.
            /// </summary>
            COMMAND_LINE,
            /// <summary>
            /// N_REPEAT is a marker, not a rule. Placed after a symbol in an alternative, it makes
            /// the parser match that symbol again and again until a match fails or the input ends.
            /// It must be the last entry of its alternative, because the loop never advances past
            /// it. It cannot be first, which is logged as a bad grammar.
            /// </summary>
            N_REPEAT,
            FUNCTION, // Value that returns a result
            /// <summary>
            /// ARGS holds one to five VALUEs separated by commas.
            /// </summary>
            ARGS,
            DECLARATION,
            ASSIGNATION,
            /// <summary>
            /// DIRECT_INCREMENT is an identifier followed by two LESS or two PLUS tokens. It is
            /// listed before ASSIGNATION and FUNCTION in COMMAND_LINE, which also start with an
            /// identifier.
            /// </summary>
            DIRECT_INCREMENT,
            VARIABLE, // Value that doesn't return a result (pointer to memory)
            VALUE, // Order of calculation evaluation
            /// <summary>
            /// The EXPRESSION alternatives put FUNCTION before VARIABLE, so an identifier followed
            /// by '(' becomes a call. A bare identifier fails every FUNCTION form and falls through
            /// to VARIABLE.
            /// </summary>
            EXPRESSION
        }

        /// <summary>
        /// When true, ParseNodes dumps the partial tree on failure, and ParseNodeRecursively logs
        /// each successful reduction.
        /// </summary>
        private static bool LOG_ENABLED = false;

        #region LL(1) Grammar Definitions
        
        /// <summary>
        /// Index 0 of the STRUCTURE alternatives. The order of the four if-lists (indices 0 to 3)
        /// must stay as it is, because ParseNodeRecursively jumps straight to these indices after
        /// scanning for 'else' and 'elseif'.
        /// </summary>
        private static List<GRAMMARTYPE> grammar_structure_if_elseif_else = new List<GRAMMARTYPE>()
        {
            GRAMMARTYPE.NODE_STRUCT_IF,
            GRAMMARTYPE.VALUE,
            GRAMMARTYPE.NODE_STRUCT_THEN,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED,
            GRAMMARTYPE.NODE_STRUCT_ELSE,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.NODE_STRUCT_ENDIF
        };

        /// <summary>
        /// Index 1: an 'else' at this if's own nesting level, but no 'elseif'.
        /// </summary>
        private static List<GRAMMARTYPE> grammar_structure_if_else = new List<GRAMMARTYPE>()
        {
            GRAMMARTYPE.NODE_STRUCT_IF,
            GRAMMARTYPE.VALUE,
            GRAMMARTYPE.NODE_STRUCT_THEN,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.NODE_STRUCT_ELSE,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.NODE_STRUCT_ENDIF
        };

        /// <summary>
        /// Index 2: 'elseif' branches but no 'else'. ELSEIF_STRUCTURE_REPEATED needs at least one
        /// ELSEIF_STRUCTURE to match.
        /// </summary>
        private static List<GRAMMARTYPE> grammar_structure_if_elseif = new List<GRAMMARTYPE>()
        {
            GRAMMARTYPE.NODE_STRUCT_IF,
            GRAMMARTYPE.VALUE,
            GRAMMARTYPE.NODE_STRUCT_THEN,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED,
            GRAMMARTYPE.NODE_STRUCT_ENDIF
        };

        /// <summary>
        /// Index 3: no 'else' or 'elseif' at this level. Branches of ifs nested in the body don't
        /// count.
        /// </summary>
        private static List<GRAMMARTYPE> grammar_structure_if = new List<GRAMMARTYPE>()
        {
            GRAMMARTYPE.NODE_STRUCT_IF,
            GRAMMARTYPE.VALUE,
            GRAMMARTYPE.NODE_STRUCT_THEN,
            GRAMMARTYPE.PROGRAM,
            GRAMMARTYPE.NODE_STRUCT_ENDIF
        };
        
        // GRAMMAR DEFINITION:
        // CHILD | CHILD | CHILD -> GRAMMARTYPE
        private static Dictionary<GRAMMARTYPE, List<List<GRAMMARTYPE>>> grammar_definitions = new Dictionary<GRAMMARTYPE, List<List<GRAMMARTYPE>>>()
        {
            { GRAMMARTYPE.MAIN_PROGRAM,                new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.PROGRAM } } },
            { GRAMMARTYPE.PROGRAM,                     new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.STRUCTURE, GRAMMARTYPE.N_REPEAT } } },
            { GRAMMARTYPE.STRUCTURE,                   new List<List<GRAMMARTYPE>>() { grammar_structure_if_elseif_else, // Index 0, chosen for if-elseif-else structures
                                                                                           grammar_structure_if_else, // Index 1, chosen for if-else structures
                                                                                           grammar_structure_if_elseif, // Index 2, chosen for if-elseif structures
                                                                                           grammar_structure_if, // Index 3, chosen for if structures
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_WHILE, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDWHILE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_FOR, GRAMMARTYPE.ASSIGNATION, GRAMMARTYPE.NODE_STRUCT_FOR_TO, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_FOR_STEP, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_FOR, GRAMMARTYPE.ASSIGNATION, GRAMMARTYPE.NODE_STRUCT_FOR_TO, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_FOREACH, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.NODE_STRUCT_FOREACH_IN, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_FUNCTION, GRAMMARTYPE.FUNCTION, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDFUNCTION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.COMMAND_LINE }
                                                                                      } },
            { GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED,   new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.ELSEIF_STRUCTURE, GRAMMARTYPE.N_REPEAT } } },
            { GRAMMARTYPE.ELSEIF_STRUCTURE,            new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_STRUCT_ELSEIF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM } } },
            { GRAMMARTYPE.COMMAND_LINE,                new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_LABEL },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_COMMENT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.DIRECT_INCREMENT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.DECLARATION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.ASSIGNATION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.FUNCTION }
                                                                                      } },
            { GRAMMARTYPE.DIRECT_INCREMENT,            new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.TOKEN_OPERATOR_LESS },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_OPERATOR_PLUS, GRAMMARTYPE.TOKEN_OPERATOR_PLUS }
                                                                                      } },
            { GRAMMARTYPE.FUNCTION,                    new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_RETURN, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_RETURN },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_CONTINUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_BREAK },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_GOTO, GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_COMMAND_GOSUB, GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.TOKEN_PARENTHESIS_END },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.ARGS, GRAMMARTYPE.TOKEN_PARENTHESIS_END }
                                                                                      } },
            { GRAMMARTYPE.ARGS,                        new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VALUE }
                                                                                      } },
            { GRAMMARTYPE.DECLARATION,                 new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_VAR, GRAMMARTYPE.ASSIGNATION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_VAR, GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_ARRAY, GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_CONST, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.VARIABLE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_ALIAS, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_DECLARATION_ALIAS, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.NODE_IDENTIFIER }
                                                                                      } },
            { GRAMMARTYPE.ASSIGNATION,                 new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.VALUE }
                                                                                      } },
            { GRAMMARTYPE.VALUE,                       new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_LOW, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_PLUS, GRAMMARTYPE.VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.EXPRESSION }
                                                                                      } },
            { GRAMMARTYPE.EXPRESSION,                  new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_PARENTHESIS_END, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_PARENTHESIS_END },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VARIABLE, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.FUNCTION, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.FUNCTION },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.VARIABLE }
                                                                                      } },
            { GRAMMARTYPE.VARIABLE,                    new List<List<GRAMMARTYPE>>() { new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.VARIABLE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_C },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_K },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_PA },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_KPA },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_MPA },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_PCT },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_VALUE },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_BOOL },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.NODE_IDENTIFIER },
                                                                                           new List<GRAMMARTYPE>() { GRAMMARTYPE.TOKEN_STRING }
                                                                                      } }
        };

        private static bool LL1_prepared = false; // Prepared by PrepareLL1Dictionary() before parsing nodes
        /// <summary>
        /// FIRST sets: for each key of grammar_definitions, the terminal symbols that can start it.
        /// Only rule heads are keys, and ParseNodeRecursively uses this to tell rules from
        /// terminals. For example, VALUE maps to opening parenthesis, '-', numeric value, bool,
        /// string, identifier, and the return, continue, break, goto and gosub commands, gathered
        /// through EXPRESSION, VARIABLE and FUNCTION.
        /// </summary>
        public static Dictionary<GRAMMARTYPE, HashSet<GRAMMARTYPE>> LL1_Dico = new Dictionary<GRAMMARTYPE, HashSet<GRAMMARTYPE>>();
        /// <summary>
        /// The same FIRST sets as readable names joined with ", ", used in the "cannot be parsed
        /// into" error. The names follow HashSet enumeration order, which is not a fixed order.
        /// </summary>
        public static Dictionary<GRAMMARTYPE, string> LL1_expectedTypes = new Dictionary<GRAMMARTYPE, string>();

        /// <summary>
        /// Display names for error messages, read through GetHumanReadableType, which falls back to
        /// the enum name for any value missing here.
        /// </summary>
        public static Dictionary<GRAMMARTYPE, string> HumanReadableTypes = new Dictionary<GRAMMARTYPE, string>()
        {
            { GRAMMARTYPE.UNDEFINED, "Undefined" },

            { GRAMMARTYPE.TOKEN_ASSIGNER, "'=' symbol" },
            { GRAMMARTYPE.TOKEN_OPERATOR_PRIO, "'*' or '/' operators, '&&' logical operator" },
            { GRAMMARTYPE.TOKEN_OPERATOR_LOW, "'||' logical operator, '<' '<=' '==' '>=' '>' '!=' comparators" },
            { GRAMMARTYPE.TOKEN_OPERATOR_LESS, "'-' operator" },
            { GRAMMARTYPE.TOKEN_OPERATOR_PLUS, "'+' operator" },
            { GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, "'()' expression between parenthesis" },
            { GRAMMARTYPE.TOKEN_PARENTHESIS_END, "')' closing parenthesis" },
            { GRAMMARTYPE.TOKEN_COMMA, "',' comma (or arguments separator)" },
            { GRAMMARTYPE.TOKEN_VALUE, "numerical value" },
            { GRAMMARTYPE.TOKEN_BOOL, "'true' or 'false' boolean value" },
            { GRAMMARTYPE.TOKEN_STRING, "string" },
            { GRAMMARTYPE.TOKEN_COMMENT, "# comment" },
            { GRAMMARTYPE.TOKEN_LABEL, "label:" },

            { GRAMMARTYPE.NODE_IDENTIFIER, "identifier (name of a variable or command)" },
            { GRAMMARTYPE.NODE_STRUCT_IF, "if-structure" },
            { GRAMMARTYPE.NODE_STRUCT_THEN, "'then' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_ELSE, "'else' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_ELSEIF, "'elseif' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_ENDIF, "'endif' delimiter" },
            { GRAMMARTYPE.NODE_STRUCT_WHILE, "while-loop" },
            { GRAMMARTYPE.NODE_STRUCT_ENDWHILE, "'endwhile' delimiter" },
            { GRAMMARTYPE.NODE_STRUCT_FOR, "for-loop" },
            { GRAMMARTYPE.NODE_STRUCT_FOR_TO, "'to' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_FOR_STEP, "'step' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_FOREACH, "foreach-loop" },
            { GRAMMARTYPE.NODE_STRUCT_FOREACH_IN, "'in' instruction" },
            { GRAMMARTYPE.NODE_STRUCT_NEXT, "'next' delimiter" },
            { GRAMMARTYPE.NODE_STRUCT_FUNCTION, "custom function declaration" },
            { GRAMMARTYPE.NODE_STRUCT_ENDFUNCTION, "'endfunction' delimiter" },
            { GRAMMARTYPE.NODE_COMMAND_RETURN, "'return' instruction" },
            { GRAMMARTYPE.NODE_COMMAND_CONTINUE, "'continue' instruction" },
            { GRAMMARTYPE.NODE_COMMAND_BREAK, "'break' instruction" },
            { GRAMMARTYPE.NODE_COMMAND_GOTO, "'goto' instruction" },
            { GRAMMARTYPE.NODE_COMMAND_GOSUB, "'gosub' instruction" },
            { GRAMMARTYPE.NODE_DECLARATION_VAR, "'var' declaration" },
            { GRAMMARTYPE.NODE_DECLARATION_ARRAY, "'array' declaration" },
            { GRAMMARTYPE.NODE_DECLARATION_CONST, "'const' declaration" },
            { GRAMMARTYPE.NODE_DECLARATION_ALIAS, "'alias' declaration" },
            { GRAMMARTYPE.NODE_UNIT_PA, "'Pa' unit" },
            { GRAMMARTYPE.NODE_UNIT_KPA, "'kPa' unit" },
            { GRAMMARTYPE.NODE_UNIT_MPA, "'MPa' unit" },
            { GRAMMARTYPE.NODE_UNIT_C, "'C' unit" },
            { GRAMMARTYPE.NODE_UNIT_K, "'K' unit" },
            { GRAMMARTYPE.NODE_UNIT_PCT, "'%' unit" },

            { GRAMMARTYPE.MAIN_PROGRAM, "Main program" },
            { GRAMMARTYPE.PROGRAM, "program" },
            { GRAMMARTYPE.STRUCTURE, "structure" },
            { GRAMMARTYPE.ELSEIF_STRUCTURE, "elseif-structure" },
            { GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED, "elseif-structure" },
            { GRAMMARTYPE.COMMAND_LINE, "command" },
            { GRAMMARTYPE.N_REPEAT, "repeated-structure" },
            { GRAMMARTYPE.FUNCTION, "function call" },
            { GRAMMARTYPE.ARGS, "function arguments" },
            { GRAMMARTYPE.DECLARATION, "declaration (var, array, const, alias)" },
            { GRAMMARTYPE.ASSIGNATION, "value assignation (using '=')" },
            { GRAMMARTYPE.DIRECT_INCREMENT, "increment/decrement (++ or --)" },
            { GRAMMARTYPE.VARIABLE, "variable" },
            { GRAMMARTYPE.VALUE, "value" },
            { GRAMMARTYPE.EXPRESSION, "mathematical or logical expression" }
        };
        
        #endregion

        /// <summary>
        /// Links one node to its neighbours and, if its grammarType is still UNDEFINED, derives
        /// that type: raw tokens from their token type, everything else from the lexer node type.
        /// Nodes that already carry a grammar type are only relinked.
        /// </summary>
        private static void PrepareNode(ProgramNode _previous, ProgramNode _node, ProgramNode _nextNode)
        {
            // These links drive the whole parse, which walks forward through nextNode. ParseNodes
            // passes null at both ends of the list, and a null next node is how the parser detects
            // the end of input.
            _node.previousNode = _previous;
            _node.nextNode = _nextNode;

            if (_node.grammarType == GRAMMARTYPE.UNDEFINED)
            {
                // Needs transforming
                if (_node.nodeType == Lexer.NODETYPE.TOKEN)
                {
                    // An identifier token and a lexer identifier node both become NODE_IDENTIFIER,
                    // so the grammar treats them the same way.
                    switch (_node.tokenType)
                    {
                        case Tokenizer.TOKENTYPE.ASSIGNER: _node.grammarType = GRAMMARTYPE.TOKEN_ASSIGNER; break;
                        case Tokenizer.TOKENTYPE.OPERATOR_PRIO: _node.grammarType = GRAMMARTYPE.TOKEN_OPERATOR_PRIO; break;
                        case Tokenizer.TOKENTYPE.OPERATOR_LOW: _node.grammarType = GRAMMARTYPE.TOKEN_OPERATOR_LOW; break;
                        case Tokenizer.TOKENTYPE.OPERATOR_LESS: _node.grammarType = GRAMMARTYPE.TOKEN_OPERATOR_LESS; break;
                        case Tokenizer.TOKENTYPE.OPERATOR_PLUS: _node.grammarType = GRAMMARTYPE.TOKEN_OPERATOR_PLUS; break;
                        case Tokenizer.TOKENTYPE.PARENTHESIS_BEGIN: _node.grammarType = GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN; break;
                        case Tokenizer.TOKENTYPE.PARENTHESIS_END: _node.grammarType = GRAMMARTYPE.TOKEN_PARENTHESIS_END; break;
                        case Tokenizer.TOKENTYPE.COMMA: _node.grammarType = GRAMMARTYPE.TOKEN_COMMA; break;
                        case Tokenizer.TOKENTYPE.VALUE: _node.grammarType = GRAMMARTYPE.TOKEN_VALUE; break;
                        case Tokenizer.TOKENTYPE.BOOL: _node.grammarType = GRAMMARTYPE.TOKEN_BOOL; break;
                        case Tokenizer.TOKENTYPE.STRING: _node.grammarType = GRAMMARTYPE.TOKEN_STRING; break;
                        case Tokenizer.TOKENTYPE.IDENTIFIER: _node.grammarType = GRAMMARTYPE.NODE_IDENTIFIER; break;
                        case Tokenizer.TOKENTYPE.COMMENT: _node.grammarType = GRAMMARTYPE.TOKEN_COMMENT; break;
                        case Tokenizer.TOKENTYPE.LABEL: _node.grammarType = GRAMMARTYPE.TOKEN_LABEL; break;
                        // An unmapped token type is logged and left UNDEFINED. No grammar
                        // alternative contains UNDEFINED, so a match fails wherever that node is
                        // reached.
                        default:
                            ErrorMessages.App_LogErrorFormat("Parser: No defined grammar type for Token of type {0}, Key = {1} !", _node.tokenType.ToString(), _node.key != "" ? _node.key : _node.text);
                            _node.grammarType = GRAMMARTYPE.UNDEFINED;
                            break;
                    }
                }
                else if (_node.nodeType != Lexer.NODETYPE.TOKEN)
                {
                    // Lexer node types without a case here stay UNDEFINED, and nothing is logged.
                    switch (_node.nodeType)
                    {
                        case Lexer.NODETYPE.IDENTIFIER: _node.grammarType = GRAMMARTYPE.NODE_IDENTIFIER; break;
                        case Lexer.NODETYPE.STRUCT_IF: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_IF; break;
                        case Lexer.NODETYPE.STRUCT_THEN: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_THEN; break;
                        case Lexer.NODETYPE.STRUCT_ELSE: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_ELSE; break;
                        case Lexer.NODETYPE.STRUCT_ELSEIF: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_ELSEIF; break;
                        case Lexer.NODETYPE.STRUCT_ENDIF: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_ENDIF; break;
                        case Lexer.NODETYPE.STRUCT_WHILE: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_WHILE; break;
                        case Lexer.NODETYPE.STRUCT_ENDWHILE: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_ENDWHILE; break;
                        case Lexer.NODETYPE.STRUCT_FOR: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FOR; break;
                        case Lexer.NODETYPE.STRUCT_FOR_TO: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FOR_TO; break;
                        case Lexer.NODETYPE.STRUCT_FOR_STEP: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FOR_STEP; break;
                        case Lexer.NODETYPE.STRUCT_FOREACH: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FOREACH; break;
                        case Lexer.NODETYPE.STRUCT_FOREACH_IN: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FOREACH_IN; break;
                        case Lexer.NODETYPE.STRUCT_NEXT: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_NEXT; break;
                        case Lexer.NODETYPE.STRUCT_FUNCTION: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_FUNCTION; break;
                        case Lexer.NODETYPE.STRUCT_ENDFUNCTION: _node.grammarType = GRAMMARTYPE.NODE_STRUCT_ENDFUNCTION; break;
                        case Lexer.NODETYPE.COMMAND_RETURN: _node.grammarType = GRAMMARTYPE.NODE_COMMAND_RETURN; break;
                        case Lexer.NODETYPE.COMMAND_CONTINUE: _node.grammarType = GRAMMARTYPE.NODE_COMMAND_CONTINUE; break;
                        case Lexer.NODETYPE.COMMAND_BREAK: _node.grammarType = GRAMMARTYPE.NODE_COMMAND_BREAK; break;
                        case Lexer.NODETYPE.COMMAND_GOTO: _node.grammarType = GRAMMARTYPE.NODE_COMMAND_GOTO; break;
                        case Lexer.NODETYPE.COMMAND_GOSUB: _node.grammarType = GRAMMARTYPE.NODE_COMMAND_GOSUB; break;
                        case Lexer.NODETYPE.DECLARATION_VAR: _node.grammarType = GRAMMARTYPE.NODE_DECLARATION_VAR; break;
                        case Lexer.NODETYPE.DECLARATION_ARRAY: _node.grammarType = GRAMMARTYPE.NODE_DECLARATION_ARRAY; break;
                        case Lexer.NODETYPE.DECLARATION_CONST: _node.grammarType = GRAMMARTYPE.NODE_DECLARATION_CONST; break;
                        case Lexer.NODETYPE.DECLARATION_ALIAS: _node.grammarType = GRAMMARTYPE.NODE_DECLARATION_ALIAS; break;
                        case Lexer.NODETYPE.UNIT_PA: _node.grammarType = GRAMMARTYPE.NODE_UNIT_PA; break;
                        case Lexer.NODETYPE.UNIT_KPA: _node.grammarType = GRAMMARTYPE.NODE_UNIT_KPA; break;
                        case Lexer.NODETYPE.UNIT_MPA: _node.grammarType = GRAMMARTYPE.NODE_UNIT_MPA; break;
                        case Lexer.NODETYPE.UNIT_C: _node.grammarType = GRAMMARTYPE.NODE_UNIT_C; break;
                        case Lexer.NODETYPE.UNIT_K: _node.grammarType = GRAMMARTYPE.NODE_UNIT_K; break;
                        case Lexer.NODETYPE.UNIT_PCT: _node.grammarType = GRAMMARTYPE.NODE_UNIT_PCT; break;
                    }
                }
            }
        }

        /// <summary>
        /// Links and types every input node, then parses from the first one as MAIN_PROGRAM.
        /// Returns true only if the whole chain reduced into one node with nothing left after it.
        /// The list must hold at least one node, since _input[0] is read without a check. When it
        /// returns false, the furthest recorded error has been logged.
        /// </summary>
        public static bool ParseNodes(List<ProgramNode> _input, out ProgramNode _result)
        {
            // All links must exist before parsing starts, since ParseNodeRecursively and its
            // if-scan look ahead through nextNode.
            for (int i = 0; i < _input.Count; i++)
            {
                PrepareNode(i > 0 ? _input[i - 1] : null, _input[i], i < _input.Count - 1 ? _input[i + 1] : null);
            }

            // Error state passed by ref through the whole recursion. errScore starts at -1, so the
            // first recorded error is always kept. A later error replaces it only if it sits at a
            // higher tokenPosition.
            string err = "";
            int errScore = -1;
            ReferencedString errRef = null;
            
            if (ParseNodeRecursively(_input[0], GRAMMARTYPE.MAIN_PROGRAM, out _result, ref err, ref errScore, ref errRef))
            {
                // MAIN_PROGRAM can succeed on a prefix only. PROGRAM stops repeating at the first
                // node that starts no STRUCTURE, for instance a stray 'endif', and that node is
                // left as _result.nextNode. The message logged is whichever error reached the
                // highest token position during parsing.
                if (_result.nextNode != null)
                {
                    // Nodes haven't been fully parse, there shouldn't be any _nextNode
                    ErrorMessages.Code_LogWarning(ref errRef, "Parser: " + err);
                    if (LOG_ENABLED)
                        PrintDebugNode(_result);

                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // err holds the error from the furthest failed attempt. If no specific error was
                // ever recorded, ParseNodeRecursively may have put in a generic one before
                // returning false.
                ErrorMessages.Code_LogWarning(ref errRef, "Parser: " + err);
                if (LOG_ENABLED)
                    PrintDebugNode(_result);

                return false;
            }
        }

        /// <summary>
        /// Debug dump. Logs each child of a node with its 1-based position among its siblings, its
        /// grammar type and its text, then recurses into the children. A node's children are listed
        /// together before any of their own children.
        /// </summary>
        private static void PrintDebugNode(ProgramNode _node)
        {
            int i = 0;
            foreach (ProgramNode child in _node.childs)
            {
                ErrorMessages.App_LogFormat("Parser: {0} {1}/{2}: {3} => {4}", _node.grammarType.ToString(), ++i, _node.childs.Count, child.grammarType.ToString(), child.text);
            }

            foreach (ProgramNode child in _node.childs)
            {
                PrintDebugNode(child);
            }
        }

        /// <summary>
        /// Tries to match _grammar starting at _node, trying the rule's alternatives in table
        /// order. Within one alternative, a terminal must equal the current node's grammarType, and
        /// a sub-rule is parsed recursively only if the node's type is in that rule's FIRST set.
        /// The first alternative that matches wins, so longer alternatives must come before their
        /// prefixes. For a three-argument call, ARGS fails the five- and four-value forms on ')'
        /// where a ',' was expected, then matches. On success, _result is a new node of type
        /// _grammar spliced into the chain.
        /// </summary>
        private static bool ParseNodeRecursively(ProgramNode _node, GRAMMARTYPE _grammar, out ProgramNode _result, ref string _errorMessage, ref int _errorScore, ref ReferencedString _errorRef)
        {
            // FIRST sets are built lazily on the first call and reused by all later parses.
            if (!LL1_prepared)
            {
                PrepareLL1Dictionary();
            }

            // Only rule heads have definitions. Called on a terminal, the method returns false
            // with _node unchanged (the else branch at the end).
            if (grammar_definitions.TryGetValue(_grammar, out List<List<GRAMMARTYPE>> possibleGrammars))
            {
                // Only the last alternative's childNode survives the loop; after total failure it
                // becomes _result.
                List<GRAMMARTYPE> grammar = null;
                ProgramNode childNode = null;
                ProgramNode subNode = null;

                // Only for 'structure' type. Help choosing between 'if' or 'if-else' or 'if-elseif' or 'if-elseif-else' - As the LL(1) algorigthm isn't enough...
                int preIndex = -1;
                // Alternatives 0 to 3 all begin with IF VALUE THEN PROGRAM. Rather than trying
                // them in turn, the code looks ahead to the matching 'endif' to see which branches
                // this if has.
                if (_grammar == GRAMMARTYPE.STRUCTURE && _node.grammarType == GRAMMARTYPE.NODE_STRUCT_IF)
                {
                    // The scan follows raw nextNode links. A reduction never rewrites a raw node's
                    // nextNode (only new nodes get one when spliced), so this walk sees the
                    // original token sequence even after inner parts have been parsed.
                    ProgramNode nextStructure = _node.nextNode;
                    bool hasElse = false;
                    bool hasElseIf = false;
                    // Nesting depth relative to this if. Each nested 'if' adds one and each
                    // 'endif' removes one, and 'else' and 'elseif' count only at depth 1. Example:
                    // in "if a then if b then x else y endif endif", the inner 'else' is met at
                    // depth 2, so hasElse stays false and index 3 is chosen.
                    int level = 1;
                    while (nextStructure != null)
                    {
                        switch (nextStructure.grammarType)
                        {
                            case GRAMMARTYPE.NODE_STRUCT_IF: level += 1; break;
                            case GRAMMARTYPE.NODE_STRUCT_ENDIF: level -= 1; break;
                            case GRAMMARTYPE.NODE_STRUCT_ELSE: if (level == 1) hasElse = true; break;
                            case GRAMMARTYPE.NODE_STRUCT_ELSEIF: if (level == 1) hasElseIf = true; break;
                        }

                        // Depth 0 means this if's own 'endif' has been reached; the nodes after it
                        // belong to other structures.
                        if (level == 0)
                            break;

                        nextStructure = nextStructure.nextNode;
                    }
                    
                    // Without a matching 'endif', preIndex stays -1 and all STRUCTURE alternatives
                    // are tried in order.
                    if (level == 0)
                    {
                        // The four flag combinations pick index 0 to 3, matching the positions of
                        // the grammar_structure_if lists in the STRUCTURE table.
                        if (hasElse && hasElseIf)
                        {
                            preIndex = 0;
                        }
                        else if (hasElse && !hasElseIf)
                        {
                            preIndex = 1;
                        }
                        else if (!hasElse && hasElseIf)
                        {
                            preIndex = 2;
                        }
                        else
                        {
                            preIndex = 3;
                        }
                    }
                }
                
                for (int i = 0; i < possibleGrammars.Count; i++)
                {
                    // A preIndex restricts the loop to that single alternative. With preIndex 2,
                    // the first pass jumps i from 0 to 2, and the next pass (i = 3) breaks out.
                    if (preIndex > -1)
                    {
                        if (i < preIndex)
                        {
                            i = preIndex;
                        }

                        if (i > preIndex)
                        {
                            break;
                        }
                    }

                    grammar = possibleGrammars[i];
                    
                    // A fresh result node for each alternative, built with _grammar as its type
                    // argument. It sits where _node sits and takes _node's source line, token
                    // position and error reference, so errors about the whole construct point at
                    // its start.
                    childNode = new ProgramNode("", new ReferencedString(_node.key), _grammar);
                    childNode.previousNode = _node.previousNode;
                    childNode.sourceLine = _node.sourceLine;
                    childNode.tokenPosition = _node.tokenPosition;
                    childNode.tokenErrorRef = _node.tokenErrorRef;
                    // fail means a terminal or sub-rule did not match, and emptyFail means the
                    // input ran out before the alternative was complete. repeated means the
                    // current symbol is under N_REPEAT.
                    bool fail = false;
                    bool emptyFail = false;
                    bool found = false;
                    bool repeated = false;
                    StringBuilder textStrBld = new StringBuilder();
                    
                    // analyzeNode walks the chain as symbols are matched. currentNode remembers
                    // the last matched node, whose nextNode becomes the successor of the result.
                    ProgramNode analyzeNode = _node;
                    ProgramNode currentNode = _node;
                    for (int j = 0; j < grammar.Count; j++)
                    {
                        found = false; // Flag if the target sub-node has been found o will it prepare a failure status
                        
                        GRAMMARTYPE expectedGrammar = grammar[j];

                        // Stepping j back makes the previous symbol the target now. After j++ at
                        // the end of the loop, j lands on N_REPEAT again, so the symbol is matched
                        // repeatedly. For PROGRAM = STRUCTURE N_REPEAT, j = 0 matches one
                        // STRUCTURE, then j cycles 1→0 for each further one.
                        if (expectedGrammar == GRAMMARTYPE.N_REPEAT)
                        {
                            j--;
                            // An alternative that starts with N_REPEAT has nothing to repeat and
                            // is treated as failed.
                            if (j < 0) { ErrorMessages.App_LogError("Parser: Bad grammar using N_REPEAT."); fail = true; break; }
                            expectedGrammar = grammar[j];
                            
                            repeated = true;
                        }

                        if (analyzeNode == null)
                        {
                            // For MAIN_PROGRAM, running out of nodes counts as success.
                            if (_grammar == GRAMMARTYPE.MAIN_PROGRAM)
                            {
                                if (LOG_ENABLED)
                                    ErrorMessages.App_LogFormat("Parser: End of main program detected at line {0}.", (currentNode != null ? currentNode : _node).sourceLine);
                                
                                found = true;
                                break;
                            }
                            else
                            {
                                fail = false;
                                // Under N_REPEAT, reaching the end just ends the repetition, so
                                // zero further matches are fine. The last STRUCTURE in the input
                                // ends PROGRAM this way.
                                if (repeated)
                                {
                                    found = true; // Sequence tested is empty, but it's ok - This avoid needing a number of repetition - Allows for optional repetition - Allows no repetition at all
                                    break;
                                }
                                else
                                {
                                    // Otherwise the construct is incomplete, e.g. an 'if' whose
                                    // body reaches the end of input before 'endif'.
                                    emptyFail = true;
                                    break;
                                }
                            }
                        }

                        // Mismatch on a rule symbol: try to reduce the nodes starting here into
                        // that rule, using the FIRST-set test to skip recursions that cannot
                        // start. When the test rejects the node, an error listing the accepted
                        // starting types is recorded if this position is further than any so far.
                        // Errors are recorded like this even on paths that later succeed, and only
                        // the furthest one is kept.
                        if (analyzeNode.grammarType != expectedGrammar && LL1_Dico.ContainsKey(expectedGrammar))
                        {
                            if (LL1_Dico[expectedGrammar].Contains(analyzeNode.grammarType))
                            {
                                // A successful sub-parse replaces analyzeNode with the new subtree
                                // node, whose nextNode already skips its span. A failed sub-parse
                                // leaves analyzeNode unchanged, so the match test below fails.
                                if (ParseNodeRecursively(analyzeNode, expectedGrammar, out subNode, ref _errorMessage, ref _errorScore, ref _errorRef))
                                {
                                    analyzeNode = subNode;
                                }
                            }
                            else if (analyzeNode.tokenPosition > _errorScore)
                            {
                                _errorScore = analyzeNode.tokenPosition;
                                _errorMessage = String.Format("Code '{0}' cannot be parsed into any of the following types: {1}. Please, check if any keyword is missing after it.", analyzeNode.tokenErrorRef, LL1_expectedTypes[expectedGrammar]);
                                _errorRef = analyzeNode.key;
                            }
                        }

                        // Either a terminal matched or a rule was just reduced; in both cases the
                        // matched node becomes the next child.
                        if (analyzeNode.grammarType == expectedGrammar)
                        {
                            childNode.childs.Add(analyzeNode);
                            textStrBld.AppendFormat("{0} ", analyzeNode.text);
                            currentNode = analyzeNode;
                            found = true;
                        }
                        else if (repeated)
                        {
                            // Under N_REPEAT, the first non-match ends the repetition
                            // successfully. Because N_REPEAT is last, the alternative is then
                            // complete.
                            found = true;
                            break;
                        }
                        else
                        {
                            // A plain mismatch abandons this alternative; the next one restarts
                            // from _node.
                            fail = true;
                            break;
                        }

                        found = true;
                        
                        // A composite node's tokenPosition is the highest among its children, so
                        // error comparisons see how far it reached.
                        childNode.tokenPosition = analyzeNode.tokenPosition > childNode.tokenPosition ? analyzeNode.tokenPosition : childNode.tokenPosition;
                        // For a reduced child, this jumps to the node after its whole span.
                        analyzeNode = analyzeNode.nextNode;
                    }
                    
                    // found is false only after fail or emptyFail, so true here means every symbol
                    // matched or a repetition ended cleanly.
                    if (found)
                    {
                        // Splice: the result takes the place of its span, and the following node's
                        // previousNode is pointed at it. Raw nodes inside the span keep their own
                        // links, so a later alternative can still start over from them.
                        childNode.nextNode = currentNode.nextNode;
                        if (childNode.nextNode != null)
                            childNode.nextNode.previousNode = childNode;
                        childNode.text = textStrBld.ToString().Trim();

                        if (LOG_ENABLED)
                        {
                            ErrorMessages.App_LogFormat("Parser: Code beginning with '{0}' parsed into a {1}.",
                                childNode.text.Length > 20 ? childNode.text.Substring(0, 20) + " ..." : childNode.text,
                                _grammar.ToString());
                        }
                        
                        _result = childNode;
                        return true;
                    }
                    else if (fail)
                    {
                        // Records how far this alternative got, replacing the error only if it
                        // reached a higher token position.
                        if (analyzeNode.tokenPosition > _errorScore)
                        {
                            _errorScore = analyzeNode.tokenPosition;
                            _errorMessage = String.Format("Unable to parse code '{0}' into a {1} !", analyzeNode.tokenErrorRef, GetHumanReadableType(_grammar));
                            _errorRef = analyzeNode.key;
                        }
                    }
                    else if (emptyFail)
                    {
                        // emptyFail happens with analyzeNode null, so the error falls back to the
                        // start of the construct.
                        if (analyzeNode == null)
                            analyzeNode = _node;

                        if (analyzeNode.tokenPosition > _errorScore)
                        {
                            _errorScore = analyzeNode.tokenPosition;
                            _errorMessage = String.Format("Expecting a {1} before end of code !", "", GetHumanReadableType(_grammar));
                            _errorRef = analyzeNode.key;
                        }
                    }
                }
                
                // No alternative matched, so the last attempted partial node is returned.
                _result = _node;
                if (childNode != null)
                    _result = childNode;

                // The generic message is used only when no specific error has been recorded
                // anywhere in the parse so far.
                if (_errorMessage == "" && _result.tokenPosition > _errorScore)
                {
                    _errorScore = _result.tokenPosition;
                    _errorMessage = String.Format("Impossible to parse code '{0}' into a {1} !", _result.tokenErrorRef, GetHumanReadableType(_grammar));
                    _errorRef = _result.key;
                }

                return false;
            }
            else
            {
                _result = _node;
                return false;
            }
        }

        /// <summary>
        /// Display name for a symbol, e.g. "'endif' delimiter" for NODE_STRUCT_ENDIF. A value
        /// without an entry falls back to its lower-case enum name with spaces, so NODE_STRUCT_IF
        /// would read "node struct if".
        /// </summary>
        public static string GetHumanReadableType(GRAMMARTYPE _type)
        {
            if (HumanReadableTypes.TryGetValue(_type, out string value))
            {
                return value;
            }

            return _type.ToString().ToLower().Replace("_", " ");
        }
        
        /// <summary>
        /// Fills LL1_Dico with the first possible types of every grammar rule - This solves any child rule replacement.
        /// </summary>
        public static void PrepareLL1Dictionary()
        {
            // Clearing first makes a second call rebuild the tables instead of throwing on a
            // duplicate Add.
            LL1_Dico.Clear();
            LL1_expectedTypes.Clear();
            foreach (KeyValuePair<GRAMMARTYPE,List<List<GRAMMARTYPE>>> kp in grammar_definitions)
            {
                HashSet<GRAMMARTYPE> hashset = new HashSet<GRAMMARTYPE>();
                AddFirstPossibility_LL1(kp.Key, ref hashset);
                LL1_Dico.Add(kp.Key, hashset);

                string humanReadableExpectedTypes = "";
                foreach (GRAMMARTYPE gt in hashset)
                {
                    humanReadableExpectedTypes += (humanReadableExpectedTypes == "" ? "" : ", ") + GetHumanReadableType(gt);
                }

                LL1_expectedTypes.Add(kp.Key, humanReadableExpectedTypes);
            }
            
            // Set only after both tables are full.
            LL1_prepared = true;
        }

        /// <summary>
        /// Collects the FIRST terminals of a symbol. A rule adds the FIRST sets of the first symbol
        /// of each of its alternatives, and a terminal adds itself. Following only the first symbol
        /// is enough here, because no alternative in the table is empty. There is no cycle check,
        /// so an alternative that starts with its own head, directly or through other rules, would
        /// recurse without end. VARIABLE's "- VARIABLE" starts with TOKEN_OPERATOR_LESS, so it adds
        /// that terminal and does not recurse into VARIABLE.
        /// </summary>
        private static void AddFirstPossibility_LL1(GRAMMARTYPE _grammarType, ref HashSet<GRAMMARTYPE> _hashset)
        {
            if (grammar_definitions.TryGetValue(_grammarType, out var blocks))
            {
                foreach (List<GRAMMARTYPE> gts in blocks)
                {
                    // Reading gts[0] requires every alternative to hold at least one symbol.
                    AddFirstPossibility_LL1(gts[0], ref _hashset);
                }
            }
            else
            {
                // The HashSet drops duplicates, such as NODE_IDENTIFIER reached through both
                // VARIABLE and FUNCTION.
                _hashset.Add(_grammarType);
            }
        }
    }
}
