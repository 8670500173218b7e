/*
 * Answers a file-list request with XML listing every file under UpdatePath and its subfolders.
 * Each entry gives the file's size in bytes, its last write time and its path relative to
 * UpdatePath. When the folder does not exist, an empty Config element is sent. The message text is
 * not read, and an exception is only logged, so in that case the sender gets no reply.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System.IO;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class FLST : ICommon
    {
        #region << IDisposable Implementation >>

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                #region Releasing Managed Object

                if (disposing)
                {
                }

                #endregion Releasing Managed Object

                #region Release Unmanaged

                #endregion Release Unmanaged

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion << IDisposable Implementation >>

        #region << Interfaces >>
        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                // 생존 시간 갱신
                pUser.Alive();

                if (Directory.Exists(UpdatePath))
                {
                    // Removing UpdatePath and then the first character drops the leading
                    // separator; for example, UpdatePath C:\Upd and file C:\Upd\bin\a.dll give
                    // bin\a.dll. The date is formatted with the current culture.
                    var FileList = from _f in Directory.GetFiles(UpdatePath, "*", SearchOption.AllDirectories)
                                   select $"<File Length=\"{new FileInfo(_f).Length}\" Date=\"{File.GetLastWriteTime(_f)}\">" +
                                   $"{_f.Replace(UpdatePath, string.Empty)[1..]}</File>";

                    pUser.Send($"<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>{string.Join("", FileList)}</Config>");
                }
                else
                {
                    pUser.Send($"<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config />");
                }
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Static, so every instance shares it. It stays empty until set, and Directory.Exists
        /// returns false for an empty string, so the empty Config is sent.
        /// </summary>
        internal static string UpdatePath { get; set; } = string.Empty;
    }
}
