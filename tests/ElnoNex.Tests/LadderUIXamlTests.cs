using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    // The palette and MainWindow (WPF) do not run here: their buttons are read from the XAML as text.
    public class LadderUIXamlTests
    {
        static string ReadSource(params string[] path)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ElnoNex.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return File.ReadAllText(Path.Combine(root, Path.Combine(path)));
        }

        static readonly string commandsCs_ = ReadSource("src", "ElnoNex", "UI", "UILadderCommands.cs");

        // the instruction the CMDWithLadderIns field of UILadderCommands is made with
        static InsType CommandIns(string field) =>
            (InsType)Enum.Parse(typeof(InsType), Regex.Match(commandsCs_, field + @" = new CMDWithLadderIns\(\s*InsType\.(\w+),").Groups[1].Value);

        // UILdwInsPalette.xaml's buttons take AllLadderInsCommands[i], which UILadderCommands fills with its
        // CMDWithLadderIns fields in their order; each button must give the instruction of its label
        [Fact]
        public void EachPaletteButtonGivesTheInstructionOfItsLabel()
        {
            string xaml = ReadSource("src", "ElnoNex", "UI", "UILdwInsPalette.xaml");

            List<InsType> commands = Regex.Matches(commandsCs_, @"public static readonly CMDWithLadderIns (\w+);").Cast<Match>()
                .Select(m => CommandIns(m.Groups[1].Value)).ToList();
            var buttons = Regex.Matches(xaml, @"Content=""([^""]+)""\s+Tag=""\{Binding Source=\{x:Static local:UILadderCommands.AllLadderInsCommands\}, Path=\[(\d+)\]\}""")
                .Cast<Match>().Select(m => (label: m.Groups[1].Value, idx: int.Parse(m.Groups[2].Value))).ToList();
            var contacts = new Dictionary<string, InsType>() {
                { "NO", InsType.LD }, { "NC", InsType.LDB }, { "NO ↑", InsType.LDP }, { "NC ↑", InsType.LDPB },
                { "NO ↓", InsType.LDF }, { "NC ↓", InsType.LDFB }, { "OUT NOT", InsType.OUB } };

            Assert.Equal(31, commands.Count);
            Assert.Equal(31, buttons.Count);
            Assert.Equal(InsType.LD, commands[0]);  // the palette's default
            foreach (var (label, idx) in buttons)
                Assert.Equal(contacts.TryGetValue(label, out InsType it) ? it : GetInsType(label), commands[idx]);
        }

        // every toolbar button of WindowMain.xaml runs a command; each button of tbrInsBlocks inserts the instruction of its label
        [Fact]
        public void EveryToolbarButtonHasTheCommandOfItsLabel()
        {
            string xaml = ReadSource("src", "ElnoNex", "UI", "WindowMain.xaml");

            var buttons = Regex.Matches(xaml, @"<(?:Toggle)?Button [^>]*>").Cast<Match>().Select(m => m.Value).ToList();
            Assert.Equal(5 + 6 + 8 + 7 + 31, buttons.Count);
            Assert.All(buttons, b => Assert.Matches(@"Command=""\{x:Static (root:Commands|local:UILadderCommands)\.\w+\}""", b));

            var labels = new Dictionary<string, InsType>() {
                { "NO", InsType.LD }, { "NC", InsType.LDB }, { "NO Up", InsType.LDP }, { "NC Up", InsType.LDPB },
                { "NO Down", InsType.LDF }, { "NC Down", InsType.LDFB }, { "Coil", InsType.OUT }, { "Coil Bar", InsType.OUB } };
            string insBar = xaml.Substring(xaml.IndexOf("tbrInsBlocks"));
            var ins = Regex.Matches(insBar, @"Content=""([^""]+)"" Command=""\{x:Static local:UILadderCommands\.(\w+)\}""").Cast<Match>().ToList();
            Assert.Equal(31, ins.Count);
            foreach (Match m in ins)
                Assert.Equal(labels.TryGetValue(m.Groups[1].Value, out InsType it) ? it : GetInsType(m.Groups[1].Value), CommandIns(m.Groups[2].Value));
        }
    }
}
