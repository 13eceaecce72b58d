using System.IO;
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
            Assert.Equal("[]", File.ReadAllText(player.PathOf("errors.json")));
        }
    }
}
