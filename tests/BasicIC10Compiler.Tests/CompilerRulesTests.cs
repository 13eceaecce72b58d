/*
 * Checks each compiler stage (meta lines, tokenizer and lexer, parser, translator and addresser,
 * optimizer and codegen) on small BASIC programs. Each program is compiled through Compile.Run,
 * which drives the app's own compile. The checks match the IC10 text or, when intermediate is
 * true, the translator's intermediate code, together with the joined messages. Most checks are
 * exact substrings, so they pin register numbers, label numbers, the #l.N source-line tags and the
 * wording of each message. A change in register allocation or label counting shows up in these
 * checks first.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BasicIC10Compiler.Tests
{
    // The rules of each stage, through the whole compile as the app runs it
    public class MetaTests
    {
        [Fact]
        public void MetaLinesLeaveTheCodeACommentStaysAndADuplicateOrAMissingEqualsWarns()
        {
            string code = Compile.Run("##Meta:comment=Hello there\n##Meta:author=me\n##META:AUTHOR=you\n##Meta:noequal\nalias lamp d0\nmain:\nlamp.On = 1\nyield()\ngoto main\n", out string messages);

            // The comment meta line becomes an IC10 comment "# * Hello there", placed right before
            // main:. The author value never reaches the code.
            Assert.Contains("# * Hello there\nmain:", code);
            Assert.DoesNotContain("author", code);
            Assert.Equal("Line 3: Meta: Duplicated command 'AUTHOR' will replace previous value.\nLine 4: Meta: Missing '=' in instruction. Ignored command: noequal", messages);
        }

        [Fact]
        public void AddMipsWrapperMakesTheNameAMipsInstruction()
        {
            string code = Compile.Run("##Meta:addmipswrapper=MyMax,2\nvar a = 0\nmain:\na = mymax(a, 3)\nyield()\ngoto main\n", out string messages);

            // The wrapper name MyMax is written in lower case. The result register comes first,
            // then the arguments: a in r0 and the literal 3.
            Assert.Contains("main:\nmymax r0 r0 3 #l.4", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void RegisterMetaValuesBoundTheRegistersAndSpillTheRestOnTheStack()
        {
            string program = string.Concat(Enumerable.Range(0, 14).Select(i => "var v" + i + " = " + i + "\n")) + "main:\n"
                + string.Concat(Enumerable.Range(0, 14).Select(i => "v" + i + " = v" + i + " + v" + (i + 1) % 14 + "\n")) + "yield()\ngoto main\n";

            string usual = Compile.Run(program, out _);
            string bounded = Compile.Run("##Meta:immediateregisters=4\n##Meta:paginatedregisters=2\n" + program, out string messages);

            // Without meta lines the 14 variables reach r12. With 4 immediate and 2 paginated
            // registers nothing above r5 is used, and the rest of the variables are kept on the
            // stack.
            Assert.Equal(12, HighestRegister(usual));
            Assert.Equal(5, HighestRegister(bounded));
            // A spilled variable is read by setting sp and popping. IC10's pop lowers sp before it
            // reads, so "move sp 7" followed by "pop" reads v1 from slot 6 into r4.
            Assert.Contains("main:\nmove sp 7 #l.18\n# pop v1 from stack\npop r4 #l.18\n", bounded);
            Assert.Equal("", messages);
        }

        [Fact]
        public void ASpilledVariableUsedOnlyAsAPinIsLoadedIntoARegisterFirst()
        {
            string code = Compile.Run("##Meta:immediateregisters=2\n##Meta:paginatedregisters=2\nvar p = 0\nvar a = 0\nvar b = 0\nvar c = 0\nmain:\n"
                + "a = a + b\nb = b + c\nc = c + a\na = ic.pin[p].Setting\np = p + 1\nyield()\ngoto main\n", out string messages);

            // p lives on the stack, and dr needs a register. So p is popped into r3, and then "l
            // r2 dr3 Setting" reads the pin whose number r3 holds.
            Assert.Contains("\n# pop p from stack\npop r3 #l.11\nl r2 dr3 Setting #l.11\n", code);
            Assert.Equal("", messages);
        }

        static int HighestRegister(string code)
        {
            // Takes the largest N of any rN that starts a word. \b keeps "dr3" out, because d and
            // r are both word characters. sp and ra have no digits. A code with no register at all
            // makes Max throw.
            return Regex.Matches(code, @"\br(\d+)\b").Max(match => int.Parse(match.Groups[1].Value));
        }
    }

    public class TokenizerAndLexerTests
    {
        [Fact]
        public void UnitsConvertOnlyRightAfterAValueOnTheSameLine()
        {
            string code = Compile.Run("var t = 20C\nvar p = 50 kPa\nvar q = 1 MPa\nvar r = 5 %\nvar s = 100 Pa\nvar c = 2\nmain:\nt = r * 2\nc = t + p\nyield()\ngoto main\n", out string messages, true);

            // Values are kept in kPa and kelvin. 20C gives 20 + 273.15 = 293.15, 1 MPa gives 1000,
            // 100 Pa gives 0.1 and 5 % gives 0.05, while 50 kPa stays 50.
            Assert.Contains("MOVE uVar_t 293.15\n", code);
            Assert.Contains("MOVE uVar_p 50\n", code);
            Assert.Contains("MOVE uVar_q 1000\n", code);
            Assert.Contains("MOVE uVar_r 0.05\n", code);
            Assert.Contains("MOVE uVar_s 0.1\n", code);
            Assert.Contains("MOVE uVar_c Var", code); // 'c' after the line that ends with 2 is the variable, not Celsius
            Assert.Equal("", messages);
        }

        [Fact]
        public void KeywordsAnyCaseLabelsAndStringsAsTheirHash()
        {
            string code = Compile.Run("VAR a = 0\nVar s = \"StructureGasSensor\"\nloop_1:\nIF a < 3 THEN\na = a + 1\nEndIf\nyield()\nGOTO loop_1\n", out string messages, true);

            // The string literal compiles to Hasher's signed CRC-32 of its text. User names get
            // the uVar_ and uLab_ prefixes whatever case the keywords use.
            Assert.Contains("MOVE uVar_s -1252983604\nuLab_loop_1:\nSLT Var", code);
            Assert.EndsWith("YIELD\nJ uLab_loop_1", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AnUnknownCharacterWarnsAtItsLineAndTheLineIsLeftOut()
        {
            string code = Compile.Run("var a = 1\nvar b = 1 $ 2\nmain:\nyield()\ngoto main\n", out string messages, true);

            // The tokenizer reports the rest of the line from "$" onward. The whole declaration of
            // b is dropped while the rest still compiles.
            Assert.DoesNotContain("uVar_b", code);
            Assert.Equal("Line 2: Tokenizer: No match found for input '$ 2' !", messages);
        }

        [Fact]
        public void ANameThatBeginsWithTrueOrFalseIsOneName()
        {
            string code = Compile.Run("var truecount = true\nvar falsey = false\nmain:\ntruecount = falsey\nyield()\ngoto main\n", out string messages, true);

            // true and false become 1 and 0 only as whole words, so truecount and falsey stay
            // single variable names.
            Assert.Contains("MOVE uVar_truecount 1\nVAR uVar_falsey\nMOVE uVar_falsey 0\nuLab_main:\nMOVE uVar_truecount uVar_falsey\n", code);
            Assert.Equal("", messages);
        }
    }

    public class ParserTests
    {
        [Fact]
        public void IfElseIfElseJumpsToTheBranchOfTheFirstTrueCondition()
        {
            string code = Compile.Run("var a = 0\nmain:\nif a == 1 then\na = 10\nelseif a == 2 then\na = 20\nelse\na = 30\nendif\nyield()\ngoto main\n", out string messages);

            // lines: 0 move, 1 main:, 2 if, 3 then, 4 jump to the end, 5 elseif, 6 then, 7 jump to the end, 8 else, 9 end
            Assert.Contains("main:\nbne r0 1 5 #l.3\nmove r0 10 #l.4\nj 9 #l.3\nbne r0 2 8 #l.5\nmove r0 20 #l.6\nj 9 #l.5\nmove r0 30 #l.8\nyield #l.10", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AConstantConditionKeepsTheBodyOfTheFirstBranchThatIsNotZero()
        {
            string code = Compile.Run("alias lamp d0\nconst mode = 2\nmain:\nif mode + 1 then\nlamp.On = 1\nendif\nif 1 then\nlamp.On = 2\nelseif mode == 2 then\nlamp.On = 3\nendif\nyield()\ngoto main\n", out string messages);

            // mode + 1 is the constant 3, so its body is kept with no test. In the second if, 1 is
            // already true, so "lamp.On = 3" is dropped even though mode == 2 holds too.
            Assert.Contains("main:\ns d0 On 1 #l.5\ns d0 On 2 #l.8\nyield #l.12", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void WhileAndForLoopsWithAndWithoutStep()
        {
            string code = Compile.Run("var a = 0\nmain:\nwhile a < 10\na = a + 1\nendwhile\nfor i = 1 to 5\na = a + i\nnext\nfor j = 10 to 0 step -2\na = a - j\nnext\nfor k = a to 0 step a\na = a - k\nnext\nyield()\ngoto main\n", out string messages, true);

            // The while puts its condition into a temporary and leaves with BEQZ when it is 0. SLT
            // gives 1 while a < 10.
            Assert.Contains("Lab1_start:\nSLT Var3 uVar_a 10\nBEQZ Var3 Lab1_end\n", code);
            Assert.Contains("J Lab1_start\nLab1_end:\n", code);
            Assert.Contains("MOVE uVar_i 1\nLab4_start:\n", code);
            // each loop stops once its variable has passed the end, whether or not the step lands on it
            Assert.Contains("Lab4_continue:\nBEQ uVar_i 5 Lab4_end\nADD uVar_i uVar_i 1\nBGT uVar_i 5 Lab4_end\nJ Lab4_start\n", code);
            // With a constant step the sign picks the test: step 1 ends on BGT 5 and step -2 on
            // BLT 0. Before stepping, each loop also leaves when the variable already equals the
            // end.
            Assert.Contains("Lab7_continue:\nBEQ uVar_j 0 Lab7_end\nADD uVar_j uVar_j -2\nBLT uVar_j 0 Lab7_end\nJ Lab7_start\n", code);
            // With a variable step the direction is unknown, so the loop tests (k - end) * step >
            // 0. For example, with a = -3 and k stepped to -1, (-1 - 0) * -3 = 3 ends the loop, as
            // BLT would for a negative step.
            Assert.Contains("Lab10_continue:\nBEQ uVar_k 0 Lab10_end\nADD uVar_k uVar_k uVar_a\nSUB Var27 uVar_k 0\nMUL Var27 Var27 uVar_a\nBGT Var27 0 Lab10_end\nJ Lab10_start\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void ForeachTakesEachItemOfTheArrayFromTheStack()
        {
            string code = Compile.Run("array arr[3]\nvar s = 0\nmain:\nforeach v in arr\ns = s + v\nnext\nyield()\ngoto main\n", out string messages, true);

            // pop lowers sp before reading, so sp = offset + 3 reads slot 2 of arr. The counter
            // runs 3, 2, 1, which takes slots 2, 1 and 0, until BGT Var3 0 fails.
            Assert.Contains("MOVE Var3 3\nLab1_start:\nADD sp uVar_arr_offset0 Var3\nPOP uVar_v\nSUB Var3 Var3 1\n", code);
            Assert.Contains("BGT Var3 0 Lab1_start\n", code);
            Assert.Equal("", messages);

            // with get, the index starts at the last item and item 0 is taken too
            code = Compile.Run("##Meta:useputgetstackcommands=true\narray arr[3]\nvar s = 0\nmain:\nforeach v in arr\ns = s + v\nnext\nyield()\ngoto main\n", out messages, true);
            Assert.Contains("MOVE Var3 2\nLab1_start:\n", code);
            Assert.Contains("BGE Var3 0 Lab1_start\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AStructureLeftOpenNamesTheCodeAndTheLineItStopsAt()
        {
            string code = Compile.Run("var a = 0\nmain:\nif a > 1 then\na = 2\nyield()\ngoto main\n", out string messages);

            // An if without endif fails the parse of the whole program, so no code is produced.
            // The message names the last line, where parsing gave up.
            Assert.Equal("", code);
            Assert.Equal("Line 6: Parser: Unable to parse code 'goto main' into a structure !", messages);
        }
    }

    public class TranslatorAndAddresserTests
    {
        [Fact]
        public void ConstantsAreSubstitutedProtectedOnesDefinedAndNeitherCanBeWritten()
        {
            string code = Compile.Run("const lim = 10\nconst @max = 20\nvar a = 0\nmain:\na = lim\na = @max\nlim = 3\nyield()\ngoto main\n", out string messages);

            Assert.StartsWith("define max 20 #l.2\n", code);
            Assert.Contains("move r0 10 #l.5\nmove r0 max #l.6\nyield", code);
            Assert.Equal("Line 7: Addresser : Impossible to write a value on the constant 'lim'. Change it to a VAR declaration to be able to edit it.", messages);
        }

        [Fact]
        public void AnAliasToAPinGetsTheHeaderAndDeviceReadsAndWritesGetThePropertysCase()
        {
            string code = Compile.Run("alias lamp d2\nmain:\nlamp.on = 1\nlamp.SETTING = lamp.temperature\nyield()\ngoto main\n", out string messages);

            // An alias to a pin brings a header of a comment, the alias line and a yield, all
            // tagged #l.0. Device reads and writes then use d2 itself, not the alias name.
            Assert.StartsWith("# Switch on-off and see the pin's names\nalias lamp d2 #l.0\nyield #l.0\nmain:\n", code);
            // Properties are written in their own case whatever the source uses: on, SETTING and
            // temperature give On, Setting and Temperature.
            Assert.Contains("s d2 On 1 #l.3\nl r0 d2 Temperature #l.4\ns d2 Setting r0 #l.4\n", code);
            Assert.Equal("", messages);

            code = Compile.Run("alias lamp d2\nalias lamp d3\nmain:\nlamp.on = 1\nyield()\ngoto main\n", out messages);
            // Redeclaring lamp is a translator error, so the output is empty.
            Assert.Equal("", code);
            Assert.Equal("Line 2: Translator: Function 'alias lamp d3' declare an already declared alias !", messages);
        }

        [Fact]
        public void BatchAccessHashesTheDeviceAndNameTypes()
        {
            string code = Compile.Run("alias sensors IC.Device[\"StructureGasSensor\"]\nvar t = 0\nmain:\nt = sensors.Temperature.Maximum\nsensors.On = 1\n"
                + "t = IC.Device[\"StructureGasSensor\"].Name[\"Front\"].Pressure\nyield()\ngoto main\n", out string messages);

            // Both the device type and the name become hashes. The batch mode follows IC10's
            // numbering, so .Maximum gives 3, and the lbn read with no mode gives 0, the average.
            Assert.Contains("lb r0 -1252983604 Temperature 3 #l.4\nsb -1252983604 On 1 #l.5\nlbn r0 -1252983604 1060785650 Pressure 0 #l.6\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void GosubKeepsTheReturnAddressOnTheStackAndWarnsWithoutReturn()
        {
            string code = Compile.Run("var a = 0\nmain:\ngosub sub\nyield()\ngoto main\nsub:\na = a + 1\nreturn\n", out string messages);

            // r0 counts the gosub depth. ra is pushed at slot 6 + r0 before jal. After the call,
            // sp = 7 + r0 makes pop read that same slot, so a nested gosub saves its ra one slot
            // higher.
            Assert.Contains("add sp 6 r0 #l.3\npush ra #l.3\nadd r0 r0 1 #l.3\njal sub #l.3\nsub r0 r0 1 #l.3\nadd sp 7 r0 #l.3\npop ra #l.3\n", code);
            // return becomes "j ra", and a is held in r1 here.
            Assert.EndsWith("sub:\nadd r1 r1 1 #l.7\nj ra #l.8", code);
            Assert.Equal("", messages);

            Compile.Run("var a = 0\nmain:\ngosub sub\nyield()\ngoto main\nsub:\na = a + 1\n", out messages);
            // When gosub is used and no return exists, the Codegen warning is the last of the
            // messages.
            Assert.EndsWith("Codegen: 'GoSub' command has been used, but there is no 'return' command in the sub-routines. Check it to avoid overflow !", messages);
        }

        [Fact]
        public void BreakLeavesAndContinueRestartsTheLoop()
        {
            string code = Compile.Run("var a = 0\nmain:\nwhile 1\na = a + 1\nif a > 5 then\nbreak\nendif\nif a == 2 then\ncontinue\nendif\na = a + 10\nendwhile\nyield()\ngoto main\n", out string messages, true);

            // break inside the if labelled Lab4 jumps to the end of the enclosing while, Lab1, not
            // to the end of the if.
            Assert.Contains("BEQZ Var6 Lab4_end\nJ Lab1_end\n", code);
            Assert.Contains("BEQZ Var8 Lab5_end\nJ Lab1_continue\n", code);
            // continue jumps to Lab1_continue, which holds only the jump back to the loop's start.
            Assert.Contains("Lab1_continue:\nJ Lab1_start\nLab1_end:\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AFunctionTakesItsArgumentFromTheStackAndReturnsItsResult()
        {
            string code = Compile.Run("function twice(x)\nreturn x * 2\nendfunction\nvar a = 1\nmain:\na = twice(a)\nyield()\ngoto main\n", out string messages);

            // The caller sets sp to 0 and pushes a (in r2), so the argument sits in slot 0. The
            // result comes back in r1 and is moved into a.
            Assert.Contains("main:\nmove sp 0 #l.6\npush r2 #l.6\njal twice #l.6\nmove r2 r1 #l.6\n", code);
            // The function sets sp to 1 so that its pop reads slot 0 into x (r0). It leaves its
            // result in r1 before "j ra".
            Assert.EndsWith("twice:\nmove sp 1 #l.1\npop r0 #l.1\nmul r1 r0 2 #l.2\nj ra #l.2", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void InrangeAroundZeroComparesTheDistanceWithTheRange()
        {
            string code = Compile.Run("alias lamp d0\nvar x = 0\nmain:\nx = lamp.Temperature\nlamp.On = inrange(x, 0, 5)\nyield()\ngoto main\n", out string messages);

            // With a centre of 0 the test becomes |x| <= 5, done as abs then sle. So x = -5 gives
            // 1 and x = 6 gives 0.
            Assert.Contains("l r1 d0 Temperature #l.4\nabs r0 r1 #l.5\nsle r0 r0 5 #l.5\ns d0 On r0 #l.5\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AnUndeclaredVariableOrADuplicateDeclarationIsReported()
        {
            Compile.Run("var a = 0\nmain:\na = a + undeclared\nyield()\ngoto main\n", out string messages);
            // Only the start of the messages is checked, so more can follow this one.
            Assert.StartsWith("Line 3: Addresser : Incorrect variable name 'undeclared'. It must start by a variable, or IC.\n", messages);

            // a failed translation gives no code
            string code = Compile.Run("var a = 1\nvar a = 2\nmain:\nyield()\ngoto main\n", out messages);
            Assert.Equal("", code);
            Assert.Equal("Line 2: Translator: Variable 'a' has already been declared before !", messages);
        }

        [Fact]
        public void AnIdentifierWithAnUnclosedBracketGivesNoCode()
        {
            string code = Compile.Run("alias sensor d0\nvar a = 0\nmain:\na = sensor[1\nyield()\ngoto main\n", out string messages);

            // The counts of [ and ] in "sensor[1" differ, and that alone leaves the output empty.
            Assert.Equal("", code);
            Assert.StartsWith("Line 4: Addresser : Incorrect number of brackets [ ] in identifier 'sensor[1' !\n", messages);
        }
    }

    public class OptimizerAndCodegenTests
    {
        [Fact]
        public void AMissingMainLoopIsAddedAroundTheWholeCodeWithItsYield()
        {
            string code = Compile.Run("var a = 1\na = a + 1\n", out string messages);

            // With neither a main label nor a yield, all the code is wrapped in a StartAuto loop
            // with a yield at its top, tagged #l.0. Of the two messages, only the first is tagged
            // with a line.
            Assert.Equal("StartAuto:\n# Added automatically by CheckYield\nyield #l.0\nmove r0 1 #l.1\nadd r0 r0 1 #l.2\n# Added automatically by CheckMainLoop\nj StartAuto #l.0", code);
            Assert.Equal("Line 2: Optimizer: No main loop identified. We will force the loop from the begining to end of the code.\n"
                + "Optimizer: No yield or wait command found in code. It will be automatically added to the main loop at line 0.", messages);
        }

        [Fact]
        public void AStackMoveStaysWhenItsRegisterChangedSinceTheLastOne()
        {
            string code = Compile.Run("array arr[3]\nvar i = 0\nvar a = 0\nmain:\na = arr[i]\ni = i + 1\narr[i] = a\nyield()\ngoto main\n", out string messages);

            // Reading arr[i] sets sp to 7 + i, so pop takes slot 6 + i. Writing arr[i] sets sp to
            // 6 + i, so push fills that same slot. Both sp moves stay because i, in r1, changed
            // between them.
            Assert.Contains("main:\nadd sp 7 r1 #l.5\npop r0 #l.5\nadd r1 r1 1 #l.6\nadd sp 6 r1 #l.7\npush r0 #l.7\n", code);
            Assert.Equal("", messages);
        }

        [Fact]
        public void AMainLoopWithoutYieldGetsOneAfterItsLabel()
        {
            string code = Compile.Run("var a = 0\nmain:\na = a + 1\ngoto main\n", out string messages);

            Assert.Equal("move r0 0 #l.1\nmain:\n# Added automatically by CheckYield\nyield #l.2\nadd r0 r0 1 #l.3\nj main #l.4", code);
            Assert.Equal("Line 2: Optimizer: No yield or wait command found in code. It will be automatically added to the main loop at line 2.", messages);
        }
    }
}
