/*
 * Sets or clears the hold state on an image's current product row, unless the work for that file,
 * equipment and FLAG is already reported or waiting to be reported. A SelectCompleteWork lookup
 * picks the path: empty or "0" allows the update, while "Y" or any other value refuses it with
 * RTN_CD=1. The refusal text is Korean when the current culture is ko-KR and English otherwise.
 * Every HOLD_R reply echoes the request text from its sixth character up to " TIME=", and errors
 * also answer with RTN_CD=1.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class HOLD : ICommon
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
            // Found before the try block so the catch replies can echo the same slice; it marks
            // where the echoed part of the request ends.
            var index = pMessage.IndexOf(" TIME=");

            try
            {
                // 생존 시간 갱신
                pUser.Alive();

                string  lFileName = ExternalMethods.Parsing(pMessage, "J_FILE_NAME"),
                        lTime = ExternalMethods.Parsing(pMessage, "IMG_CREATE_TIME"),
                        lCellID = ExternalMethods.Parsing(pMessage, "CELL_ID"),
                        lUUID = ExternalMethods.Parsing(pMessage, "UUID");

                string  lIsSet = ExternalMethods.Parsing(pMessage, "IS_SET"),
                        lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID"),
                        lFlag = ExternalMethods.Parsing(pMessage, "FLAG");

                // 완료 여부 조회
                var lDone = Engine.Instance.DBManagement.GetValue(Queries.SelectCompleteWork(this, lFileName, lEqpID, lFlag), 0);

                // An empty value (no row) or "0" means the work is not complete. IS_SET "1" writes
                // state H, and any other value writes E.
                if (lDone.Length <= 0 || lDone == "0")
                {
                    Engine.Instance.DBManagement.Execute(
                        Queries.UpdateCurProduct(this, lFileName, lTime, lCellID, lUUID, lIsSet == "1" ? "H" : "E"));

                    // The range skips the first five characters; for example, "HOLD TRNX_ID=7
                    // TIME=..." has index 14, so the echo is "TRNX_ID=7".
                    pUser.Response($"HOLD_R " +
                                   $"{pMessage[5..index]} " +
                                   $"RTN_CD=0 ERR_DESC=[]");
                }
                else
                {
                    // Any non-empty value other than "0" and "Y" is treated as waiting to be
                    // reported.
                    if (lDone != "Y")
                    {
                        // The culture name is lowercased before the comparison, so ko-KR matches.
                        if (CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                        {
                            pUser.Response($"HOLD_R " +
                                           $"{pMessage[5..index]} " +
                                           $"RTN_CD=1 ERR_DESC=[SPC+로 보고 대기중이라 보류 설정을 할 수 없습니다.]");
                        }
                        else
                        {
                            pUser.Response($"HOLD_R " +
                                           $"{pMessage[5..index]} " +
                                           $"RTN_CD=1 ERR_DESC=[SPC+ report waiting, so hold setting is not possible.]");
                        }
                    }
                    else
                    {
                        if (CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                        {
                            pUser.Response($"HOLD_R " +
                                           $"{pMessage[5..index]} " +
                                           $"RTN_CD=1 ERR_DESC=[SPC+로 보고 완료하여 보류 설정을 할 수 없습니다.]");
                        }
                        else
                        {
                            pUser.Response($"HOLD_R " +
                                           $"{pMessage[5..index]} " +
                                           $"RTN_CD=1 ERR_DESC=[Report completed at SPC+. HOLD cannot be set.]");
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                // Database errors use the same RTN_CD=1 as refusals, with the exception message as
                // ERR_DESC.
                pUser.Response($"HOLD_R {pMessage[5..index]} RTN_CD=1 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"HOLD_R {pMessage[5..index]} RTN_CD=1 ERR_DESC=[{ex.Message}]");
            }
        }
        #endregion

        #region << Public Methods >>

        public void Processing2(Common pUser, string pMessage)
        {
        }

        #endregion
    }
}
