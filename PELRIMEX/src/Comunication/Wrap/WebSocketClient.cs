namespace PELRIMEX.Comunication.Wrap
{
    /// <summary>
    /// WebSocket 연결. Engine.Davinci 가 이 형식을 가리킵니다.
    /// </summary>
    internal class WebSocketClient
    {
    }
}
