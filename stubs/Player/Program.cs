// Stand-in for Unity's player: builds the chosen scene (Scenes.cs), runs the frame loop of stubs/Unity,
// and gives it a keyboard, a mouse and a screen: one command a line on stdin, taken between frames.
// Unity cannot run here; this plain replacement lets the project's own code run as the app.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string scene = "v3";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-scene")
                {
                    scene = args[i + 1];
                }
            }

            // A Unity player loads its first scene from the build. Here the scene is built in code
            // by name, and an unknown name ends Main before any frame runs.
            switch (scene)
            {
                case "v1": Scenes.BuildV1(); break;
                case "v2": Scenes.BuildV2(); break;
                case "v3": Scenes.BuildV3(); break;
                default:
                    Console.Error.WriteLine("Unknown scene '{0}': v1, v2 or v3.", scene);
                    return;
            }

            // A command-line compile has no window: the app quits by itself, stdin is not read
            BlockingCollection<string> commands = args.Length > 0 && args[0] == "compile" ? null : new BlockingCollection<string>();
            if (commands != null)
            {
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        commands.Add(line);
                    }
                    commands.CompleteAdding();
                }) { IsBackground = true }.Start();
            }

            float waitUntil = 0f;
            while (!PlayerLoop.quitting)
            {
                while (commands != null && Time.unscaledTime >= waitUntil)
                {
                    if (commands.IsCompleted)
                    {
                        Application.Quit(); // end of input
                        break;
                    }
                    // A Unity player takes input once per frame. Here, commands that return false
                    // run back to back with no frame between them, while key, scroll and wait let
                    // frames run before the next command.
                    if (!commands.TryTake(out string line) || Execute(line, ref waitUntil))
                    {
                        break;
                    }
                }
                if (!PlayerLoop.quitting)
                {
                    PlayerLoop.RunFrame();
                }
            }
        }

        // Runs one command; true when frames must run before the next one
        static bool Execute(string line, ref float waitUntil)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return false;
            }

            try
            {
                switch (words[0])
                {
                    case "type":
                        string rest = line.TrimStart().Substring(words[0].Length).TrimStart().TrimEnd('\r');
                        string text = rest.Length > words[1].Length ? rest.Substring(words[1].Length + 1) : "";
                        Devices.Type(words[1], text + "\n", true);
                        return false;
                    case "paste":
                        Devices.Type(words[1], File.ReadAllText(words[2]), false);
                        return false;
                    case "key":
                        Devices.Press(words[1..], 0f);
                        return true;
                    case "scroll":
                        Devices.Press(words[2..], float.Parse(words[1], CultureInfo.InvariantCulture));
                        return true;
                    case "click":
                        Devices.Click(words[1]);
                        return false;
                    case "select":
                        Devices.Select(words[1], int.Parse(words[2], CultureInfo.InvariantCulture));
                        return false;
                    case "wait":
                        waitUntil = Time.unscaledTime + float.Parse(words[1], CultureInfo.InvariantCulture);
                        return true;
                    case "show":
                        Devices.Show(Console.Out);
                        return false;
                }
                Console.Error.WriteLine("Unknown command '{0}': type, paste, key, scroll, click, select, wait, show.", words[0]);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is IOException || e is ArgumentException)
            {
                Console.Error.WriteLine("Command '{0}' not done: {1}", line.Trim(), e.Message);
            }
            return false;
        }
    }
}
