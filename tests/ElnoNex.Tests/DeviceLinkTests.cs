using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElnoNex.UI;
using UTILS;
using Xunit;

namespace ElnoNex.Tests
{
    /// <summary>socat pty pair + stubs/SmartPlcStub/smartplc_stub.py; the stub's file store stands in for the smartPLC disk.</summary>
    public sealed class SmartPlcLink : IDisposable
    {
        /// <summary>
        /// Tests take the first 8 lines, which is everything before END, and append their own rung
        /// and END. A changed program can then be told apart from this one.
        /// </summary>
        public static readonly string[] Program = { "// stub test", "// 2019-01-15", "LD M0", "TMR #3 #5", "LD T3", "OUT M10", "LD M1", "OUT Y0", "END" };

        /// <summary>
        /// A folder per fixture, so the port links and store of parallel runs never collide.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "elnonex-plc-" + Guid.NewGuid().ToString("N"));
        public string PortPC => Path.Combine(Dir, "ttyPC");
        public string PortPLC => Path.Combine(Dir, "ttyPLC");
        public string Store => Path.Combine(Dir, "disk");
        public readonly List<string> StubLog = new List<string>();
        Process socat_, stub_;

        public SmartPlcLink()
        {
            Directory.CreateDirectory(Store);
            File.WriteAllLines(Path.Combine(Store, "program.txt"), Program);
            // socat makes two linked pseudo-terminals. The stub opens PortPLC and the application
            // opens PortPC.
            socat_ = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortPLC} pty,raw,echo=0,link={PortPC}") { UseShellExecute = false });
            // The stub opens PortPLC at start, so the link names must exist before it runs.
            DeviceLinkTests.WaitFor(() => File.Exists(PortPLC) && File.Exists(PortPC), 5000);
            StartStub();
        }

        public void StartStub(string firmware = "v3-02-2019-01-15")
        {
            string script = "stubs/SmartPlcStub/smartplc_stub.py";
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the one that holds the stubs tree.
            while (!File.Exists(Path.Combine(root, script)))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The -u flag keeps the stub's output unbuffered, so "stub ready" and the request
            // lines arrive when printed.
            var psi = new ProcessStartInfo("python3", $"-u {Path.Combine(root, script)} --port {PortPLC} --store {Store} --firmware {firmware}")
                { UseShellExecute = false, RedirectStandardOutput = true };
            stub_ = Process.Start(psi);
            // The handler runs on another thread, so every use of StubLog takes the lock.
            stub_.OutputDataReceived += (s, e) => { if (e.Data != null) lock (StubLog) StubLog.Add(e.Data); };
            stub_.BeginOutputReadLine();
            DeviceLinkTests.WaitFor(() => Log().Any(l => l.StartsWith("stub ready")), 5000);
        }

        public void StopStub()
        {
            // Kill throws InvalidOperationException when the process has already exited, which
            // happens when tests stop the stub twice.
            try { stub_.Kill(); stub_.WaitForExit(); } catch (InvalidOperationException) { }
            // Clearing the log keeps the next StartStub from matching the old stub's "stub ready".
            lock (StubLog) StubLog.Clear();
        }

        public string[] Log() { lock (StubLog) return StubLog.ToArray(); }

        /// <summary>
        /// SIGUSR1 makes the stub spoil the CRC of its next answer.
        /// </summary>
        public void CorruptNextAnswer() => Process.Start("kill", $"-USR1 {stub_.Id}").WaitForExit();

        public void Dispose()
        {
            // Selection and settings are static, so they are cleared to keep later tests off this
            // port.
            DeviceManager.SelectedDevice = null;
            Properties.Settings.Default.SmartPLCSerialPort = Properties.Settings.Default.SmartPLCDiskFolder = "";
            StopStub();
            try { socat_.Kill(); } catch (InvalidOperationException) { }
            Directory.Delete(Dir, true);
        }
    }

    [Collection("ProjectManager")]  // Settings.Default is static (WindowsTests reloads and resets it)
    public class DeviceLinkTests : IClassFixture<SmartPlcLink>
    {
        const string CB_ID = "F170TEST0001";    // CB_LPC54606 board: 500 kbaud, files by FC10-12
        const string DISK_ID = "0123TEST0002";  // older board: program.txt copied to its USB disk
        readonly SmartPlcLink link_;

        public DeviceLinkTests(SmartPlcLink link) { link_ = link; }

        /// <summary>
        /// CallerLineNumber puts the waiting line into the timeout message, because many waits
        /// share one assertion.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int ms = 8000, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out, line " + line);
                Thread.Sleep(20);
            }
        }

        static PLC_Operand Op(string s) => PLC_Operand.Token2Operand(s);

        static T Await<T>(Task<T> t, int ms = 15000)
        {
            // Result is read only after Wait succeeds, so a missing callback fails here instead of
            // blocking.
            Assert.True(t.Wait(ms), "no callback");
            return t.Result;
        }

        DeviceData Connect(string id, DeviceMonitorStatus expected = DeviceMonitorStatus.DEVICE_MONITOR_OK)
        {
            var settings = Properties.Settings.Default;
            settings.SmartPLCSerialPort = link_.PortPC;
            settings.SmartPLCDiskFolder = link_.Store;
            settings.SmartPLCDeviceID = id;
            DeviceManager.GetDeviceData();
            DeviceManager.UpdateDeviceList();
            // Single fails the test when the configured ID is not listed, or is listed twice.
            DeviceData dd = DeviceManager.GetDeviceData().Single(d => d.ID == id);
            DeviceManager.SelectedDevice = dd;
            WaitFor(() => dd.MonitorStatus == expected);
            return dd;
        }

        static PLC_MnemonicProgram ProgramFromDevice()
        {
            using (var vm = new VMDeviceMonitor())
            {
                WaitFor(() => vm.MPFromDevice != null);
                return vm.MPFromDevice;
            }
        }

        static PLC_MnemonicProgram Compile(IEnumerable<string> lines) => PLC_MnemonicProgram.CompileFromUTF16TextLines(lines.ToArray());

        [Fact]
        public void DeviceIsFoundConnectedAndItsFirmwareChecked()
        {
            DeviceData dd = Connect(CB_ID);
            Assert.True(dd.IsCB_LPC54606);
            Assert.True(dd.MonitorIsActiveConnectionToSmartPLC);
            // The stub's firmware argument "v3-02-2019-01-15" is reported as "v3.02_2019-01-15".
            Assert.Equal("v3.02_2019-01-15", dd.MonitorReportedFirmwareText);
            // A scan number above 0 shows that the monitor is polling, not just connected.
            WaitFor(() => dd.MonitorScanNumber > 0);

            // The device is deselected before the stub stops, so the timeout path of
            // SilentDeviceIsReportedDisconnected does not start here.
            DeviceManager.SelectedDevice = null;
            link_.StopStub();
            link_.StartStub("v2-04-2018-11-01");    // older than communication needs (v2.05, 2018-12-25)
            try
            {
                dd = Connect(CB_ID, DeviceMonitorStatus.DEVICE_MONITOR_ERROR);
                Assert.False(dd.MonitorIsActiveConnectionToSmartPLC);
                // The log entry follows the status change, so it has to be awaited as well.
                WaitFor(() => DeviceManager.Logs.Any(l => l.TextBrief.EN.Contains("can not communicate")));   // logged right after the status is set
            }
            finally
            {
                // The stub is restored with current firmware even on failure, because the fixture
                // is shared by every test in the class.
                DeviceManager.SelectedDevice = null;
                link_.StopStub();
                link_.StartStub();
            }
        }

        [Fact]
        public void MonitorReadsOperandsAndSetsAValue()
        {
            Connect(CB_ID);
            var set = new TaskCompletionSource<DFCPair>();
            // FC8 writes a value, and the callback completes the task with the request/answer
            // pair.
            Assert.True(VMDeviceMonitor.SetDataForOperand(RequestForNewDataValue.New(Op("DM10"), 1234), (dd, p) => set.TrySetResult(p)));
            Assert.Equal(PLCErrorCode.OK, Await(set.Task).Response.ErrorCode);
            // A null callback is accepted.
            Assert.True(VMDeviceMonitor.SetDataForOperand(RequestForNewDataValue.New(Op("DM20L"), 100000), null));
            Assert.True(VMDeviceMonitor.SetDataForOperand(RequestForNewDataValue.New(Op("M0"), 255), null));

            using (var vm = new VMDeviceMonitor())
            {
                vm.GetDataForOpers(new HashSet<PLC_Operand> { Op("X0"), Op("Y0"), Op("M0"), Op("C2"), Op("DM10"), Op("DM20L") });
                // The wait is on M0, which was written last, so the earlier DM writes have also
                // been applied.
                WaitFor(() => vm.DataFromPLC?.GetBit(Op("M0")) == PLCData.BitState.ON);    // FC7
                PLCData pd = vm.DataFromPLC;
                Assert.Equal(PLCErrorCode.OK, pd.ErrorCode);
                Assert.Equal(1234, pd.GetReg(Op("DM10")));
                Assert.Equal(100000, pd.GetReg(Op("DM20L")));
                Assert.Equal(0, pd.GetReg(Op("C2")));
                Assert.Equal(PLCData.BitState.OFF, pd.GetBit(Op("X0")));

                // FC2 bits, FC3 counters, FC4 timers, FC6 ranges as the monitor window's request
                vm.SetMonitorDFQ(DFQ.NewDFQ(DataFrameFunctionCode.READ_BITS));
                WaitFor(() => vm.DataFromPLC?.GetBitArrayData(PLC_Operand.OpType.M, 0) == 1);   // M0
                vm.SetMonitorDFQ(DFQ.NewDFQ(DataFrameFunctionCode.READ_COUNTERS));
                WaitFor(() => vm.DataFromPLC?.GetReg(Op("C99")) == 0);
                vm.SetMonitorDFQ(DFQ.NewDFQ(DataFrameFunctionCode.READ_TIMERS));
                WaitFor(() => vm.DataFromPLC?.GetTimerData(99)?.Text == "0.00");
                // Both ends are inclusive, so DM9→DM11 asks for three 16-bit registers.
                vm.SetMonitorDFQ(DFQ.NewDFQ_ReadUI16Ranges(new List<DFQ.FC6Range> { DFQ.FC6Range.New(PLC_Operand.OpType.DM, new Range(9, 11)) }));
                // DM10 still holds the 1234 written at the start of this test.
                WaitFor(() => vm.DataFromPLC?.GetReg16(Op("DM11")) == 0 && vm.DataFromPLC.GetReg(Op("DM10")) == 1234);
            }
        }

        static (RetCode, FileTransferInfo) Transfer(Func<VMFMFileTransferCallback, bool> start)
        {
            var done = new TaskCompletionSource<(RetCode, FileTransferInfo)>();
            // The start call must accept the request. Only then does the callback's return code
            // say whether the transfer worked.
            Assert.True(start((dd, fti, rc) => done.TrySetResult((rc, fti))));
            return Await(done.Task);
        }

        static IReadOnlyList<DirItem> ListRoot(VMFileManager_smartPLCv3 fm)
        {
            var done = new TaskCompletionSource<RetCode>();
            Assert.True(fm.ReadDirFormSmartPLCv3("/", (dd, dcti, rc) => done.TrySetResult(rc)));
            Assert.Equal(RetCode.OK, Await(done.Task));
            return fm.Root;
        }

        [Fact]
        public void ProgramIsWrittenByFileWriteCheckedAndTheDeviceReset()
        {
            DeviceData dd = Connect(CB_ID);
            // Take(8) drops END, so the added rung LD M3 / OUT Y3 marks this program as new.
            PLC_MnemonicProgram mp = Compile(SmartPlcLink.Program.Take(8).Concat(new[] { "LD M3", "OUT Y3", "END" }));
            byte[] bin;
            using (var ms = new MemoryStream())
            {
                Assert.Equal(RetCode.OK, mp.SaveMPtoBinStreamForceInvalid(ms));
                bin = ms.ToArray();
            }

            using (var fm = new VMFileManager_smartPLCv3())
            {
                WaitFor(() => fm.State == FMState.OK);
                Assert.Equal(RetCode.OK, Transfer(cb => fm.WriteFileToSmartPLCv3(bin, "program.txt", cb, null)).Item1);
                // Reading the file back must return the same bytes as were sent.
                var (rc, fti) = Transfer(cb => fm.ReadFileFormSmartPLCv3("program.txt", cb, null));   // the read-back check
                Assert.Equal(RetCode.OK, rc);
                Assert.Equal(bin, fti.Data);
            }

            // The reset makes the device load the new file. The monitor then returns to OK.
            DeviceManager.ResetDevice();
            WaitFor(() => dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK);
            PLC_MnemonicProgram fromDevice = ProgramFromDevice();
            Assert.False(fromDevice.HasErrors, fromDevice.GetErrorsInString());
            // Function-wise comparison, since the device program is rebuilt from the device.
            Assert.True(PLC_MnemonicProgram.CompareFunctionWise(mp, fromDevice));
        }

        [Fact]
        public void FileManagerListsDownloadsUploadsAndDeletes()
        {
            Connect(CB_ID);
            string pcFile = Path.Combine(link_.Dir, "notes.txt");
            // 10 lines of 6 characters, 90 lines of 7 and 99 line feeds make 789 bytes. That is 3
            // full blocks of 245 plus 54, or 1 of 498 plus 291.
            File.WriteAllText(pcFile, string.Join("\n", Enumerable.Range(0, 100).Select(i => "line " + i)));   // several blocks of 245 / 498 bytes
            using (var fm = new VMFileManager_smartPLCv3())
            {
                WaitFor(() => fm.State == FMState.OK);
                Assert.Equal(RetCode.OK, Transfer(cb => fm.WriteFileToSmartPLCv3(pcFile, "notes.txt", cb)).Item1);
                Assert.Equal(File.ReadAllBytes(pcFile), File.ReadAllBytes(Path.Combine(link_.Store, "notes.txt")));
                Assert.Contains(ListRoot(fm), i => i.Name == "notes.txt" && i.Type == DFQ.DirItemDataType.DT_FILE);

                var (rc, fti) = Transfer(cb => fm.ReadFileFormSmartPLCv3("notes.txt", cb, null));
                Assert.Equal(RetCode.OK, rc);
                Assert.Equal(File.ReadAllBytes(pcFile), fti.Data);

                Assert.Equal(RetCode.OK, Transfer(cb => fm.DeteteFileFromSmartPLCv3("notes.txt", cb)).Item1);
                Assert.DoesNotContain(ListRoot(fm), i => i.Name == "notes.txt");
                // Deleting again fails, as does opening the file, once the file is gone.
                Assert.Equal(RetCode.FM_DEL_FILE_FAILED, Transfer(cb => fm.DeteteFileFromSmartPLCv3("notes.txt", cb)).Item1);
                Assert.Equal(RetCode.FM_OPEN_FAILED, Transfer(cb => fm.ReadFileFormSmartPLCv3("notes.txt", cb, null)).Item1);
            }
        }

        [Fact]
        public void ProgramIsCopiedToTheDiskAndTheDeviceReset()
        {
            DeviceData dd = Connect(DISK_ID);
            Assert.False(dd.IsCB_LPC54606);
            Assert.True(dd.IsDiskReadyToUse);
            PLC_MnemonicProgram mp = Compile(SmartPlcLink.Program.Take(8).Concat(new[] { "LD M2", "OUT Y2", "END" }));
            // The older board has no file function codes, so the file is written straight into its
            // disk folder.
            using (var fs = File.Create(Path.Combine(dd.SmartPLCDisk, "program.txt")))
                Assert.Equal(RetCode.OK, mp.SaveMPtoBinStreamForceInvalid(fs));

            DeviceManager.ResetDevice();
            // The status reads DEVICE_RESET right after the call, before the monitor reconnects.
            Assert.Equal(DeviceMonitorStatus.DEVICE_RESET, dd.MonitorStatus);
            WaitFor(() => dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK);
            Assert.True(PLC_MnemonicProgram.CompareFunctionWise(mp, ProgramFromDevice()));
        }

        [Fact]
        public void BadCrcAnswerIsAskedForAgain()
        {
            Connect(CB_ID);
            int seen = link_.Log().Length;
            link_.CorruptNextAnswer();      // of FC8
            var set = new TaskCompletionSource<DFCPair>();
            Assert.True(VMDeviceMonitor.SetDataForOperand(RequestForNewDataValue.New(Op("DM30"), 77), (dd, p) => set.TrySetResult(p)));
            // Bytes 4-7 of the answer hold the value that was written.
            Assert.Equal(77, BitConverter.ToInt32(Await(set.Task).Response.Data.ToArray(), 4));

            // Entry 0 is the request, entry 1 the spoiled answer, and entry 2 the repeated
            // request.
            string[] log = link_.Log().Skip(seen).Where(l => l.Contains("FC8")).ToArray();
            Assert.EndsWith("(bad CRC)", log[1]);
            Assert.Equal(log[0], log[2]);   // the same request again
            // A bad CRC leads to a retry, not to a dropped link.
            Assert.True(DeviceManager.DFCom.IsConnected);
        }

        [Fact]
        public void SilentDeviceIsReportedDisconnected()
        {
            DeviceData dd = Connect(CB_ID);
            link_.StopStub();
            try
            {
                // 62 tries of 0.5 s take about 31 s, which is well inside the 60 s wait.
                WaitFor(() => dd.MonitorStatus == DeviceMonitorStatus.SERIALPORT_IS_NOT_OPEN, 60000);   // 62 tries, 0.5 s each
                Assert.False(DeviceManager.DFCom.IsConnected);
                Assert.Contains(DeviceManager.Logs, l => l.TextBrief.EN == EnumToString.GetEnJpText(MSG.RX_TIMEOUT_MAX).EN);
            }
            finally
            {
                link_.StartStub();
            }
        }

        [Fact]
        public void FramesWithErrorsAreRefused()
        {
            DFQ fc8 = DFQ.NewDFQ_SetOperandData(RequestForNewDataValue.New(Op("DM1"), 5));

            byte[] Frame(DataFrameFunctionCode fc, byte ec, params byte[] data)
            {
                // Six header bytes plus two CRC bytes give the length byte 8 + data. An empty data
                // part gives 8.
                var f = new List<byte> { 0xFF, 0x99, (byte)(8 + data.Length), 0, (byte)fc, ec };
                f.AddRange(data);
                ushort crc = MODBUS.MB.CRC16(f.ToArray(), f.Count);
                // The CRC is stored low byte first, so the CRC over the whole frame is 0.
                f.Add((byte)crc); f.Add((byte)(crc >> 8));
                return f.ToArray();
            }
            // The answer carries the 8 data bytes that follow the first 4 bytes of the request.
            byte[] ok = Frame(DataFrameFunctionCode.SET_OPERAND_DATA, 0, fc8.TxBuffer.Skip(4).Take(8).ToArray());
            Assert.NotNull(DFCPair.New(fc8, DFA.NewDFA(ok, out _), null));

            // Byte 8 lies in the data, which starts at 6, so flipping one bit there must break the
            // CRC.
            byte[] badCrc = (byte[])ok.Clone(); badCrc[8] ^= 1;
            Assert.Null(DFA.NewDFA(badCrc, out _));
            // A frame one byte short gives null with more set, which means more bytes should be
            // awaited.
            Assert.Null(DFA.NewDFA(ok, out bool more, ok.Length - 1));
            Assert.True(more);
            Assert.Null(DFA.NewDFA(Frame((DataFrameFunctionCode)13, 0), out _));
            Assert.Null(DFA.NewDFA(Frame(DataFrameFunctionCode.SET_OPERAND_DATA, 0x80), out _));   // no such error code

            Assert.Null(DFCPair.New(fc8, DFA.NewDFA(Frame(DataFrameFunctionCode.READ_BITS, 0, new byte[8]), out _), null));   // other FC
            Assert.Null(DFCPair.New(fc8, DFA.NewDFA(Frame(DataFrameFunctionCode.SET_OPERAND_DATA, 0, new byte[4]), out _), null));   // wrong length
            // Error code 0xFF is a known code, so the frame parses, and the pair reports it as
            // EC_OTHER.
            DFA refused = DFA.NewDFA(Frame(DataFrameFunctionCode.SET_OPERAND_DATA, 0xFF), out _);
            Assert.Equal((PLCErrorCode)DataFrameErrorCode.EC_OTHER, DFCPair.New(fc8, refused, null).Response.ErrorCode);
        }
    }
}
