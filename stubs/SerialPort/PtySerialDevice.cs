// Stands in for a device on a serial port: it opens a pseudo-terminal pair and answers each
// command line (ending in CR; a LF after it is dropped) that the program writes to the terminal's
// PortName. Mono's SerialPort opens the pty only with pty_modem_lines.so preloaded (see that file).
// LinkAs("/dev/ttyUSBn") also lists the port in SerialPort.GetPortNames(), which lists only
// /dev/ttyS*, ttyUSB* and ttyACM* (needs write access to /dev).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SerialDeviceSimulation
{
    public abstract class PtySerialDevice : IDisposable
    {
        private readonly int Master;
        private readonly int Slave;
        private string Link;

        protected PtySerialDevice()
        {
            Master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            if (Master < 0 || grantpt(Master) != 0 || unlockpt(Master) != 0)
                throw new IOException("No pseudo-terminal");
            PortName = Marshal.PtrToStringAnsi(ptsname(Master));
            // Held open so that the device stays up while the program closes and reopens the port.
            Slave = open(PortName, 0x102);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string PortName { get; private set; }

        public PtySerialDevice LinkAs(string path)
        {
            File.Delete(path);
            if (symlink(PortName, path) != 0)
                throw new IOException("Cannot link " + path);
            Link = PortName = path;
            return this;
        }

        /// <summary>
        /// Returns the bytes to send back, or null to stay silent.
        /// </summary>
        protected abstract byte[] Answer(string command);

        private void Serve()
        {
            var buffer = new byte[1024];
            var line = new List<byte>();
            int count;
            while ((count = read(Master, buffer, (IntPtr)buffer.Length).ToInt32()) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] == '\n' && line.Count == 0)
                        continue;
                    if (buffer[i] != '\r')
                    {
                        line.Add(buffer[i]);
                        continue;
                    }
                    var reply = Answer(Encoding.ASCII.GetString(line.ToArray()));
                    line.Clear();
                    if (reply != null)
                        write(Master, reply, (IntPtr)reply.Length);
                }
            }
        }

        public void Dispose()
        {
            if (Link != null)
                File.Delete(Link);
            close(Slave);
            close(Master);
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int symlink(string target, string path);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
