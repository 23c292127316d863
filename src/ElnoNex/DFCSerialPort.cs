/*
 * Gives DFC one serial port type for Windows and POSIX systems. Open chooses the path once: on a
 * POSIX system it creates the nested PosixTtyStream from the settings, and elsewhere it builds and
 * opens a System.IO.Ports.SerialPort. Only one of port_ and tty_ is ever set on a given platform.
 * Every later call (Write, the discards, Close, BaseStream) goes to whichever one is set. The
 * settings must be made before Open, because they are copied only then. PosixTtyStream shares its
 * descriptor between a reader and Close through a volatile field and a read lock, so that closing
 * ends a waiting read.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElnoNex
{
  /// <summary>
  /// The serial port that DFC opens (DFC.cs uses it under the name SerialPort).
  /// Windows: a System.IO.Ports.SerialPort with DFC's settings; every call goes to it.
  /// Unix (Mono, where the tests run): Mono's SerialPort throws NotImplementedException for DiscardNull and
  /// ReceivedBytesThreshold and cannot open a pseudo terminal (the link to the PLC stand-in) because it sets
  /// DTR/RTS there, so the port is opened as a POSIX terminal: raw, 8 data bits, the parity and stop bits given,
  /// the baud rate and DTR/RTS where the driver has them. As SerialPort.BaseStream.ReadAsync on Windows,
  /// a read returns 0 bytes when nothing came within ReadTimeout.
  /// </summary>
  public class DFCSerialPort : IDisposable
  {
    /// <summary>
    /// Raised only for a Windows port: Open forwards the SerialPort's errors with this object as
    /// sender, and the POSIX path never raises it.
    /// </summary>
    public event SerialErrorReceivedEventHandler ErrorReceived;
    /// <summary>
    /// Raised by every Dispose call, after both references are dropped.
    /// </summary>
    public event EventHandler Disposed;

    /// <summary>
    /// Open reads these settings; changing them afterwards does not reach an open port. On POSIX
    /// only PortName, BaudRate, Parity, StopBits, DtrEnable, RtsEnable and the two timeouts are
    /// used.
    /// </summary>
    public string PortName { get; set; }
    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;
    public bool DiscardNull { get; set; }
    public int ReceivedBytesThreshold { get; set; } = 1;
    /// <summary>
    /// -1 waits without end; on POSIX a read then waits in slices of POLL_SLICE_MS until data comes
    /// or the port is closed.
    /// </summary>
    public int ReadTimeout { get; set; } = -1;
    public int WriteTimeout { get; set; } = -1;
    public int ReadBufferSize { get; set; } = 4096;
    public int WriteBufferSize { get; set; } = 2048;
    public bool DtrEnable { get; set; }
    public bool RtsEnable { get; set; }

    public static bool IsPosix { get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; } }

    private SerialPort port_ = null;
    private PosixTtyStream tty_ = null;

    /// <summary>
    /// False before the first Open; after Close it follows the closed port or stream.
    /// </summary>
    public bool IsOpen { get { return port_?.IsOpen ?? tty_?.IsOpen ?? false; } }

    /// <summary>
    /// The stream that callers read from; null before Open.
    /// </summary>
    public Stream BaseStream { get { return (Stream)port_?.BaseStream ?? tty_; } }

    public void Open()
    {
      // Opening an open port fails instead of leaking the first one, but a closed port may be
      // opened again.
      if (IsOpen)
        throw new InvalidOperationException($"{PortName} is already open.");

      if (IsPosix)
      {
        // The constructor opens the device, so a failure throws here and tty_ stays null.
        tty_ = new PosixTtyStream(PortName, BaudRate, Parity, StopBits, DtrEnable, RtsEnable, ReadTimeout, WriteTimeout);
        return;
      }

      SerialPort serialPort = new SerialPort()
      {
        PortName = PortName,
        BaudRate = BaudRate,
        Parity = Parity,
        DataBits = DataBits,
        StopBits = StopBits,
        Handshake = Handshake,
        DiscardNull = DiscardNull,
        ReceivedBytesThreshold = ReceivedBytesThreshold,
        ReadTimeout = ReadTimeout,
        WriteTimeout = WriteTimeout,
        ReadBufferSize = ReadBufferSize,
        WriteBufferSize = WriteBufferSize,
        DtrEnable = DtrEnable,
        RtsEnable = RtsEnable,
      };
      // Re-raised with this wrapper as sender, so handlers see the object DFC holds.
      serialPort.ErrorReceived += (s, e) => ErrorReceived?.Invoke(this, e);
      serialPort.Open();
      // Stored only after Open succeeds, so a port that fails to open leaves IsOpen false.
      port_ = serialPort;
    }

    public void Write(byte[] buffer, int offset, int count)
    {
      if (port_ != null)
        port_.Write(buffer, offset, count);
      else if (tty_ != null)
        tty_.Write(buffer, offset, count);
      else
        throw new InvalidOperationException("The port is closed.");
    }

    public void DiscardInBuffer()
    {
      port_?.DiscardInBuffer();
      // On POSIX the received bytes still queued in the driver are dropped with tcflush.
      tty_?.Flush(PosixTtyStream.TCIFLUSH);
    }

    public void DiscardOutBuffer()
    {
      port_?.DiscardOutBuffer();
      tty_?.Flush(PosixTtyStream.TCOFLUSH);
    }

    public void Close()
    {
      port_?.Close();
      tty_?.Close();
    }

    public void Dispose()
    {
      // Closes first, then drops both references; it may be called more than once and raises
      // Disposed each time.
      Close();
      port_?.Dispose();
      port_ = null;
      tty_ = null;
      Disposed?.Invoke(this, EventArgs.Empty);
    }

    //--------------------------------------------------------------------------
    /// <summary>A terminal device opened with the C library (Linux values of the constants).</summary>
    private sealed class PosixTtyStream : Stream
    {
      /// <summary>
      /// Queue selectors for tcflush, used by DiscardInBuffer and DiscardOutBuffer.
      /// </summary>
      public const int TCIFLUSH = 0;
      public const int TCOFLUSH = 1;

      private const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
      private const short POLLIN = 0x1, POLLOUT = 0x4;
      private const int EINTR = 4, EAGAIN = 11;
      private const int TCSANOW = 0;
      private const int TIOCMBIS = 0x5416, TIOCMBIC = 0x5417, TIOCM_DTR = 0x002, TIOCM_RTS = 0x004;
      private const uint PARENB = 0x100, PARODD = 0x200, CMSPAR = 0x40000000, CSTOPB = 0x40, CLOCAL = 0x800, CREAD = 0x80;
      /// <summary>
      /// The termios struct is handled as a byte buffer. Only the c_cflag word at C_CFLAG_OFFSET is
      /// read and written here; the rest is left to tcgetattr, cfmakeraw and cfsetspeed.
      /// </summary>
      private const int TERMIOS_SIZE = 256, C_CFLAG_OFFSET = 8;
      private const int POLL_SLICE_MS = 100;   // an endless read wakes this often to see whether the port was closed

      [StructLayout(LayoutKind.Sequential)]
      private struct PollFd
      {
        public int fd;
        public short events;
        public short revents;
      }

      [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
      [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
      [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
      [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
      [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);
      [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
      [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int optional_actions, byte[] termios);
      [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
      [DllImport("libc", SetLastError = true)] private static extern int cfsetspeed(byte[] termios, uint speed);
      [DllImport("libc", SetLastError = true)] private static extern int tcflush(int fd, int queue_selector);
      [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, int request, ref int arg);

      private readonly object readLock_ = new object();
      /// <summary>
      /// Set to -1 by Close. It is volatile so that a read looping in poll sees the change and
      /// stops.
      /// </summary>
      private volatile int fd_;
      private readonly int readTimeout_;
      private readonly int writeTimeout_;

      public PosixTtyStream(string path, int baudrate, Parity parity, StopBits stopBits, bool dtr, bool rts, int readTimeout, int writeTimeout)
      {
        readTimeout_ = readTimeout;
        writeTimeout_ = writeTimeout;
        // O_NOCTTY keeps the device from becoming the process's controlling terminal, and
        // O_NONBLOCK keeps open and read from blocking; all waiting is done with poll.
        fd_ = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (fd_ < 0)
          throw new IOException($"Can not open {path} (errno {Marshal.GetLastWin32Error()}).");

        byte[] termios = new byte[TERMIOS_SIZE];
        // tcgetattr fails on a file that is not a terminal; the descriptor is closed before
        // throwing so it is not left open.
        if (tcgetattr(fd_, termios) != 0)
        {
          int errno = Marshal.GetLastWin32Error();
          close(fd_);
          fd_ = -1;
          throw new IOException($"{path} is not a terminal (errno {errno}).");
        }
        cfmakeraw(termios);
        // CLOCAL ignores the modem status lines and CREAD turns the receiver on.
        uint cflag = BitConverter.ToUInt32(termios, C_CFLAG_OFFSET) | CLOCAL | CREAD;
        // The parity and stop flags are cleared, then set from the arguments: Even gives PARENB,
        // Odd PARENB|PARODD, Mark PARENB|PARODD|CMSPAR, Space PARENB|CMSPAR. Any StopBits other
        // than Two gives one stop bit.
        cflag &= ~(PARENB | PARODD | CMSPAR | CSTOPB);
        if (parity != Parity.None) cflag |= PARENB;
        if (parity == Parity.Odd || parity == Parity.Mark) cflag |= PARODD;
        if (parity == Parity.Mark || parity == Parity.Space) cflag |= CMSPAR;
        if (stopBits == StopBits.Two) cflag |= CSTOPB;
        BitConverter.GetBytes(cflag).CopyTo(termios, C_CFLAG_OFFSET);
        // Rates not listed in GetSpeed give 0, so cfsetspeed is skipped and the device keeps the
        // speed it had.
        uint speed = GetSpeed(baudrate);
        if (speed != 0) cfsetspeed(termios, speed);
        tcsetattr(fd_, TCSANOW, termios);   // a driver without the baud rate or parity keeps its own

        int lines = TIOCM_DTR;
        ioctl(fd_, dtr ? TIOCMBIS : TIOCMBIC, ref lines);   // a pseudo terminal has no modem lines
        lines = TIOCM_RTS;
        ioctl(fd_, rts ? TIOCMBIS : TIOCMBIC, ref lines);
      }

      private static uint GetSpeed(int baudrate)
      {
        switch (baudrate)
        {
          case 9600: return 0x0D;
          case 19200: return 0x0E;
          case 38400: return 0x0F;
          case 57600: return 0x1001;
          case 115200: return 0x1002;
          case 230400: return 0x1003;
          case 460800: return 0x1004;
          case 500000: return 0x1005;
          case 921600: return 0x1007;
        }
        return 0;
      }

      public bool IsOpen { get { return fd_ >= 0; } }

      public void Flush(int queue)
      {
        int fd = fd_;
        if (fd >= 0) tcflush(fd, queue);
      }

      /// <summary>
      /// Holds readLock_ for the whole call, so Close cannot close the descriptor while it is in
      /// poll or read.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count)
      {
        lock (readLock_)
        {
          int fd = fd_;
          if (fd < 0)
            throw new IOException("The port is closed.");

          PollFd[] pfd = { new PollFd { fd = fd, events = POLLIN } };
          int r;
          // With a negative timeout, poll waits POLL_SLICE_MS at a time and loops until data comes
          // or Close sets fd_ to -1; with ReadTimeout 0 it returns at once. A timeout or an
          // interrupted poll returns 0 bytes.
          do
            r = poll(pfd, 1, readTimeout_ < 0 ? POLL_SLICE_MS : readTimeout_);
          while (r == 0 && readTimeout_ < 0 && fd_ >= 0);
          if (r == 0 || (r < 0 && Marshal.GetLastWin32Error() == EINTR))
            return 0;
          // Readiness reported without POLLIN, such as a hang-up or an error, counts as a failure,
          // not as a timeout.
          if (r < 0 || (pfd[0].revents & POLLIN) == 0)
            throw new IOException($"Serial port read failed (errno {Marshal.GetLastWin32Error()}, revents 0x{pfd[0].revents:X}).");

          // read always fills from the start of an array. For a nonzero offset it therefore reads
          // into a temporary array of count bytes and copies the result to buffer[offset].
          byte[] tmp = offset == 0 ? buffer : new byte[count];
          long n = (long)read(fd, tmp, (IntPtr)count);
          if (n < 0)
          {
            int errno = Marshal.GetLastWin32Error();
            // Data gone between poll and read, or an interrupt, counts as 0 bytes read.
            if (errno == EAGAIN || errno == EINTR)
              return 0;
            throw new IOException($"Serial port read failed (errno {errno}).");
          }
          if (tmp != buffer)
            Buffer.BlockCopy(tmp, 0, buffer, offset, (int)n);
          return (int)n;
        }
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
        // write takes the start of an array, so the bytes are copied first, and after a partial
        // write the rest is copied again: with count 10 and 4 bytes written, the next call sends 6
        // bytes taken from data[4].
        byte[] data = new byte[count];
        Buffer.BlockCopy(buffer, offset, data, 0, count);
        int done = 0;
        while (done < count)
        {
          // fd_ is checked on each round, so a Close during a long write ends it with an
          // IOException.
          int fd = fd_;
          if (fd < 0)
            throw new IOException("The port is closed.");

          byte[] rest = done == 0 ? data : new byte[count - done];
          if (done > 0) Buffer.BlockCopy(data, done, rest, 0, rest.Length);
          long n = (long)write(fd, rest, (IntPtr)rest.Length);
          if (n > 0)
          {
            done += (int)n;
            continue;
          }
          int errno = Marshal.GetLastWin32Error();
          if (n < 0 && errno != EAGAIN && errno != EINTR)
            throw new IOException($"Serial port write failed (errno {errno}).");
          // When the device takes nothing yet, poll waits up to writeTimeout_ ms for room, and a
          // negative value waits without end; no room in time throws TimeoutException.
          PollFd[] pfd = { new PollFd { fd = fd, events = POLLOUT } };
          if (poll(pfd, 1, writeTimeout_) == 0)
            throw new TimeoutException("Serial port write timeout.");
        }
      }

      public override void Close()
      {
        // fd_ becomes -1 before the lock is taken, so a read looping in poll sees it and leaves
        // within POLL_SLICE_MS. Only then is the lock free and the descriptor closed. The exchange
        // also makes a second Close do nothing.
        int fd = Interlocked.Exchange(ref fd_, -1);
        lock (readLock_)
        {
          if (fd >= 0) close(fd);
        }
        base.Close();
      }

      public override bool CanRead { get { return true; } }
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return true; } }
      public override long Length { get { throw new NotSupportedException(); } }
      public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
      public override void Flush() { }
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
    }
  }
}
