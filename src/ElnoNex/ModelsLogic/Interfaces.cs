/*
 * Declares the contracts for selection, teardown, locking, wiring to virtual nodes, connection
 * rules and error logs, plus a read-only view of one connected device. The device view has only
 * getters, so callbacks and view models that receive it can read serial-port, monitor and disk
 * state but cannot change it.
 */
using ElnoNex.UI;
using System.Collections.Generic;

namespace ElnoNex
{
    public interface ICanBeSelected
    {
        /// <summary>
        /// IsSelected is settable alongside Select and Deselect, so an implementer must keep the
        /// property and both methods consistent.
        /// </summary>
        bool IsSelected { get; set; }
        void Select();
        void Deselect();
    }

    public interface ICanPrepareToDie
    {
        bool IsDead { get; }
        void PrepareToDie();
    }

    internal interface ICanBeLocked
    {
        /// <summary>
        /// Only Lock is declared; the interface offers no way to unlock.
        /// </summary>
        bool IsLocked { get; }
        void Lock();
    }

    internal interface IConnectToVirtualNodes
    {
        VirtualNode Input { get; }
        VirtualNode Output { get; }
    }

    public interface IDeviceDataReadOnly
    {
        // serial port data
        string ID { get; }
        string SerialPortName { get; }
        string SerialPortStatus { get; }
        string SerialPortStatusText { get; }
        bool IsSerialPortStatusOK { get; }
        uint SerialPortConfigManagerErrorCode { get; }
        string SerialPortConfigManagerErrorCodeText { get; }
        bool IsSerialPortReadyToUse { get; }
        bool IsSerialPortConnected { get; }
        bool IsSmartPLCSerialPort { get; }
        bool IsCB_LPC54606 { get; }

        // device monitor data
        FirmwareVersion MonitorReportedFirmware { get; }
        string MonitorReportedFirmwareText { get; }
        bool MonitorIsSerialPortOpen { get; }
        bool MonitorIsActiveConnectionToSmartPLC { get; }
        /// <summary>
        /// Per DeviceMonitorStatus, SERIALPORT_IS_NOT_OPEN implies MonitorIsSerialPortOpen is
        /// false, and the OK states imply an active connection.
        /// </summary>
        DeviceMonitorStatus MonitorStatus { get; }
        uint MonitorScanNumber { get; }
        ulong MonitorMicroSecondsFromStart { get; }
        uint MonitorAverageScanTimeInMicroSeconds { get; }
        string MonitorAverageScanTimeText { get; }
        PLCErrorCode MonitorPlcErrorCode { get; }
        string MonitorPlcErrorCodeDisplay { get; }
        string MonitorPlcErrorCodeMessage { get; }
        bool MonitorPlcIsOK { get; }

        // disk data
        string DiskID { get; }
        List<LogicalDiskInfo> LogicalDisks { get; }
        List<FirmwareFileInfo> BinFiles { get; }
        string DiskStatus { get; }
        string DiskStatusText { get; }
        bool IsDiskStatusOK { get; }
        uint DiskConfigManagerErrorCode { get; }
        string DiskConfigManagerErrorCodeText { get; }
        bool IsDiskReadyToUse { get; }
        bool IsDiskConnected { get; }
        string SmartPLCDisk { get; }
        bool IsSmartPLCDisk { get; }
        bool IsDeviceConnected { get; }
    }

    internal interface IHaveConnectionRules
    {
        /// <summary>
        /// NodeType is a flags enum, so each property can allow several node kinds at once.
        /// </summary>
        NodeType CanConnectToInput { get; }
        NodeType CanConnectToOutput { get; }
    }

    public interface IHaveMPErrorLoger
    {
        bool HasErrors { get; }
        /// <summary>
        /// IReadOnlyList lets callers read the log without adding or removing entries.
        /// </summary>
        IReadOnlyList<MPErrorLoger.ErrorLog> ErrorList_ { get; }

        string GetErrorsInString();
    }
}
