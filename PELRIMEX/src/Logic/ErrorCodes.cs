/*
 * Fixed integer result codes written into history records and END_CD message fields; Engine uses
 * AbnormalOldProduct for stale products and ROSTimeout for timed-out RREQ and stale-product
 * notices.
 */
using DOBS.Framework;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace PELRIMEX.Logic
{
    /// <summary>
    /// Each get-only property returns its constant on every read; the values run 1 to 10, then 30,
    /// 90, 91 and 99, and no two are equal.
    /// </summary>
    internal class ErrorCodes
    {
        internal static int NotFoundReviewPC { get { return 1; } }
        internal static int ReviewPC_DownLoadImage { get { return 2; } }
        internal static int ReviewPCTimeout { get { return 3; } }
        internal static int EQPDisconnected { get { return 4; } }
        internal static int NotFoundRule { get { return 5; } }
        internal static int NotFoundFTPAddress { get { return 6; } }
        internal static int MessageError { get { return 7; } }
        internal static int IsRunOtherEqp { get { return 8; } }
        internal static int ReviewPCTCPError { get { return 9; } }
        internal static int AbnormalOldProduct { get { return 10; } }

        internal static int ROSTimeout { get { return 30; } }// 이미지 복사 RREQ 타임아웃
        internal static int DBError { get { return 90; } }// DB 예외 오류
        internal static int RPCTimeout { get { return 91; } }// 리뷰PC명으로 RP를 받지 못했을 때
        internal static int ROSServerException { get { return 99; } }// ROS 서버 메세지 처리 예외 오류
    }
}
