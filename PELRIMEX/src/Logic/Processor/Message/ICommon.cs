using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message
{
    /// <summary>
    /// 메세지 하나를 처리하는 클래스의 형식. Engine.Init 이 클래스 이름으로 등록합니다.
    /// </summary>
    internal interface ICommon
    {
        void Processing(Common pUser, string pMessage);
    }
}
