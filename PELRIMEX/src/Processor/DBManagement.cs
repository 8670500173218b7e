namespace PELRIMEX.Processor
{
    /// <summary>
    /// 응용 프로그램이 함께 쓰는 DB 엔진 (싱글턴).
    /// </summary>
    internal class DBManagement : DOBS.Framework.DB.MSSQL.Engine
    {
        internal static DBManagement Instance { get; } = new DBManagement();
    }
}
