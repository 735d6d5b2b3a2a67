// Stand-in for Android.Bluetooth (Mono.Android): the phone's adapter, its paired Polux device and an RFCOMM socket whose streams reach the Polux device stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Bluetooth
{
    /// <summary>The phone's Bluetooth adapter: BRALADEX_BLUETOOTH is on (default), off, or none (no adapter).</summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        static string State => Environment.GetEnvironmentVariable("BRALADEX_BLUETOOTH") ?? "on";

        /// <summary>
        /// Each call makes a new adapter in this stub, where Android returns one shared adapter.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter => State == "none" ? null : new BluetoothAdapter();

        public bool IsEnabled => State == "on";

        /// <summary>The paired device: BRALADEX_POLUX_NAME (its name tells its type) at BRALADEX_POLUX_ADDRESS.</summary>
        public ICollection<BluetoothDevice> BondedDevices => new List<BluetoothDevice>
        {
            new BluetoothDevice(Environment.GetEnvironmentVariable("BRALADEX_POLUX_NAME") ?? "PX05-0001",
                Environment.GetEnvironmentVariable("BRALADEX_POLUX_ADDRESS") ?? "00:06:66:A0:00:01"),
        };
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string p_strName, string p_strAddress)
        {
            Name = p_strName;
            Address = p_strAddress;
        }

        public string Name { get; }

        public string Address { get; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID p_uuidService) => new BluetoothSocket(this, p_uuidService);
    }

    /// <summary>
    /// An RFCOMM link to a paired device's serial port service. The device is the Polux device stand-in (assembly
    /// PoluxDevice, looked up by name as a phone finds a device in range): what is written reaches it, what it answers waits
    /// in the input stream.
    /// </summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        const string SERIAL_PORT_SERVICE = "00001101-0000-1000-8000-00805f9b34fb";
        readonly BluetoothDevice m_bdRemote;
        readonly Java.Util.UUID m_uuidService;
        readonly Queue<byte> m_quReceived = new Queue<byte>();
        Func<byte[], byte[]> m_fLink;

        internal BluetoothSocket(BluetoothDevice p_bdRemote, Java.Util.UUID p_uuidService)
        {
            m_bdRemote = p_bdRemote;
            m_uuidService = p_uuidService;
            InputStream = new Runtime.InputStreamInvoker(new SocketInputStream(this));
            OutputStream = new Runtime.OutputStreamInvoker(new SocketOutputStream(this));
        }

        public bool IsConnected => m_fLink != null;

        public Stream InputStream { get; }

        public Stream OutputStream { get; }

        public Task ConnectAsync()
        {
            return Task.Run(() =>
            {
                if (BluetoothAdapter.DefaultAdapter?.IsEnabled != true)
                    throw new IOException("Bluetooth is off");
                if (m_uuidService.ToString() != SERIAL_PORT_SERVICE)
                    throw new IOException("Service discovery failed");
                Type l_tDevice = Type.GetType("PoluxStandIn.PoluxUnit, PoluxDevice");
                if (l_tDevice == null)
                    throw new IOException("read failed, socket might closed or timeout");
                m_fLink = (Func<byte[], byte[]>)l_tDevice.GetMethod("Connect").Invoke(null, new object[] { m_bdRemote.Address, m_bdRemote.Name });
            });
        }

        public void Close()
        {
            lock (m_quReceived)
            {
                m_fLink = null;
                Monitor.PulseAll(m_quReceived);
            }
        }

        public override void Dispose() => Close();

        sealed class SocketInputStream : Java.IO.InputStream
        {
            readonly BluetoothSocket m_bsSocket;

            public SocketInputStream(BluetoothSocket p_bsSocket) => m_bsSocket = p_bsSocket;

            public override int Available()
            {
                lock (m_bsSocket.m_quReceived)
                {
                    return m_bsSocket.m_quReceived.Count;
                }
            }

            /// <summary>Waits for at least one byte, as a socket read does; 0 once the socket is closed.</summary>
            public override int Read(byte[] p_arbBuffer, int p_nOffset, int p_nCount)
            {
                Queue<byte> l_quReceived = m_bsSocket.m_quReceived;
                lock (l_quReceived)
                {
                    // Once the socket is closed and no bytes are left, Read returns 0 in this
                    // stub, where a read on a closed Android socket throws an IOException.
                    while (l_quReceived.Count == 0 && m_bsSocket.IsConnected)
                        Monitor.Wait(l_quReceived);
                    int l_nRead = 0;
                    while (l_nRead < p_nCount && l_quReceived.Count > 0)
                        p_arbBuffer[p_nOffset + l_nRead++] = l_quReceived.Dequeue();
                    return l_nRead;
                }
            }
        }

        sealed class SocketOutputStream : Java.IO.OutputStream
        {
            readonly BluetoothSocket m_bsSocket;

            public SocketOutputStream(BluetoothSocket p_bsSocket) => m_bsSocket = p_bsSocket;

            public override void Write(byte[] p_arbBuffer, int p_nOffset, int p_nCount)
            {
                Func<byte[], byte[]> l_fLink = m_bsSocket.m_fLink ?? throw new IOException("socket closed");
                byte[] l_arbSent = new byte[p_nCount];
                Array.Copy(p_arbBuffer, p_nOffset, l_arbSent, 0, p_nCount);
                byte[] l_arbAnswer = l_fLink(l_arbSent);
                lock (m_bsSocket.m_quReceived)
                {
                    foreach (byte l_bCurrent in l_arbAnswer)
                        m_bsSocket.m_quReceived.Enqueue(l_bCurrent);
                    Monitor.PulseAll(m_bsSocket.m_quReceived);
                }
            }
        }
    }
}

namespace Android.Runtime
{
    /// <summary>A Java input stream seen as a .NET stream (what BluetoothSocket.InputStream is on Android).</summary>
    public class InputStreamInvoker : Stream
    {
        public InputStreamInvoker(Java.IO.InputStream p_isStream) => BaseInputStream = p_isStream;

        public Java.IO.InputStream BaseInputStream { get; }

        public override int Read(byte[] buffer, int offset, int count) => BaseInputStream.Read(buffer, offset, count);

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>A Java output stream seen as a .NET stream.</summary>
    public class OutputStreamInvoker : Stream
    {
        public OutputStreamInvoker(Java.IO.OutputStream p_osStream) => BaseOutputStream = p_osStream;

        public Java.IO.OutputStream BaseOutputStream { get; }

        public override void Write(byte[] buffer, int offset, int count) => BaseOutputStream.Write(buffer, offset, count);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Does nothing in this stub, where Mono.Android's invoker flushes the Java stream.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

namespace Java.Lang
{
    /// <summary>Base of the Java objects the app holds; Dispose releases what the object holds.</summary>
    public class Object : IDisposable
    {
        /// <summary>
        /// Releases nothing in this stub, where Mono.Android's Dispose frees the object's Java
        /// peer.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}

namespace Java.IO
{
    public abstract class InputStream : Java.Lang.Object
    {
        public abstract int Available();

        public abstract int Read(byte[] p_arbBuffer, int p_nOffset, int p_nCount);
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] p_arbBuffer, int p_nOffset, int p_nCount);
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid m_gValue;

        UUID(Guid p_gValue) => m_gValue = p_gValue;

        /// <summary>
        /// A malformed string throws a FormatException from Guid.Parse here, where Java throws an
        /// IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string p_strName) => new UUID(Guid.Parse(p_strName));

        public override string ToString() => m_gValue.ToString("D");
    }
}
