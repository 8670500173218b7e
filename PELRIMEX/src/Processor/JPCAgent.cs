/*
 * Accepts review PC connections as "JPC" users whose messages end with byte 0x03. On connect it
 * registers the user in Users under its IP, reads its name from tb_review_pc by that IP and shows
 * it on the screen as not logged on. Received messages and timeouts are handed to the logic
 * engine. On disconnect the entry and the screen row are removed, and the engine is told.
 */
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Information;
using PELRIMEX.Tools;
using System.Collections.Generic;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// 리뷰PC (JPC) 연결을 받는 서버. 리뷰PC 는 IP 로 Users 에 등록됩니다.
    /// </summary>
    internal class JPCAgent : TCPServer
    {
        internal static JPCAgent Instance { get; } = new JPCAgent();

        private JPCAgent()
        {
            Type = "JPC";
            EndChar = new byte[] { 0x03 };
        }

        internal override bool User_OnConnected(Common pUser)
        {
            base.User_OnConnected(pUser);
            pUser.Type = Type;
            // If a user from the same IP is already registered, TryAdd keeps the existing one and
            // this connection is not added.
            Users.TryAdd(pUser.IP, pUser);
            pUser.Name = DBManagement.Instance.GetValue(Queries.ReviewPCName, 0, pUser.IP);
            // System type 1 shows the review PC name, other types show its equipment list.
            LogicManagement.Form?.UpdateJPCState(Config.SystemType == 1 ? pUser.Name : pUser.EqpList, pUser.IP, pUser.ID, false);
            LogManagement.Instance.INFO($"[{Type}][{pUser.IP}:{pUser.Port}] {pUser.Name} 연결");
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
            // Only the entry holding this exact user object is removed, so disconnecting a second
            // connection from the same IP leaves the registered one and its screen row alone.
            if (((ICollection<KeyValuePair<string, Common>>)Users).Remove(new KeyValuePair<string, Common>(pUser.IP, pUser)))
                LogicManagement.Form?.RemoveJPC(pUser.IP);
            Logic.Engine.Instance?.DisConnected(pUser);
            LogManagement.Instance.INFO($"[{Type}][{pUser.IP}:{pUser.Port}] {pUser.Name} 연결 해제 {pUser.Cause}");
        }
    }
}
