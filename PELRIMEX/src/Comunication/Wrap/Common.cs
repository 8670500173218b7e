/*
 * Defines the abstract connection that concrete transports implement. It carries identity and
 * session fields, abstract lifecycle, send and request operations, and five events that subclasses
 * fire only through the protected Raise helpers. Each handler receives the connection itself, so
 * one handler can serve many connections. The transaction counter is a protected field so
 * subclasses can advance it atomically, while outside code reads it through an atomic read.
 */
using System;

namespace PELRIMEX.Comunication.Wrap
{
    /// <summary>
    /// 연결 하나를 나타내는 추상 클래스입니다. TCPServer 와 Engine 은 이 형식만 사용합니다.
    /// </summary>
    public abstract class Common
    {
        public event Action<Common> OnDisConnected;
        public event Action<Common, string> OnError;
        public event Action<Common, string> OnRecivedMessage;
        public event Action<Common, string> OnSendedMessage;
        public event Action<Common, string> OnTimeout;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string IP { get; protected set; } = string.Empty;
        public int Port { get; protected set; }
        public string Type { get; set; } = string.Empty;
        public int SystemType { get; set; }
        /// <summary>
        /// Defaults to the single byte 0x03. TcpSocket appends this sequence to outgoing text and
        /// splits incoming bytes on it, so both ends must use the same sequence.
        /// </summary>
        public byte[] EndChar { get; set; } = new byte[] { 0x03 };
        public DateTime SendedTime { get; set; }
        public DateTime RecvedTime { get; set; }
        public object CustomerValues { get; set; }
        public bool isWorking { get; set; }
        public string EqpList { get; set; } = string.Empty;
        public bool ROS_MODE { get; set; }
        public bool IsLogoutWait { get; set; }
        public string Cause { get; set; } = string.Empty;

        protected long mTrnxID;
        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic, even in 32-bit processes where a plain
        /// long read could tear while another thread increments the counter.
        /// </summary>
        public long Trnx_ID { get => System.Threading.Interlocked.Read(ref mTrnxID); }

        public abstract bool State { get; }
        public abstract void Start();
        public abstract void Stop(bool pForce, string pCause = null);
        public abstract void Alive();
        public abstract void SetAliveSecond(long pSecond);
        public abstract void Send(string pText);
        public abstract void SendFile(string pPath);
        public abstract void Response(string pMessage);
        public abstract void Request(string pName, string pBody, long pTimeout = 0);
        public abstract void Request(int pStream, int pFunction, string pLocID, string pBody, long pTimeout);
        public abstract void RemoveTimeout(string pTrnxID);

        /// <summary>
        /// The null-conditional invoke reads the delegate only once, so a handler unsubscribing on
        /// another thread cannot cause a call on null here.
        /// </summary>
        protected void RaiseDisConnected() => OnDisConnected?.Invoke(this);
        protected void RaiseError(string pMessage) => OnError?.Invoke(this, pMessage);
        protected void RaiseRecived(string pMessage) => OnRecivedMessage?.Invoke(this, pMessage);
        protected void RaiseSended(string pMessage) => OnSendedMessage?.Invoke(this, pMessage);
        protected void RaiseTimeout(string pMessage) => OnTimeout?.Invoke(this, pMessage);
    }
}
