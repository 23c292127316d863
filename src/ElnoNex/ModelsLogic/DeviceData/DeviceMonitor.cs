namespace ElnoNex
{
    /// <summary>
    /// Going by the member comments, only values 1 and 2 mean an active connection to the device.
    /// Value 0 rules out all the others.
    /// </summary>
    public enum DeviceMonitorStatus : byte
    {
        SERIALPORT_IS_NOT_OPEN = 0, // MonitorIsSerialPortOpen = false => other MS-values not possible
        DEVICE_MONITOR_OK = 1, // MonitorIsActiveConnectionToSmartPLC = true
        DEVICE_MONITOR_OK_WITH_PROBLEMS = 2, // MonitorIsActiveConnectionToSmartPLC = true
        DEVICE_MONITOR_ERROR = 3, // MonitorIsActiveConnectionToSmartPLC = false
        DEVICE_NO_MONITOR = 4, // MonitorIsSerialPortOpen = true but monitor is not running
        DEVICE_RESET = 5, // actually device MonitorIsActiveConnectionToSmartPLC is false but reason is system reset
        DEVICE_UNKNOWN = 6 
    }
}
