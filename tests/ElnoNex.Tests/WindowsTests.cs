using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ElnoNex.UI;
using UTILS;
using Xunit;
using static ElnoNex.PLC_DisplayCharOperations;
using OpType = ElnoNex.PLC_Operand.OpType;

namespace ElnoNex.Tests
{
    // The parts of the settings, display characters, device usage and operand label windows that run without WPF.
    [Collection("ProjectManager")]  // ProjectManager.AP and the settings are static
    public class WindowsTests
    {
        // UILdwDisplayCharsSelector: the chosen display codes (UIPLCDisplay.TextDataToDisplay_) become DataValue_ through
        // SmartPLCDisplayCodeStringToIntConverter, and the palette makes the N operand of it
        [Fact]
        public void DisplayCharactersBecomeTheNValueAndBack()
        {
            string codes = "\u00B1\u00B2A";                                 // ｱ ｲ A as the grid gives them (3 codes: 32 bit)
            int? n = FromSmartPLC_DisplayCodeStringToInt(codes);           // Convert
            Assert.Equal(0x41B2B1, n);
            Assert.Equal(codes, ToSmartPLC_DisplayCodeString(n.Value));    // ConvertBack
            Assert.Equal("#\"ｱｲA\"L", new PLC_Operand(OpType.N, n.Value, (n.Value & 0xFFFF0000) != 0, true).ToString());

            int four = FromSmartPLC_DisplayCodeStringToInt("\u00DD\u00B2\u00B1\u00FF").Value;  // 4th code >= 0x80: a negative int
            Assert.True(four < 0);
            Assert.Equal("\u00DD\u00B2\u00B1\u00FF", ToSmartPLC_DisplayCodeString(four));
            Assert.Null(FromSmartPLC_DisplayCodeStringToInt("ABCDE"));    // more than an N holds: the value is left as it was
            Assert.Equal("", ToSmartPLC_DisplayCodeString(0));             // value 0: nothing on the display
        }

        // UILdwSettings changes SettingManager (language, colour schemes, block size, editor font) and, through its
        // bindings, Settings.Default (compile options, rungs of a new file); MainWindow's SettingManager.SaveSettings stores them
        [Fact]
        public void SettingsWindowChangesAreSaved()
        {
            var s = Properties.Settings.Default;
            var old = (SettingManager.CSTypeLadder, SettingManager.CSTypeMPE, SettingManager.BlockSideLength, SettingManager.FontFamilySourceMPE);
            try
            {
                SettingManager.CSTypeLadder = ColorSchemeType.DARK;
                SettingManager.CSTypeMPE = ColorSchemeType.CLASSIC;
                SettingManager.BlockSideLength = 1.5 * 0.72 * 100;          // slSide_ValueChanged
                SettingManager.FontFamilySourceMPE = "Courier New";
                s.IsAutoCopyToPLCIfValid = true;                           // chbCopyToPLC
                s.IsAutoResetAfterProgramCopy = false;                     // chbAutoresetAfterCopy
                s.NumOfRungsInNewFile = 25;                                // tboxNumOfRungs
                SettingManager.SaveSettings();

                s.Reload();
                Assert.Equal((byte)SettingManager.ActiveLanguage_, s.Language);
                Assert.Equal((byte)ColorSchemeType.DARK, s.csTypeLadder);
                Assert.Equal((byte)ColorSchemeType.CLASSIC, s.csTypeMPE);
                Assert.Equal(108.0, s.BlockSideLength, 6);
                Assert.Equal("Courier New", s.fontFamilyMPE);
                Assert.True(s.IsAutoCopyToPLCIfValid);
                Assert.False(s.IsAutoResetAfterProgramCopy);
                Assert.Equal(25, s.NumOfRungsInNewFile);
            }
            finally
            {
                (SettingManager.CSTypeLadder, SettingManager.CSTypeMPE, SettingManager.BlockSideLength, SettingManager.FontFamilySourceMPE) = old;
                s.Reset();
            }
        }

        // UILdwDeviceUsageStatus: the cell of an operand lists the blocks that use it; choosing one moves the cursor there.
        // A multi-block is listed by its head: the cursor on another of its blocks selects the head's entry.
        [Fact]
        public void DeviceUsageListsTheBlocksAndJumpsToThem()
        {
            ProjectManager.New();
            Ladder ldr = ProjectManager.AP.ldr;
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(PLC_Instruction.NewInstruction("LD X1"), 0, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(PLC_Instruction.NewInstruction("LD X1"), 2, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(PLC_Instruction.NewInstruction("KEEP M5"), 2, 9));
            ldr.MoveCursorToPosition(new LadderPosition(0, 3), true, false);

            var x1 = ProjectManager.AP.oum.GetDictionaryOfUsed(OpType.X)[new PLC_Operand(OpType.X, 1)];
            Assert.Equal(2, x1.UsedTimes);
            Assert.Equal(new[] { 0, 2 }, x1.UsedInBlocks.Select(b => b.Block.Row_).OrderBy(r => r).ToArray());

            Block used = x1.UsedInBlocks.First(b => b.Block.Row_ == 2).Block;  // ListBoxItem_PreviewMouseLeftButtonDown
            ldr.MoveCursorToBlock(used);
            Assert.Same(used, ldr.GetBlock());

            var m5 = ProjectManager.AP.oum.GetDictionaryOfUsed(OpType.M)[new PLC_Operand(OpType.M, 5)];
            Block head = m5.UsedInBlocks.Single().Block;
            ldr.MoveCursorToPosition(new LadderPosition(3, 9), true, false);   // RefreshData
            Block block = ldr.GetBlock();
            Assert.NotSame(head, block);
            Assert.True(block.IsMultiBlock_ && block.BlockMBType_ != Block.BlockMBType.SPACER);
            Assert.Same(head, block.MB_.Head_);
            ProjectManager.Close();
        }

        // UILdwOpLabelEditor: Export writes every label of the grid as "operand<TAB>label" (UTF-16); Import reads such a
        // file into the grid of another project, OK writes the grid into its labels
        [Fact]
        public void OperandLabelFileRoundTrip()
        {
            var from = new OperandLabelManager();
            from.SetOpLabel(new PLC_Operand(OpType.M, 5), "Start");
            from.SetOpLabel(new PLC_Operand(OpType.DM, 10), new string('L', 40));
            from.SetOpLabel(new PLC_Operand(OpType.X, 200), from.GetDefaultOperandLabel(new PLC_Operand(OpType.X, 200)));
            string file = Path.GetTempFileName();
            try
            {
                // CommandExport_Executed
                using (var sw = new StreamWriter(new FileStream(file, FileMode.Create), Encoding.Unicode))
                    foreach (var kvp in OCDictionaryWrapper<PLC_Operand, string>.Wrap(from.GetOpLabels()))
                        sw.WriteLine(kvp.Key.ToString() + '\t' + kvp.Value);

                // CommandImport_Executed
                var olm = new OperandLabelManager();
                var ocdw = OCDictionaryWrapper<PLC_Operand, string>.Wrap(olm.GetOpLabels());
                Assert.True(new FileInfo(file).Length <= 64 * ocdw.Count * sizeof(char));
                var cdict = ocdw.ToDictionary(kvp => kvp.Key);
                int lines = 0;
                foreach (string line in File.ReadLines(file, Encoding.Unicode))
                {
                    lines++;
                    PLC_Operand op = PLC_Operand.GetNewOperand(line.Split('\t')[0]);   // each exported operand reads back
                    Assert.True(op != null && cdict.ContainsKey(op), line);
                    string[] vals = line.Split(new char[] { '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (vals.Length != 2) continue;
                    string label = vals[1]?.RemoveAllExceptMatchedChars((char ch) => ch > ' ' || ch == '\t');
                    bool sameAsDefault = olm.GetDefaultOperandLabel(op)?.Equals(label) ?? false;
                    if (cdict[op].Value != label)
                        cdict[op].Value = sameAsDefault ? label : label?.SubStr(0, 32);
                }
                Assert.Equal(ocdw.Count, lines);

                // CommandOK_Executed
                foreach (var kvp in ocdw)
                {
                    string dlabel = olm.GetDefaultOperandLabel(kvp.Key);
                    bool def = dlabel?.Equals(kvp.Value) ?? false;
                    if (string.IsNullOrEmpty(dlabel) || !def)
                        ocdw.ItemToDictionary(kvp);
                    else
                        ocdw.ItemToDictionary(new KVP<PLC_Operand, string>(kvp.Key, ""));
                }

                Assert.Equal("Start", olm.GetOpLabel(new PLC_Operand(OpType.M, 5)));
                Assert.Equal(new string('L', 32), olm.GetOpLabel(new PLC_Operand(OpType.DM, 10)));
                Assert.Equal("", olm.GetOpLabels()[new PLC_Operand(OpType.X, 200)]);      // the default is not stored ...
                Assert.Equal(olm.GetDefaultOperandLabel(new PLC_Operand(OpType.X, 200)),  // ... and still shown
                             olm.GetOpLabel(new PLC_Operand(OpType.X, 200)));
            }
            finally { File.Delete(file); }
        }
    }
}
