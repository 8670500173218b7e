/*
 * Wraps one connected TCP socket as a Common connection that frames UTF-8 text with the EndChar
 * sequence. Start launches two background threads. The receive loop buffers bytes, cuts out each
 * terminated message and raises it. The watch loop checks every 10 ms, expiring pending requests
 * and closing the link when no Alive call arrives within the configured seconds. Requests get a
 * zero-padded transaction number and are registered for timeout before they are sent. An atomic
 * closed flag means that whichever thread stops first closes the socket and raises the disconnect
 * event exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PELRIMEX.Comunication.Wrap
{
    /// <summary>
    /// TCP 연결 하나. EndChar 로 끝나는 UTF-8 메세지를 주고 받습니다.
    /// </summary>
    public class TcpSocket : Common
    {
        private readonly Socket mSocket;
        private readonly object mSendLock = new object();
        /// <summary>응답을 기다리는 요청 (TRNX_ID, 보낸 메세지, 기한)</summary>
        private readonly ConcurrentDictionary<string, (string Message, DateTime Limit)> mWaits = new ConcurrentDictionary<string, (string Message, DateTime Limit)>();
        private long mAliveSecond;
        /// <summary>
        /// Starts at construction time, and Start refreshes it so the idle timer measures from when
        /// the loops begin.
        /// </summary>
        private long mAliveTicks = DateTime.Now.Ticks;
        /// <summary>
        /// Set to 1 while the loops should run. State reads it, and both loops exit once Stop
        /// clears it.
        /// </summary>
        private int mRunning;
        /// <summary>
        /// Becomes 1 on the first Stop. The exchange ensures that closing and the disconnect event
        /// happen once, even when the receive loop, the watch loop and a caller all stop together.
        /// </summary>
        private int mClosed;

        /// <summary>
        /// Reads the remote endpoint here, so the socket must already be connected. IP and Port
        /// keep these values after the socket closes.
        /// </summary>
        public TcpSocket(ref Socket pSocket)
        {
            mSocket = pSocket;
            IP = ((IPEndPoint)pSocket.RemoteEndPoint).Address.ToString();
            Port = ((IPEndPoint)pSocket.RemoteEndPoint).Port;
        }

        public override bool State => Volatile.Read(ref mRunning) == 1;

        public override void Start()
        {
            Alive();
            // Running is set before the threads start so their first State check sees true;
            // otherwise both loops would exit at once.
            Interlocked.Exchange(ref mRunning, 1);
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            new Thread(WatchLoop) { IsBackground = true }.Start();
        }

        public override void Stop(bool pForce, string pCause = null)
        {
            if (pCause != null)
                Cause = pCause;
            Interlocked.Exchange(ref mRunning, 0);
            if (Interlocked.Exchange(ref mClosed, 1) == 1)
                return;
            try
            {
                // A forced stop skips the graceful shutdown. Exceptions from Shutdown on an
                // already broken socket are ignored so that Close still runs.
                if (!pForce)
                    mSocket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            mSocket.Close();
            RaiseDisConnected();
        }

        public override void Alive() => Interlocked.Exchange(ref mAliveTicks, DateTime.Now.Ticks);

        public override void SetAliveSecond(long pSecond) => Interlocked.Exchange(ref mAliveSecond, pSecond);

        public override void Send(string pText)
        {
            byte[] body = Encoding.UTF8.GetBytes(pText);
            byte[] data = new byte[body.Length + EndChar.Length];
            body.CopyTo(data, 0);
            EndChar.CopyTo(data, body.Length);
            // The lock stops frames from two threads interleaving on the wire, because Send and
            // SendFile share this socket.
            lock (mSendLock)
            {
                mSocket.Send(data);
            }
            SendedTime = DateTime.Now;
            RaiseSended(pText);
        }

        public override void SendFile(string pPath)
        {
            // The file bytes go out unchanged, with no EndChar appended.
            byte[] data = File.ReadAllBytes(pPath);
            lock (mSendLock)
            {
                mSocket.Send(data);
            }
            SendedTime = DateTime.Now;
            RaiseSended(pPath);
        }

        public override void Response(string pMessage) => Send($"{pMessage} TIME={DateTime.Now:HH:mm:ss.fff}");

        public override void Request(string pName, string pBody, long pTimeout = 0) => Send(pName, pBody, pTimeout);

        public override void Request(int pStream, int pFunction, string pLocID, string pBody, long pTimeout)
            => Send($"MSG=S{pStream}F{pFunction} LOC_ID={pLocID}", pBody, pTimeout);

        private void Send(string pHead, string pBody, long pTimeout)
        {
            // Example: the fifth request gets TRNX_ID=0000000005. PadLeft only widens the text, so
            // values beyond ten digits keep their full length.
            string trnxID = Interlocked.Increment(ref mTrnxID).ToString().PadLeft(10, '0');
            string message = $"{pHead} TRNX_ID={trnxID} {pBody} TIME={DateTime.Now:HH:mm:ss.fff}";
            // 응답이 송신 직후 올 수 있으므로 대기 등록을 먼저 합니다.
            if (pTimeout > 0)
                mWaits[trnxID] = (message, DateTime.Now.AddMilliseconds(pTimeout));
            Send(message);
        }

        public override void RemoveTimeout(string pTrnxID) => mWaits.TryRemove(pTrnxID, out _);

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[4096];
            List<byte> received = new List<byte>();
            try
            {
                int read;
                // The loop ends when State turns false or when Receive returns 0 because the peer
                // closed. Both cases lead to a forced Stop.
                while (State && (read = mSocket.Receive(buffer)) > 0)
                {
                    received.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    int end;
                    // One read can hold several messages or only part of one. Each complete frame
                    // is removed together with its terminator, and any tail stays buffered for the
                    // next read. Example with EndChar 0x03: the bytes 'A', 0x03, 'B' yield message
                    // A and leave 'B'.
                    while ((end = IndexOfEnd(received)) >= 0)
                    {
                        string message = Encoding.UTF8.GetString(received.GetRange(0, end).ToArray());
                        received.RemoveRange(0, end + EndChar.Length);
                        // Whitespace-only frames are consumed but not raised.
                        if (message.Trim().Length > 0)
                            RaiseRecived(message);
                    }
                }
                Stop(true, "상대방 연결 종료");
            }
            catch (Exception ex)
            {
                // Errors are raised only while still running, so the exception caused by Stop
                // closing the socket is not reported as an error.
                if (State)
                    RaiseError(ex.Message);
                Stop(true, ex.Message);
            }
        }

        private int IndexOfEnd(List<byte> pData)
        {
            // Scans for the first full EndChar match and returns -1 when none is buffered. A
            // terminator split across two reads is found once the rest of it arrives.
            for (int i = 0; i + EndChar.Length <= pData.Count; i++)
            {
                int j = 0;
                while (j < EndChar.Length && pData[i + j] == EndChar[j])
                    j++;
                if (j == EndChar.Length)
                    return i;
            }
            return -1;
        }

        private void WatchLoop()
        {
            while (State)
            {
                // Enumerating while other threads add or remove entries is allowed here. TryRemove
                // picks a single winner, so a request removed through RemoveTimeout at the same
                // moment does not also time out.
                foreach (var wait in mWaits)
                {
                    if (wait.Value.Limit <= DateTime.Now && mWaits.TryRemove(wait.Key, out var timeout))
                        RaiseTimeout(timeout.Message);
                }
                long aliveSecond = Interlocked.Read(ref mAliveSecond);
                // Example: after SetAliveSecond(30), the connection closes once more than 30
                // seconds pass without an Alive call. A value of 0 or less disables the check.
                if (aliveSecond > 0 && DateTime.Now.Ticks - Interlocked.Read(ref mAliveTicks) > aliveSecond * TimeSpan.TicksPerSecond)
                    Stop(true, $"{aliveSecond}초 동안 응답 없음");
                Thread.Sleep(10);
            }
        }
    }
}
