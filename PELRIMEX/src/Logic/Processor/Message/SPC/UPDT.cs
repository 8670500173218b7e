/*
 * Sends a requested update file to the client, but only when the FILE name resolves to a path
 * inside FLST.UpdatePath. No RTN_CD reply is sent: a rejected name or an exception is only logged.
 */
using PELRIMEX.Comunication.Wrap;
using System;
using System.IO;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class UPDT : ICommon, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue;

        public UPDT()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // 삭제할 수 있는 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 Dispose(bool disposing)에 정리 코드를 입력하세요.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                pUser.Alive();
                string file = ExternalMethods.Parsing(pMessage, "FILE");
                // A null result means the name resolved outside the update folder or named the
                // folder itself.
                string path = ResolveUpdateFile(FLST.UpdatePath, file);
                if (path == null)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] Invalid update file name - {file}");
                    return;
                }
                pUser.SendFile(path);
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
        }

        private static string ResolveUpdateFile(string basePath, string file)
        {
            string root = Path.GetFullPath(basePath + "\\");
            if (!Path.EndsInDirectorySeparator(root))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(basePath + "\\" + file);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length)
            {
                return null;
            }
            return full;
        }
    }
}
