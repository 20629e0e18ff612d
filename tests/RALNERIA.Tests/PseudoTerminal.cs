/*
 * Gives tests a serial port without hardware. openpty from glibc creates a master/slave pair, the
 * SerialPort opens the slave by the device path the call returns, and Read takes the program's
 * output from the master descriptor.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace RALNERIA.Tests
{
    /// <summary>
    /// A SerialPort opened on the device side of a pseudo-terminal; the test reads the other side.
    /// </summary>
    sealed class PseudoTerminal : IDisposable
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the errno when openpty fails.
        /// </summary>
        [DllImport("libc.so.6", SetLastError = true)]
        static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

        [DllImport("libc.so.6")]
        static extern int close(int fd);

        public readonly SerialPort Port;
        readonly FileStream master;
        readonly int slave;

        public PseudoTerminal()
        {
            // openpty writes a NUL-terminated device path here. The unused tail stays zero and is
            // trimmed off below.
            byte[] name = new byte[128];
            if (openpty(out int masterFd, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            // The FileStream owns the master descriptor. A buffer size of 1 keeps it from reading
            // ahead more bytes than asked for.
            master = new FileStream(new SafeFileHandle((IntPtr)masterFd, true), FileAccess.ReadWrite, 1);
            Port = new SerialPort(Encoding.ASCII.GetString(name).TrimEnd('\0'));
            Port.Open();
        }

        /// <summary>
        /// Reads exactly count characters that the program wrote to the port.
        /// </summary>
        public string Read(int count)
        {
            byte[] buffer = new byte[count];
            // The loop runs on a task because a read on the master blocks until data arrives.
            // Short reads are summed until count bytes are in.
            Task<int> reading = Task.Run(() =>
            {
                int total = 0;
                while (total < count)
                    total += master.Read(buffer, total, count - total);
                return total;
            });
            // After 5 s the exception text shows whatever part of the buffer was filled; the rest
            // is NUL characters.
            if (!reading.Wait(5000)) throw new TimeoutException("read " + Encoding.ASCII.GetString(buffer));
            return Encoding.ASCII.GetString(buffer);
        }

        public void Dispose()
        {
            // The port is closed before the slave descriptor it sits on.
            if (Port.IsOpen) Port.Close();
            close(slave);
        }
    }
}
