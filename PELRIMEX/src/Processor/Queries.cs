/*
 * SQL run at startup: reads the server log level, resets review PC, equipment and user state to
 * 'N', and looks up a review PC's id by IP.
 */
namespace PELRIMEX.Processor
{
    /// <summary>
    /// 메인 프로그램이 기동할 때 쓰는 쿼리.
    /// </summary>
    internal static class Queries
    {
        internal const string LogLevel = "select value_i from tb_enviroment where code1 = 'SERVER' and code2 = 'LOG_LEVEL' ";
        internal const string InitReviewPCState = "update tb_review_pc set state = 'N' ";
        internal const string InitEqpState = "update tb_eqp_list set state = 'N' ";
        internal const string InitUserState = "update tb_user set state = 'N' ";
        internal const string ReviewPCName = "select id from tb_review_pc where review_pc_ip = @review_pc_ip ";
    }
}
