/*
 * Checks scene v3, run without a -scene argument, by feeding keyboard, paste, click and scroll
 * commands to a Player process and reading its printed screens. Tests cover the start message
 * naming the scripts folder, live compilation of good, warned, broken and blank input with its
 * Result colour, and an edit that replaces a long compile. They also cover the F1 switch to
 * intermediate code, the online version check, and font zoom. Each test owns a PlayerProcess whose
 * folder holds the .bas files that the paste commands name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static BasicIC10Compiler.Tests.PlayerProcess;

namespace BasicIC10Compiler.Tests
{
    // Scene v3 driven as a user does: keyboard and mouse commands, then what the screen shows
    public class EditorWindowTests
    {
        /// <summary>
        /// A loop that compiles cleanly; each of its IC10 lines ends in '#l.N', the source line it
        /// came from.
        /// </summary>
        const string HEATER = "alias heater d1\nmain:\nheater.On = 1\nyield()\ngoto main\n";

        [Fact]
        public void StartSaysWhereTheStationeersScriptsAre()
        {
            using PlayerProcess player = new PlayerProcess();
            // With HOME pointed at the temporary folder, the expected scripts path is built from
            // that folder.
            player.environment["HOME"] = player.folder;

            string screen = Screens(player.Run("wait 0.5\nshow\n"))[0];

            Assert.Equal("Errors: active\n  font size 14\n  | Stationeers path set to '" + player.folder + "/Documents/My Games/Stationeers/scripts'.", Part(screen, "Errors"));
        }

        [Fact]
        public void LiveCompileShowsTheCodeAndTheResultOfGoodWarnedBrokenAndBlankInput()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("warned.bas", "var a = 1\na = a + 1\n");
            player.Write("broken.bas", "var a = 5\nif a > then\nendif\n");
            player.Write("blank.bas", "  \n");
            for (int i = 0; i < 3; i++)
            {
                player.Write("note" + i + ".bas", "# note " + i + "\n");
            }

            // the screen every 0.05 s for 2 s while the first program compiles, then once after each paste
            List<string> screens = Screens(player.Run("type Input alias heater d1\ntype Input main:\ntype Input heater.On = 1\ntype Input yield()\n"
                + "type Input goto main\n" + string.Concat(Enumerable.Repeat("wait 0.05\nshow\n", 40))
                + "paste Input warned.bas\nwait 2\nshow\npaste Input broken.bas\nwait 2\nshow\npaste Input blank.bas\nwait 2\nshow\n"
                + "paste Input note0.bas\nwait 1.5\nshow\npaste Input note1.bas\nwait 1.5\nshow\npaste Input note2.bas\nwait 1.5\nshow\n"));
            // Among the 40 screens taken during the first compile, at least one must show the
            // Loading indicator.
            Assert.Contains(screens, screen => Part(screen, "Loading") == "Loading: active");
            // Skipping 39 leaves the last live-compile screen as screens[0], then one screen per
            // paste: 1 warned, 2 broken, 3 blank, 4 to 6 the three notes.
            screens = screens.Skip(39).ToList();

            Assert.Contains("| s d1 On 1 #l.3\n  | yield #l.4\n  | j main #l.5", Part(screens[0], "Output"));
            // The timing allows digit groups such as (1,234ms), and $ requires the success line to
            // end the Errors part.
            Assert.Matches(@"\| Compilation successful :\) great job! \([\d,]+ms\)$", Part(screens[0], "Errors"));
            Assert.Equal("Result: active\n  colour RGBA(0, 1, 0, 1)", Part(screens[0], "Result"));

            Assert.Contains("| Line 2: Optimizer: No main loop identified.", Part(screens[1], "Errors"));
            // A warning turns Result orange, RGBA(1, 0.5, 0, 1), while the code still compiles.
            Assert.Equal("Result: active\n  colour RGBA(1, 0.5, 0, 1)", Part(screens[1], "Result"));

            // A parse error empties Output and turns Result red.
            Assert.Equal("Output: active\n  font size 14\n  | ", Part(screens[2], "Output"));
            Assert.Contains("| Line 2: Parser: Code 'then' cannot be parsed", Part(screens[2], "Errors"));
            Assert.Equal("Result: active\n  colour RGBA(1, 0, 0, 1)", Part(screens[2], "Result"));

            Assert.Equal("Errors: active\n  font size 14\n  | ", Part(screens[3], "Errors"));
            // Blank input clears Errors and hides Result, which keeps the red of the previous run.
            Assert.Equal("Result: inactive\n  colour RGBA(1, 0, 0, 1)", Part(screens[3], "Result"));

            // a program that compiles in well under a millisecond still shows its result
            foreach (string screen in screens.Skip(4))
            {
                Assert.Matches(@"\| Compilation successful :\) great job! \([\d,]+ms\)$", Part(screen, "Errors"));
                Assert.Equal("Loading: inactive", Part(screen, "Loading"));
            }
        }

        [Fact]
        public void AnEditDuringALongCompileShowsTheNewCodeWithOnlyItsOwnMessages()
        {
            using PlayerProcess player = new PlayerProcess();
            // a program that takes seconds to compile and warns that it has no main loop
            player.Write("long.bas", string.Concat(Enumerable.Range(0, 100).Select(i => "var v" + i + " = " + i + "\n"))
                + string.Concat(Enumerable.Range(0, 2000).Select(i => "v" + i % 100 + " = v" + i % 100 + " + v" + (i + 1) % 100 + " * v" + (i + 7) % 100 + "\n")));
            player.Write("heater.bas", HEATER);

            // The heater program is pasted 1.6 s into the long compile. After 8 s the screen must
            // show the heater's code, its success line last and Result green.
            string screen = Screens(player.Run("paste Input long.bas\nwait 1.6\npaste Input heater.bas\nwait 8\nshow\n"))[0];

            Assert.Contains("| s d1 On 1 #l.3\n  | yield #l.4\n  | j main #l.5", Part(screen, "Output"));
            Assert.Matches(@"\| Compilation successful :\) great job! \([\d,]+ms\)$", Part(screen, "Errors"));
            Assert.Equal("Result: active\n  colour RGBA(0, 1, 0, 1)", Part(screen, "Result"));
        }

        [Fact]
        public void F1SwitchesToTheIntermediateCodeAndBack()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("heater.bas", HEATER);

            List<string> screens = Screens(player.Run("paste Input heater.bas\nwait 2\nkey F1\nwait 1\nshow\nkey F1\nwait 1\nshow\n"));

            // Intermediate code names the label uLab_main and writes opcodes in capitals; a second
            // F1 returns to IC10 with its line tags.
            Assert.Contains("| uLab_main:\n  | S d1 On 1\n  | YIELD\n  | J uLab_main", Part(screens[0], "Output"));
            Assert.Contains("| main:\n  | s d1 On 1 #l.3", Part(screens[1], "Output"));
        }

        [Fact]
        public void VersionCheckShowsThePopupForAnotherVersionAndSaysWhenItCannotRead()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("same.txt", "1.0");
            player.Write("newer.txt", "1.1");

            // BASIC10_VERSION_URL points the version check at a local file. '1.1' differs from the
            // Player's version and opens the popup, while '1.0' in same.txt matches it and keeps
            // the popup hidden.
            player.environment["BASIC10_VERSION_URL"] = "file://" + player.PathOf("newer.txt");
            Assert.Equal("NewVersionPopup: active", Part(Screens(player.Run("wait 1\nshow\n"))[0], "NewVersionPopup"));

            player.environment["BASIC10_VERSION_URL"] = "file://" + player.PathOf("same.txt");
            Assert.Equal("NewVersionPopup: inactive", Part(Screens(player.Run("wait 1\nshow\n"))[0], "NewVersionPopup"));

            // A local server that answers 'not found' after a while, as a distant one would
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint to build the URL.
            listener.Start();
            Task server = Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                // Reads the request once, then answers after 300 ms with a 404 and an empty body,
                // so the check fails within the 1.5 s the Player is given.
                client.GetStream().Read(new byte[4096]);
                Thread.Sleep(300);
                client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            });
            player.environment["BASIC10_VERSION_URL"] = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/version.txt";
            string screen = Screens(player.Run("wait 1.5\nshow\n"))[0];
            listener.Stop();

            // A failed check writes one line to Errors and leaves the popup hidden.
            Assert.Equal("Errors: active\n  font size 14\n  | Unable to check new compiler version online.", Part(screen, "Errors"));
            Assert.Equal("NewVersionPopup: inactive", Part(screen, "NewVersionPopup"));
        }

        [Fact]
        public void ControlWithPlusMinusOrTheWheelZoomsAllThreeEditors()
        {
            using PlayerProcess player = new PlayerProcess();

            List<string> screens = Screens(player.Run("key LeftControl Equals\nshow\nkey LeftControl Minus\nshow\nscroll 2 LeftControl\nshow\nkey Equals\nscroll 3\nshow\n"));

            // Starting from 14: Control+Equals gives 15 and Control+Minus returns to 14. Two wheel
            // steps with Control give 16, and Equals or the wheel without Control leave it at 16.
            int[] sizes = { 15, 14, 16, 16 };
            for (int i = 0; i < sizes.Length; i++)
            {
                foreach (string editor in new[] { "Input", "Errors", "Output" })
                {
                    Assert.Contains("font size " + sizes[i], Part(screens[i], editor));
                }
            }
        }
    }
}
