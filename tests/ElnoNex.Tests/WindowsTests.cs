using System;
using System.Linq;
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
            // The first code is the lowest byte: 0xB1, then 0xB2 at bits 8-15, then 0x41 at bits
            // 16-23.
            Assert.Equal(0x41B2B1, n);
            Assert.Equal(codes, ToSmartPLC_DisplayCodeString(n.Value));    // ConvertBack
            // 0x41B2B1 has bits above 16 set, so the operand is marked 32 bit and printed with the
            // L suffix.
            Assert.Equal("#\"ｱｲA\"L", new PLC_Operand(OpType.N, n.Value, (n.Value & 0xFFFF0000) != 0, true).ToString());

            int four = FromSmartPLC_DisplayCodeStringToInt("\u00DD\u00B2\u00B1\u00FF").Value;  // 4th code >= 0x80: a negative int
            Assert.True(four < 0);
            Assert.Equal("\u00DD\u00B2\u00B1\u00FF", ToSmartPLC_DisplayCodeString(four));
            Assert.Null(FromSmartPLC_DisplayCodeStringToInt("ABCDE"));    // more than an N holds: the value is left as it was
            Assert.Equal("", ToSmartPLC_DisplayCodeString(0));             // value 0: nothing on the display
        }

        // UILdwSettings changes SettingManager (language, colour schemes, block size, editor font);
        // MainWindow's SettingManager.SaveSettings stores them in Settings.Default
        [Fact]
        public void SettingsWindowChangesAreSaved()
        {
            var s = Properties.Settings.Default;
            // These settings are static. Their values are kept so the finally block can put them
            // back for the other tests in the collection.
            var old = (SettingManager.CSTypeLadder, SettingManager.CSTypeMPE, SettingManager.BlockSideLength, SettingManager.FontFamilySourceMPE);
            try
            {
                SettingManager.CSTypeLadder = ColorSchemeType.DARK;
                SettingManager.CSTypeMPE = ColorSchemeType.CLASSIC;
                SettingManager.BlockSideLength = 1.5 * 0.72 * 100;          // slSide_ValueChanged
                SettingManager.FontFamilySourceMPE = "Courier New";
                SettingManager.SaveSettings();

                // Reload reads the stored values back, so the assertions check what was saved and
                // not the in-memory copy.
                s.Reload();
                // The language is not changed here, yet SaveSettings still writes it.
                Assert.Equal((byte)SettingManager.ActiveLanguage_, s.Language);
                Assert.Equal((byte)ColorSchemeType.DARK, s.csTypeLadder);
                Assert.Equal((byte)ColorSchemeType.CLASSIC, s.csTypeMPE);
                // 1.5 × 0.72 × 100 is compared to 6 digits, since the double product need not be
                // exactly 108.
                Assert.Equal(108.0, s.BlockSideLength, 6);
                Assert.Equal("Courier New", s.fontFamilyMPE);
            }
            finally
            {
                (SettingManager.CSTypeLadder, SettingManager.CSTypeMPE, SettingManager.BlockSideLength, SettingManager.FontFamilySourceMPE) = old;
                s.Reset();
            }
        }

        // UILdwDeviceUsageStatus: the cell of an operand lists the blocks that use it; choosing one moves the cursor there.
        [Fact]
        public void DeviceUsageListsTheBlocksAndJumpsToThem()
        {
            ProjectManager.New();
            Ladder ldr = ProjectManager.AP.ldr;
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(PLC_Instruction.NewInstruction("LD X1"), 0, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(PLC_Instruction.NewInstruction("LD X1"), 2, 0));
            // The cursor is placed away from row 2 so that the jump to that block shows up as a
            // change.
            ldr.MoveCursorToPosition(new LadderPosition(0, 3), true, false);

            var x1 = ProjectManager.AP.oum.GetDictionaryOfUsed(OpType.X)[new PLC_Operand(OpType.X, 1)];
            Assert.Equal(2, x1.UsedTimes);
            // Sorted, because the order of UsedInBlocks is not asserted.
            Assert.Equal(new[] { 0, 2 }, x1.UsedInBlocks.Select(b => b.Block.Row_).OrderBy(r => r).ToArray());

            Block used = x1.UsedInBlocks.First(b => b.Block.Row_ == 2).Block;  // ListBoxItem_PreviewMouseLeftButtonDown
            ldr.MoveCursorToBlock(used);
            Assert.Same(used, ldr.GetBlock());

            // PrepareFilterButtons: a filter button for every operand type from C to TM
            Assert.Equal(Enumerable.Range((int)OpType.C, OpType.TM - OpType.C + 1).Select(t => (OpType)t),
                DWC.PrepareOpFilterItems(true).Select(f => f.Filter).OrderBy(t => t));

            ProjectManager.Close();
        }
    }
}
