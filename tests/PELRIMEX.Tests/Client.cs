/*
 * A test-side TCP peer that connects from a chosen local address to a loopback port, sends
 * messages ended by byte 0x03 and collects the replies. A background thread splits incoming bytes
 * at 0x03 into a shared list. Receive polls that list under its lock and removes the first match,
 * so each reply is taken only once. Send numbers each message from a per-client counter, and Ask
 * uses that number to find the matching "_R" answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PELRIMEX.Tests
{
    /// <summary>
    /// A TCP peer (equipment or review PC): ETX-ended UTF-8 messages, as the wire protocol has them.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient mTcp;
        private readonly List<string> mReceived = new List<string>();
        private int mTrnxID;

        internal Client(int pPort, string pLocalIP = "127.0.0.1")
        {
            // Local port 0 lets the system pick a free port, while pLocalIP fixes the source
            // address the program sees.
            mTcp = new TcpClient(new IPEndPoint(IPAddress.Parse(pLocalIP), 0));
            mTcp.Connect(IPAddress.Loopback, pPort);
            new Thread(Read) { IsBackground = true }.Start();
        }

        /// <summary>Sends "name TRNX_ID=n body TIME=..." and returns the TRNX_ID.</summary>
        internal string Send(string pName, string pBody = "")
        {
            // The counter is incremented with Interlocked, so concurrent sends get distinct
            // numbers; for example, the third send gives "0000000003".
            string trnxID = Interlocked.Increment(ref mTrnxID).ToString().PadLeft(10, '0');
            SendRaw($"{pName} TRNX_ID={trnxID} {pBody} TIME={DateTime.Now:HH:mm:ss.fff}");
            return trnxID;
        }

        /// <summary>Sends pName and returns its "pName_R" answer of the same TRNX_ID.</summary>
        internal string Ask(string pName, string pBody) => Receive($"{pName}_R TRNX_ID={Send(pName, pBody)}");

        internal void SendRaw(string pText)
        {
            byte[] data = Encoding.UTF8.GetBytes(pText + "\u0003");
            mTcp.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>Takes the first received message that starts with pStart, waiting for it.</summary>
        internal string Receive(string pStart, int pTimeout = 10000)
        {
            string message = null;
            // When nothing matches, Remove(null) returns false and SpinUntil keeps waiting.
            if (!SpinWait.SpinUntil(() => { lock (mReceived) { message = mReceived.FirstOrDefault(_m => _m.StartsWith(pStart)); return mReceived.Remove(message); } }, pTimeout))
                throw new TimeoutException($"no message starting with '{pStart}'");
            return message;
        }

        private void Read()
        {
            var buffer = new byte[65536];
            var pending = new List<byte>();
            try
            {
                int read;
                while ((read = mTcp.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.AddRange(buffer.Take(read));
                    int end;
                    // One read may hold part of a message or several messages; bytes after the
                    // last 0x03 stay pending until the rest arrives.
                    while ((end = pending.IndexOf(0x03)) >= 0)
                    {
                        lock (mReceived)
                            mReceived.Add(Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray()));
                        pending.RemoveRange(0, end + 1);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => mTcp.Close();
    }
}
