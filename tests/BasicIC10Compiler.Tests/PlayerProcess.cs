/*
 * Starts the Player assembly under dotnet in a fresh temporary folder, writes commands to its
 * stdin and returns everything it printed, which the tests then split into screens and objects.
 * Tests fill environment and files before calling Run and may run the same instance several times.
 * Dispose removes the folder and all it contains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The compiler's state is static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BasicIC10Compiler.Tests
{
    // Runs the Player as its users do: arguments, keyboard commands on stdin, the screen on stdout
    public sealed class PlayerProcess : IDisposable
    {
        /// <summary>
        /// Guid format N gives 32 hex digits without hyphens, so each instance gets its own folder.
        /// </summary>
        public readonly string folder = Path.Combine(Path.GetTempPath(), "basic10-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Copied into the child's environment on each Run, replacing any inherited value of the
        /// same name.
        /// </summary>
        public readonly Dictionary<string, string> environment = new Dictionary<string, string>();

        public PlayerProcess()
        {
            Directory.CreateDirectory(folder);
        }

        public string PathOf(string name)
        {
            return Path.Combine(folder, name);
        }

        public string Write(string name, string content)
        {
            // Parent folders are created first, so nested names such as a script's instruction.xml
            // can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllText(PathOf(name), content);
            return PathOf(name);
        }

        public string Run(string commands, params string[] args)
        {
            return Run(commands, null, "", args);
        }

        // With a change of the test's own once the first screen is shown, before the next commands
        public string Run(string commands, Action afterFirstScreen, string nextCommands, params string[] args)
        {
            // The folder is the working directory, so relative file names in commands resolve
            // against it.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Player.Program).Assembly.Location);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.Environment[variable.Key] = variable.Value;
            }

            using Process process = Process.Start(start);
            // Stderr is drained in the background before stdin is written, so a full error pipe
            // cannot stall the child; its text is appended after stdout.
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(commands);
            StringBuilder output = new StringBuilder();
            if (afterFirstScreen != null)
            {
                // Flush pushes the first commands out before the test blocks reading stdout up to
                // the first end marker.
                process.StandardInput.Flush();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && line != "=== end of screen ===")
                {
                    output.Append(line + "\n");
                }
                // The loop consumed the end marker, so it is added back for Screens to find.
                output.Append("=== end of screen ===\n");
                afterFirstScreen();
                process.StandardInput.Write(nextCommands);
            }
            // Closing stdin ends the command stream; the Player then has 120 s to exit or the test
            // fails.
            process.StandardInput.Close();
            output.Append(process.StandardOutput.ReadToEnd());
            Assert.True(process.WaitForExit(120000), "the Player did not quit");
            return output + errors.Result;
        }

        // The screens that 'show' printed, in order
        public static List<string> Screens(string output)
        {
            // Text before the first marker is dropped; each screen keeps its timestamp line and is
            // cut at its end marker.
            return output.Split("=== screen at ").Skip(1).Select(screen => screen.Substring(0, screen.IndexOf("=== end of screen ==="))).ToList();
        }

        // One object on a screen: its name line and the indented lines below it
        public static string Part(string screen, string name)
        {
            // The object's own line must start with the name plus ': ', so 'Input' does not match
            // 'InputCode'. The block ends at the first line that is not indented, and a missing
            // name fails the test.
            List<string> lines = screen.Split('\n').SkipWhile(line => !line.StartsWith(name + ": ")).ToList();
            Assert.NotEmpty(lines);
            return string.Join("\n", lines.Take(1).Concat(lines.Skip(1).TakeWhile(line => line.StartsWith(" "))));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
