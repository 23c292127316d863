using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    // MainWindow (WPF) does not run here: its toolbar is read from WindowMain.xaml as text.
    public class MainWindowTests
    {
        // every toolbar button runs a command; each button of tbrInsBlocks inserts the instruction of its label
        [Fact]
        public void EveryToolbarButtonHasTheCommandOfItsLabel()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ElnoNex.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string cs = File.ReadAllText(Path.Combine(root, "src", "UI_Core", "UIWorkspace", "UI", "Commands", "UILadderCommands.cs"));
            string xaml = File.ReadAllText(Path.Combine(root, "src", "blob_28825c4664ff8dd694c00c0b9ac87b6f0b174a4d", "___", "ElnoNex-master", "ElnoNex", "UI", "WindowMain.xaml"));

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
            {
                string given = Regex.Match(cs, m.Groups[2].Value + @" = new CMDWithLadderIns\(\s*InsType\.(\w+),").Groups[1].Value;
                Assert.Equal(labels.TryGetValue(m.Groups[1].Value, out InsType it) ? it : GetInsType(m.Groups[1].Value), (InsType)Enum.Parse(typeof(InsType), given));
            }
        }
    }
}
