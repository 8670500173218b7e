/*
 * Accepts equipment connections as "EQP" users whose messages end with byte 0x03. Unlike JPCAgent,
 * it does not add the user to Users on connect. On disconnect it removes only the entry that holds
 * this same user object under its ID key. Received messages and timeouts go to the logic engine,
 * and disconnects also clear the user's screen row.
 */
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Tools;
using System.Collections.Generic;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// 설비 (EQP) 연결을 받는 서버. 설비는 S1F1 에서 EQP_ID 로 Users 에 등록됩니다.
    /// </summary>
    internal class RequestorAgent : TCPServer
    {
        internal static RequestorAgent Instance { get; } = new RequestorAgent();

        private RequestorAgent()
        {
            Type = "EQP";
            EndChar = new byte[] { 0x03 };
        }

        internal override bool User_OnConnected(Common pUser)
        {
            base.User_OnConnected(pUser);
            pUser.Type = Type;
            LogManagement.Instance.INFO($"[{Type}][{pUser.IP}:{pUser.Port}] 연결");
            return true;
        }

        internal override void User_OnRecivedMessage(Common pUser, string recvMessage)
        {
            base.User_OnRecivedMessage(pUser, recvMessage);
            Logic.Engine.Instance.Processing(pUser, recvMessage);
        }

        internal override void User_OnTimeout(Common pUser, string srcMessage) => Logic.Engine.Instance.Timeout(pUser, srcMessage);

        internal override void User_OnDisConnected(Common pUser)
        {
            base.User_OnDisConnected(pUser);
            ((ICollection<KeyValuePair<string, Common>>)Users).Remove(new KeyValuePair<string, Common>(pUser.ID, pUser));
            // The engine may be absent during startup or shutdown, hence the null check.
            Logic.Engine.Instance?.DisConnected(pUser);
            // The screen row is found by both IP and equipment ID.
            LogicManagement.Form?.RemoveEQP(pUser.IP, pUser.ID);
            LogManagement.Instance.INFO($"[{Type}][{pUser.IP}:{pUser.Port}] {pUser.ID} 연결 해제 {pUser.Cause}");
        }
    }
}
