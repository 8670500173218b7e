using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Information;
using PELRIMEX.Processor;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PELRIMEX.Tools
{
    /// <summary>
    /// 실제적으로 Socket 통신을 하고 있는 클래스입니다.
    /// </summary>
    internal class TCPServer
    {
        /// <summary>
        /// 연결된 User를 관리하는 Dictionary
        /// </summary>
        public ConcurrentDictionary<string, Common> Users { get; set; }

        /// <summary>
        /// Listening Port
        /// </summary>
        int mListeningPort;
        internal int ListeningPort
        {
            get
            {
                return mListeningPort;
            }
            set
            {
                // The port is rejected if any active TCP listener on the machine already uses it;
                // Start repeats this check because the port may be taken after it is set.
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(_ti => _ti.Port == value))
                {
                    throw new Exception($"해당 포트({value})를 이미 사용중 입니다.");
                }
                mListeningPort = value;
            }
        }

        /// <summary>
        /// 연결 수신 쓰레드 실행 여부
        /// mCancel.IsCancellationRequested
        /// </summary>
        CancellationTokenSource mCancel;

        /// <summary>
        /// Listening IP
        /// </summary>
        internal string ListeningIP { get; set; } = string.Empty;

        /// <summary>
        /// 버퍼크기 계산용
        /// </summary>
        internal int BufferSize { get; set; } = 4096;

        /// <summary>
        /// 시스템 타입
        /// </summary>
        internal string Type { get; set; } = string.Empty;

        /// <summary>
        /// EndChar
        /// </summary>
        public byte[] EndChar { get; set; }

        internal TCPServer()
        {
            Users = new ConcurrentDictionary<string, Common>();
            mCancel = new CancellationTokenSource();
        }

        /// <summary>
        /// 동의 서버 확인
        /// User 관리 변수 추가
        /// 이벤트 등록
        /// 통신 Thread 시작
        /// </summary>
        /// <param name="pUser"></param>
        /// <returns></returns>
        private bool AgreeUser(Common pUser)
        {
            try
            {
                // The disconnect handler is attached before the connect check so a client that
                // drops during that check is still reported.
                pUser.OnDisConnected += User_OnDisConnected;
                // When the connect check fails, the caller stops the connection after a 100 ms
                // delay.
                if (!User_OnConnected(pUser))
                {
                    return false;
                }

                pUser.SendedTime = DateTime.Now;

                pUser.OnError += User_OnError;
                pUser.OnRecivedMessage += User_OnRecivedMessage;
                pUser.OnSendedMessage += User_OnSendedMessage;
                pUser.OnTimeout += User_OnTimeout;
                // Keep-alive time comes from the shared logic configuration, not from this server.
                pUser.SetAliveSecond(LogicManagement.Instance.TCPAliveTime);
                pUser.Start();
            }
            catch (Exception ex)
            {
                // Exceptions during setup are only logged and the method still returns true, so
                // the caller treats the client as accepted.
                LogManagement.Instance.ERROR(ex);
            }
            return true;
        }


        /// <summary>
        /// User Connection Check Timeover
        /// </summary>
        /// <param name="pUser">커넥션</param>
        /// <param name="srcMessage">수신한 메세지</param>
        internal virtual void User_OnTimeout(Common pUser, string srcMessage)
        {
        }

        /// <summary>
        /// 통신 에라가 발생한 경우 호출
        /// </summary>
        /// <param name="pUser"></param>
        /// <param name="errMessage"></param>
        internal virtual void User_OnError(Common pUser, string errMessage)
        {
        }

        /// <summary>
        /// 연결 시도시 처리
        /// </summary>
        /// <param name="pUser"></param>
        /// <returns></returns>
        internal virtual bool User_OnConnected(Common pUser)
        {
            try
            {
                // WaitFlag is a process-wide counter shared by all servers; while it is above
                // zero, connect, disconnect and receive handling all wait in 1 ms steps.
                while (Interlocked.Read(ref WaitFlag) > 0)
                {
                    Thread.Sleep(1);
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// 연결 해지시 처리
        /// </summary>
        /// <param name="pUser"></param>
        internal virtual void User_OnDisConnected(Common pUser)
        {
            try
            {
                while (Interlocked.Read(ref WaitFlag) > 0)
                {
                    Thread.Sleep(1);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 메세지 수신시 처리
        /// </summary>
        /// <param name="pUser"></param>
        /// <param name="recvMessage"></param>
        internal virtual void User_OnRecivedMessage(Common pUser, string recvMessage)
        {
            pUser.RecvedTime = DateTime.Now;
            while (Interlocked.Read(ref WaitFlag) > 0)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// 송신 처리시 처리
        /// </summary>
        /// <param name="user"></param>
        /// <param name="pData"></param>
        internal virtual void User_OnSendedMessage(Common user, string pData)
        {
        }


        internal static Int64 WaitFlag = 0;

        /// <summary>
        /// Client 접속요청 처리
        /// </summary>
        /// <param name="ar"></param>
        private void DoAcceptSocketCallback(IAsyncResult ar)
        {
            TcpListener listener = null;
            Socket socket = null;
            try
            {
                listener = (TcpListener)ar.AsyncState;
                socket = listener.EndAcceptSocket(ar);
                socket.NoDelay = true;
                socket.ReceiveBufferSize = BufferSize;
                socket.SendBufferSize = BufferSize;
                // The remote address without the port, IPv4 or IPv6, as TcpSocket keeps it in IP.
                string ip = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                if (ip.Length > 0)
                {
                    // With system type 2 each remote address may hold only one connection: an
                    // older entry under the same key is removed and fully stopped before the new
                    // socket is wrapped.
                    if (PELRIMEX.Information.Config.SystemType == 2)
                    {
                        if (Users.TryRemove(ip, out var liveUser))
                        {
                            LogManagement.Instance.WARN(() => { return $"IP ({ip}) 중복. 기존 연결 해제 시작"; });
                            liveUser.Cause = $"IP ({ip}) 중복. 기존 연결 해제";
                            liveUser.Stop(true, null);
                            // Blocks the accept callback until the old connection reports it is no
                            // longer running, so no further clients are accepted while this loop
                            // spins.
                            while (liveUser.State)
                            {
                                Thread.Sleep(1);
                            }
                            LogManagement.Instance.INFO(() => { return $"IP ({ip}) 중복. 기존 연결 해제 성공"; });
                        }
                    }

                    Common user = new PELRIMEX.Comunication.Wrap.TcpSocket(ref socket);
                    user.SystemType = PELRIMEX.Information.Config.SystemType;
                    user.EndChar = EndChar;
                    if (AgreeUser(user))
                    {
                        user.Type = Type;
                    }
                    else
                    {
                        Thread.Sleep(100);
                        user.Stop(true, null);
                    }
                }
                else
                {
                    LogManagement.Instance.WARN($"IP ({socket.RemoteEndPoint.ToString()}) 이상. 연결 해제.");
                    socket.Close();
                }
                // The next accept is queued only after this client has been handled, so accepts
                // are processed one at a time.
                listener.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), listener);
            }
            catch (TaskCanceledException) { }
            catch (OperationCanceledException) { }
            catch (SocketException)
            {
                // A client that resets right after connecting: its socket is closed and the next
                // accept is queued, as below.
                socket?.Close();
                if (!mCancel.Token.IsCancellationRequested)
                {
                    listener.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), listener);
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                LogManagement.Instance.ERROR(ex);
                // After an unexpected error the accept loop is re-armed unless shutdown was
                // requested; the cancellation and disposal exceptions above end the loop.
                if (!mCancel.Token.IsCancellationRequested)
                {
                    listener.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), listener);
                }
            }
        }

        private void StartListener(CancellationToken token, Action pListening)
        {
            IPAddress ip = IPAddress.Any;
            // An empty or null ListeningIP means listen on all interfaces; any other value must
            // parse as an IP address or the listener thread throws.
            if (ListeningIP != null && ListeningIP.Length > 0)
            {
                ip = IPAddress.Parse(ListeningIP);
            }
            TcpListener tcp = new TcpListener(ip, ListeningPort);
            tcp.Start();
            pListening();
            try
            {
                tcp.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), tcp);
                // Keeps the listener alive on this worker thread until cancellation; cancellation
                // surfaces as an exception that the catch blocks turn into tcp.Stop().
                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                    }
                    Thread.Sleep(1);
                }
            }
            catch (TaskCanceledException) { tcp.Stop(); }
            catch (OperationCanceledException) { tcp.Stop(); }
            catch (SocketException) { tcp.Stop(); }
            catch (ObjectDisposedException) { tcp.Stop(); }
            catch (Exception) { tcp.Stop(); }
        }

        public void Start()
        {
            try
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(_ti => _ti.Port == this.ListeningPort))
                {
                    throw new Exception($"해당 포트({ListeningPort})를 이미 사용중 입니다.");
                }

                // TryReset fails once the source has been cancelled, so a fresh source is created
                // to allow restarting after Stop.
                if (!mCancel.TryReset())
                {
                    mCancel = new CancellationTokenSource();
                }

                // Listening runs on a thread-pool thread. Start returns once the listener is bound,
                // and a bind failure, which ends that thread, is thrown to the caller.
                var listening = new TaskCompletionSource<bool>();
                Task.Run(() =>
                {
                    StartListener(mCancel.Token, () => listening.SetResult(true));
                }).ContinueWith(_t => listening.TrySetException(_t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                listening.Task.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                // Cancelling first ends the listening loop, so no new clients are accepted while
                // existing ones are being stopped.
                mCancel?.Cancel();
                // 강제 종료
                Users?.AsParallel().ForAll(_u =>
                {
                    _u.Value.Stop(false, "시스템 종료");
                });
                // Cleared after every client was told to stop, so entries added concurrently
                // during the stop may be dropped without being stopped.
                Users?.Clear();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
