/*
 * Checks scene v3's scripts panel against script folders written under Documents/My
 * Games/Stationeers/scripts, in a HOME that points at the test's folder. WithScripts gives each
 * named script an instruction.xml whose Instructions compile to IC10. Tests then open and close
 * the panel, pick from the Scripts dropdown, damage files or delete a script, and read the panel
 * position, dropdown options and file contents. In every test the options come in name order, so
 * select indexes follow it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static BasicIC10Compiler.Tests.PlayerProcess;

namespace BasicIC10Compiler.Tests
{
    // Scene v3's scripts panel, on Stationeers script folders made under a HOME of the test's own
    public class ScriptsPanelTests
    {
        const string SCRIPTS = "Documents/My Games/Stationeers/scripts/";

        /// <summary>
        /// The caller owns the returned instance and must dispose it.
        /// </summary>
        static PlayerProcess WithScripts(params string[] names)
        {
            PlayerProcess player = new PlayerProcess();
            player.environment["HOME"] = player.folder;
            foreach (string name in names)
            {
                // The Instructions body uses device d0, so a loaded script's IC10 contains 's d0
                // On 1 #l.3'.
                player.Write(SCRIPTS + name + "/instruction.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<InstructionData>\n  <Title>" + name
                    + "</Title>\n  <Author>me</Author>\n  <Instructions>alias lamp d0\nmain:\nlamp.On = 1\nyield()\ngoto main</Instructions>\n</InstructionData>\n");
            }
            return player;
        }

        // The panel stops sliding within 0.4 of its goal
        static float PanelX(string screen)
        {
            // Takes the number after 'position x ' in the panel's block: about 0 when open, about
            // -365 when closed.
            return float.Parse(Part(screen, "ScriptsPanel").Split("position x ")[1]);
        }

        [Fact]
        public void ScriptsButtonSlidesThePanelOpenAndClosedAndAClosedPanelRefreshesTheList()
        {
            using PlayerProcess player = WithScripts("Lamp");

            // The callback runs after the first screen and adds an empty Added folder while the
            // panel is open, before the remaining commands are sent.
            List<string> screens = Screens(player.Run("click ScriptsButton\nwait 1.5\nshow\n", () => Directory.CreateDirectory(player.PathOf(SCRIPTS + "Added")),
                "show\nclick ScriptsButton\nwait 1.5\nshow\n"));

            Assert.InRange(PanelX(screens[0]), -0.4f, 0f);
            Assert.Equal("PanelBackground: active\n  alpha 0.75", Part(screens[0], "PanelBackground"));
            Assert.Contains("input disabled", Part(screens[0], "Input"));
            Assert.Equal("Scripts: active\n  options [Lamp], choice 0", Part(screens[0], "Scripts"));

            // The open panel keeps its old list even though Added now exists.
            Assert.Equal("Scripts: active\n  options [Lamp], choice 0", Part(screens[1], "Scripts"));

            Assert.InRange(PanelX(screens[2]), -365f, -364.6f);
            Assert.Equal("PanelBackground: inactive\n  alpha 0", Part(screens[2], "PanelBackground"));
            Assert.DoesNotContain("input disabled", Part(screens[2], "Input"));
            // Closing refreshes the list, and a folder without an instruction.xml is listed too.
            Assert.Equal("Scripts: active\n  options [Added, Lamp], choice 0", Part(screens[2], "Scripts"));
        }

        [Fact]
        public void TheDropdownListsTheScriptsAndLoadsAndCompilesTheChosenOne()
        {
            using PlayerProcess player = WithScripts("Lamp", "Other");

            string screen = Screens(player.Run("select Scripts 0\nwait 1\nshow\n"))[0];

            Assert.Equal("Scripts: active\n  options [Lamp, Other], choice 0", Part(screen, "Scripts"));
            Assert.Contains("| alias lamp d0\n  | main:\n  | lamp.On = 1", Part(screen, "Input"));
            Assert.Contains("| s d0 On 1 #l.3", Part(screen, "Output"));

            using PlayerProcess withoutStationeers = new PlayerProcess();
            withoutStationeers.environment["HOME"] = withoutStationeers.folder;
            // Without the Stationeers folder the dropdown is empty yet reports choice 0.
            Assert.Equal("Scripts: active\n  options [], choice 0", Part(Screens(withoutStationeers.Run("wait 0.2\nshow\n"))[0], "Scripts"));
        }

        [Fact]
        public void AFileWithTextAfterItsRootIsRepairedAndLoadedAndOneThatStillFailsIsRestored()
        {
            using PlayerProcess player = WithScripts("Overwritten");
            string overwritten = player.PathOf(SCRIPTS + "Overwritten/instruction.xml");
            string repaired = File.ReadAllText(overwritten);
            // Appending this tail after the closing root tag leaves extra text after the root.
            File.AppendAllText(overwritten, "ions>\n</InstructionData>\n");
            string broken = player.Write(SCRIPTS + "Unclosed/instruction.xml", "<InstructionData><Instructions>var x = 1\n</Instructions>\n");

            List<string> screens = Screens(player.Run("select Scripts 0\nwait 1\nshow\nselect Scripts 1\nwait 0.2\nshow\n"));

            Assert.Contains("| lamp.On = 1", Part(screens[0], "Input"));
            Assert.Contains("| s d0 On 1 #l.3", Part(screens[0], "Output"));
            // Loading rewrote the file as its original text without the final newline, and the
            // damaged text went to backup_instruction.xml beside it.
            Assert.Equal(repaired.TrimEnd('\n'), File.ReadAllText(overwritten));
            Assert.EndsWith("ions>\n</InstructionData>\n", File.ReadAllText(player.PathOf(SCRIPTS + "Overwritten/backup_instruction.xml")));

            // Unclosed has no closing root tag, so loading it fails. The editor keeps the previous
            // script, and the file is left exactly as written.
            Assert.Contains("| Unable to load the script 'Unclosed'", Part(screens[1], "Errors"));
            Assert.Contains("| lamp.On = 1", Part(screens[1], "Input"));
            Assert.Equal("<InstructionData><Instructions>var x = 1\n</Instructions>\n", File.ReadAllText(broken));
        }

        [Fact]
        public void DeleteAsksFirstThenCancelKeepsAndConfirmDeletesTheChosenScript()
        {
            using PlayerProcess player = WithScripts("Keep", "Remove");

            // Index 1 picks Remove, the second name in order.
            List<string> screens = Screens(player.Run("click ScriptsButton\nwait 1.5\nselect Scripts 1\nclick DeleteButton\nshow\nclick CancelDelete\nshow\n"
                + "click DeleteButton\nclick ConfirmDelete\nwait 1.5\nshow\n"));

            Assert.Equal("DeletePopup: active", Part(screens[0], "DeletePopup"));
            Assert.Equal("DeletePopup: inactive", Part(screens[1], "DeletePopup"));
            Assert.Equal("DeletePopup: inactive", Part(screens[2], "DeletePopup"));
            Assert.False(Directory.Exists(player.PathOf(SCRIPTS + "Remove")));
            Assert.True(Directory.Exists(player.PathOf(SCRIPTS + "Keep")));
            // After confirming, the panel is back at its closed position and the list no longer
            // has Remove.
            Assert.InRange(PanelX(screens[2]), -365f, -364.6f);
            Assert.Equal("Scripts: active\n  options [Keep], choice 0", Part(screens[2], "Scripts"));
        }
    }
}
