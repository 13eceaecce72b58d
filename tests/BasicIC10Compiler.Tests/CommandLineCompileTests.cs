using System.IO;
using System.Text.Json;
using Xunit;

namespace BasicIC10Compiler.Tests
{
    public class CommandLineCompileTests
    {
        [Fact]
        public void CompileWritesIC10AndAnEmptyErrorList()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("thermostat.bas", "# Thermostat\nalias sensor d0\nalias heater d1\nvar temp = 0\nconst target = 20C\nmain:\n"
                + "temp = sensor.Temperature\nif temp < target then\n  heater.On = 1\nelse\n  heater.On = 0\nendif\nyield()\ngoto main\n");

            player.Run("", "compile", "-input", "thermostat.bas", "-output", "thermostat.ic10", "-error", "errors.json");

            string[] lines = File.ReadAllLines(player.PathOf("thermostat.ic10"));
            Assert.Equal(new[] { "# Switch on-off and see the pin's names", "alias sensor d0 #l.0", "alias heater d1 #l.0", "yield #l.0", "# Thermostat", "move r0 0 #l.4", "main:",
                "l r0 d0 Temperature #l.7", "bge r0 293.15 11 #l.8", "s d1 On 1 #l.9", "j 12 #l.10", "s d1 On 0 #l.11", "yield #l.13", "j main #l.14" }, lines[0..14]);
            Assert.StartsWith("# Compiled at ", lines[14]);
            // An error-free compile still writes the -error file, as an empty JSON array.
            Assert.Equal("[]", File.ReadAllText(player.PathOf("errors.json")));
        }

        [Fact]
        public void ASyntaxErrorWritesNoCodeAndItsWarningWithItsLineAsJson()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("broken.bas", "var a = 5\nif a > then\nendif\n");

            player.Run("", "compile", "-input", "broken.bas", "-output", "broken.ic10", "-error", "errors.json");

            // The syntax error leaves no IC10 file behind, although its entry is typed "warning"
            // and not "error".
            Assert.False(File.Exists(player.PathOf("broken.ic10")));
            using JsonDocument errors = JsonDocument.Parse(File.ReadAllText(player.PathOf("errors.json")));
            JsonElement error = Assert.Single(errors.RootElement.EnumerateArray());
            Assert.Equal("warning", error.GetProperty("type").GetString());
            // "line" counts from 1: "if a > then" is the second source line.
            Assert.Equal(2, error.GetProperty("line").GetInt32());
            Assert.True(error.GetProperty("length").GetInt32() > 0);
            Assert.StartsWith("Parser: Code 'then' cannot be parsed", error.GetProperty("message").GetString());
        }

        [Fact]
        public void MissingArgumentsAndAnUnreadableOrEmptyInputWriteTheirMessage()
        {
            using PlayerProcess player = new PlayerProcess();
            player.Write("empty.bas", "");

            // Each of the first four runs lacks one thing. Its message goes into the -error file
            // as plain text, not JSON.
            player.Run("", "compile", "-output", "out.ic10", "-error", "no-input.txt");
            player.Run("", "compile", "-input", "empty.bas", "-error", "no-output.txt");
            player.Run("", "compile", "-input", "missing.bas", "-output", "out.ic10", "-error", "missing.txt");
            player.Run("", "compile", "-input", "empty.bas", "-output", "out.ic10", "-error", "empty.txt");
            // With no -error path the message has no file to go to, so it is found only in the
            // text Run returns.
            string log = player.Run("", "compile", "-input", "empty.bas", "-output", "out.ic10");

            Assert.Equal("Input file path must be defined using '-input file_path' !", File.ReadAllText(player.PathOf("no-input.txt")));
            Assert.Equal("Output file path must be defined using '-output file_path' !", File.ReadAllText(player.PathOf("no-output.txt")));
            Assert.StartsWith("Impossible to read the provided input file 'missing.bas' : ", File.ReadAllText(player.PathOf("missing.txt")));
            Assert.Equal("Input file 'empty.bas' is empty !", File.ReadAllText(player.PathOf("empty.txt")));
            Assert.Contains("Error output must be defined using '-error file_path' !", log);
            // None of the five runs writes the output file, including the runs that name it.
            Assert.False(File.Exists(player.PathOf("out.ic10")));
        }
    }
}
