/*
 * Stores a review PC's settings keyed by the sender's IP. The LIMIT_TIME and SHORTCUT_KEY rows are
 * deleted and then re-inserted from comma-separated lists. When SOUND_NAME is non-empty, the SOUND
 * row is replaced with that name and the bytes decoded from SOUND_DATA. Each step is a separate
 * Execute call, and each delete runs before its insert. An RVIF_R reply reports RTN_CD 0, or 2 for
 * a SqlException and 3 for other errors.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System.Data.SqlClient;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class RVIF : ICommon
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

                string lQry = string.Empty;

                string  lLimitTime = ExternalMethods.Parsing(pMessage, "LIMIT_TIME"),
                        lShortkey = ExternalMethods.Parsing(pMessage, "SHORTCUT_KEY"),
                        lSoundName = ExternalMethods.Parsing(pMessage, "SOUND_NAME");

                // The keys are passed as one quoted, comma-separated fragment, so a single delete
                // clears both settings.
                lQry = Queries.DeleteBasisInfo(this, pUser.IP, "'LIMIT_TIME', 'SHORTCUT_KEY'");
                Engine.Instance.DBManagement.Execute(lQry);

                // Split always yields at least one element, so an empty field arrives as an array
                // holding one empty string.
                lQry = Queries.InsertBasisInfo(this, pUser.IP, lLimitTime.Split(','), lShortkey.Split(','));
                Engine.Instance.DBManagement.Execute(lQry);

                if(lSoundName.Length > 0)
                {
                    lQry = Queries.DeleteBasisInfo(this, pUser.IP, "'SOUND'");
                    Engine.Instance.DBManagement.Execute(lQry);

                    var lRawData = ExternalMethods.Parsing(pMessage, "SOUND_DATA");
                    var lSoundData = new List<byte>();

                    // SOUND_DATA is hex text read two characters per byte, so "0AFF" becomes bytes
                    // 10 and 255. An odd length makes Substring throw and a non-hex pair makes
                    // Convert throw; both end in the RTN_CD=3 reply after the SOUND row is already
                    // deleted.
                    for (int i = 0; i < lRawData.Length; i += 2)
                        lSoundData.Add(Convert.ToByte(lRawData.Substring(i, 2), 16));

                    // Only the first 50 characters of the name are stored.
                    if (lSoundName.Length > 50)
                        lSoundName = lSoundName.Substring(0, 50);

                    lQry = Queries.InsertBasisInfoSound(this, pUser.IP, lSoundName);
                    // The sound bytes are passed to Execute separately from the query text rather
                    // than inside it.
                    Engine.Instance.DBManagement.Execute(lQry, 1, lSoundData.ToArray());
                    lSoundData = null;
                }


                pUser.Response($"RVIF_R RTN_CD=0 TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")}");
            }
            catch (SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"RVIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"RVIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
        #endregion

    }
}
