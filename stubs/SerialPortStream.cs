// Stand-in for the RJCP.IO.Ports package (SerialPortStream), which NuGet does not serve here.
// It holds only what fizetesmodul.cs calls and hands the work to System.IO.Ports.SerialPort.
using System.IO;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// This stub defines only Parity.None and StopBits.One, while RJCP.IO.Ports also has Odd, Even,
    /// Mark and Space parity and One5 and Two stop bits.
    /// </summary>
    public enum Parity { None = System.IO.Ports.Parity.None }
    public enum StopBits { One = System.IO.Ports.StopBits.One }

    public class SerialPortStream : Stream
    {
        private readonly System.IO.Ports.SerialPort port;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            this.port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data, (System.IO.Ports.StopBits)stopbits);
        }

        public override int ReadTimeout { get { return port.ReadTimeout; } set { port.ReadTimeout = value; } }
        public override int WriteTimeout { get { return port.WriteTimeout; } set { port.WriteTimeout = value; } }
        public void Open() { port.Open(); }
        public override void Write(byte[] buffer, int offset, int count) { port.Write(buffer, offset, count); }
        public override void Flush() { port.BaseStream.Flush(); }
        public override void Close() { port.Close(); base.Close(); }
        public override int Read(byte[] buffer, int offset, int count) { return port.Read(buffer, offset, count); }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }
    }
}
