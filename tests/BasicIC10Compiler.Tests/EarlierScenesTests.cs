/*
 * Drives the two earlier scenes through PlayerProcess with the -scene argument and checks their
 * line-number gutters, the read-only error and output boxes of v2, and v2's syntax-colouring
 * label. Each test types lines into a named field, waits, and reads the screens that 'show'
 * prints. In v1 screens objects appear by bare name, while in v2 they appear by path, such as
 * /InputCode/LineNumbers.
 */
using System.Collections.Generic;
using Xunit;
using static BasicIC10Compiler.Tests.PlayerProcess;

namespace BasicIC10Compiler.Tests
{
    // The app's two earlier windows: scene v1 (TextMesh Pro) and scene v2 (UI Toolkit)
    public class EarlierScenesTests
    {
        /// <summary>
        /// The three typed lines each end in a newline and leave the cursor on a fourth, empty
        /// line. The gutter therefore counts 1 to 4 and ends with an empty entry; {0} takes the
        /// field name, which differs between scenes.
        /// </summary>
        const string THREE_LINES = "type {0} var a = 1\ntype {0} a = a + 1\ntype {0} yield()\n";

        [Fact]
        public void SceneV1NumbersTheInputLinesAsTheyAreAdded()
        {
            using PlayerProcess player = new PlayerProcess();

            List<string> screens = Screens(player.Run(string.Format(THREE_LINES, "CodeInput") + "wait 1.2\nshow\ntype CodeInput goto a\nwait 1.2\nshow\n", "-scene", "v1"));

            Assert.Equal("LineNumbers: active\n  | 1\n  | 2\n  | 3\n  | 4\n  | ", Part(screens[0], "LineNumbers"));
            Assert.Equal("LineNumbers: active\n  | 1\n  | 2\n  | 3\n  | 4\n  | 5\n  | ", Part(screens[1], "LineNumbers"));
        }

        [Fact]
        public void SceneV2NumbersTheInputLinesAndKeepsErrorsAndOutputReadOnly()
        {
            using PlayerProcess player = new PlayerProcess();

            string output = player.Run("wait 0.2\n" + string.Format(THREE_LINES, "InputCode") + "type ErrorCode typed\ntype OutputCode typed\nwait 0.5\nshow\n"
                + "type InputCode goto a\nwait 0.5\nshow\n", "-scene", "v2");
            List<string> screens = Screens(output);

            Assert.Contains("/InputCode/LineNumbers: label\n  | 1\n  | 2\n  | 3\n  | 4\n  | \n", screens[0]);
            Assert.Contains("/InputCode/LineNumbers: label\n  | 1\n  | 2\n  | 3\n  | 4\n  | 5\n  | \n", screens[1]);
            // The text typed into the error and output boxes does not appear: both stay empty.
            Assert.Contains("/ErrorCode/CodeDisplay: text field, read-only\n  | \n", screens[1]);
            Assert.Contains("/OutputCode/CodeDisplay: text field, read-only\n  | \n", screens[1]);
        }

        [Fact]
        public void SceneV2ColoursKeywordsValuesStringsCommentsOperatorsAndIndexes()
        {
            using PlayerProcess player = new PlayerProcess();

            string screen = Screens(player.Run("type InputCode var a = 1\ntype InputCode if a > 0.5 then\ntype InputCode   d[1].On = \"text\" # note\n"
                + "type InputCode endif\nwait 1.2\nshow\n", "-scene", "v2"))[0];

            // 'var' and '=' share one colour and 'if', 'then' and 'endif' another; the 1 inside
            // the brackets stays plain while the 1 after '=' is coloured as a value.
            Assert.Contains("/InputCode/CodeHighlights: label\n"
                + "  | <color=#1b8dca>var</color> a <color=#1b8dca>=</color> <color=#39A7FF>1</color>\n"
                + "  | <color=#De8923>if</color> a <color=#61ff7c>></color> <color=#39A7FF>0.5</color> <color=#De8923>then</color>\n"
                + "  |   d<color=#Fd8900>[</color>1<color=#Fd8900>]</color>.On <color=#1b8dca>=</color> <color=#5f61d4>\"text\"</color> <color=#5C5470># note</color>\n"
                + "  | <color=#De8923>endif</color>\n", screen);
        }
    }
}
