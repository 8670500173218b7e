/*
 * Handles a reviewer's answer to an inspection request. ACCEPT equal to "Y" from a sender with a
 * non-empty ID counts as acceptance, and anything else counts as refusal.
 * Engine.Instance.SystemType selects the flow. With 1, products are keyed by lot, tray and product
 * IDs; acceptance updates the product row and refusal re-dispatches through the registered S6F21
 * processor. Otherwise products are keyed by file name, image time, cell ID and UUID, and refusal
 * resets the cell state through Dispatcher. No reply is sent, and exceptions are only logged.
 */
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Logic.Processor.Message.NFF;
using System.Data.SqlClient;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class RREQ_R : ICommon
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
            // Read before the try block; only the exact string "Y" counts as acceptance.
            string lAccept = ExternalMethods.Parsing(pMessage, "ACCEPT");

            try
            {
                // 생존 시간 갱신
                pUser.Alive();

                if(Engine.Instance.SystemType == 1)
                {
                    string lLocID = ExternalMethods.Parsing(pMessage, "LOC_ID");
                    string lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
                    string lLotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
                    string lTrayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
                    string lProductID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");

                    // Acceptance also needs the sender to have a non-empty ID, and the whole raw
                    // message is passed to UpdateProduct.
                    if (lAccept == "Y" && pUser.ID.Length > 0)
                        Engine.Instance?.DBManagement?.Execute(Queries.UpdateProduct(this, lLotID, lTrayID, lProductID, pMessage));
                    else
                    {
                        Engine.Instance?.Logger?.WARN($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {pUser.ID} 의 검사요청 거부로 Re Dispatching...");
                        // The S6F21 processor is looked up in MsgProcessor and cast so its
                        // Dispatching can be called with a null first argument, the raw message
                        // and the refusing sender's IP.
                        if (Engine.Instance.MsgProcessor.TryGetValue("S6F21", out var lProcessor))
                        {
                            int lRes = ((S6F21)lProcessor).Dispatching(null, pMessage, pUser.IP);

                            // A result of 0 means the re-dispatch succeeded. Any other value goes
                            // out as END_CD in an S6F75 to the equipment's requestor, with empty
                            // review PC IP and reviewer ID.
                            if (lRes == 0)
                                Engine.Instance?.Logger?.INFO($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lEqpID} Re Dispatching 성공");
                            else
                            {
                                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lEqpID} Re Dispatching 실패");
                                // Requestors is keyed by EQP_ID; when it has no entry, the S6F75
                                // is not sent and the failure is only logged.
                                if (Engine.Instance.Requestors.TryGetValue(lEqpID, out var lClient))
                                    lClient?.Request(6, 75, lLocID, $"EQP_ID={lEqpID} PRODUCT_ID={lProductID} REVIEWPC_IP= REVIEWER_ID= " +
                                        $"END_CD={lRes} LOT_ID={lLotID} TRAY_ID={lTrayID}", Engine.Instance.S9F9_TimeoutInterval);
                                else
                                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lEqpID} 연결이 존재하지 않아 S6F75 송신 못함.");
                            }
                        }
                        else
                        {
                            // When S6F21 is not registered, the product first gets a history row
                            // with ErrorCodes.ROSServerException and then its current row is
                            // deleted, in that order.
                            Engine.Instance?.Logger?.ERROR($"말이 안되는데 S6F21 Class 획득 실패. S6F25, S6F75 처리 못함. Current 데이터 지움.");
                            Engine.Instance?.DBManagement?.Execute(Queries.InsertProductHist(this, lLotID, lTrayID, lProductID, string.Empty,
                                ErrorCodes.ROSServerException, string.Empty));
                            Engine.Instance?.DBManagement?.Execute(Queries.DeleteProduct(this, lLotID, lTrayID, lProductID, lEqpID));
                        }
                    }
                }
                else
                {
                    string lFileName = ExternalMethods.Parsing(pMessage, "J_FILE_NAME");
                    string lCreateTime = ExternalMethods.Parsing(pMessage, "IMG_CREATE_TIME");
                    string lCellID = ExternalMethods.Parsing(pMessage, "CELL_ID");
                    string lUUID = ExternalMethods.Parsing(pMessage, "UUID");

                    if (lAccept == "Y" && pUser.ID.Length > 0)
                    {
                        // Acceptance marks the sender as working only after the product row update
                        // has run without throwing.
                        Engine.Instance?.DBManagement?.Execute(Queries.UpdateProduct(this, lFileName, lCreateTime, lCellID, lUUID));
                        pUser.isWorking = true;
                    }
                    else
                    {
                        // NULL로 변경
                        if (Dispatcher.Instance.RestoreState(pUser, lFileName, lCreateTime, lCellID, lUUID) <= 0)
                            Engine.Instance.Logger.WARN($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {pUser.ID} 의 검사요청 거부로 {lCellID} 상태 null 처리 실패.");
                        else
                            Engine.Instance.Logger.WARN($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {pUser.ID} 의 검사요청 거부로 {lCellID} 상태 null 처리 완료.");

                        // After a refusal, a RestoreState result of zero or less only logs a
                        // warning. The sender is still marked working unless JOB_PROC is exactly
                        // "0".
                        if (ExternalMethods.Parsing(pMessage, "JOB_PROC") != "0")
                            pUser.isWorking = true;
                    }
                }
            }
            catch (SqlException ex)
            {
                // Errors are only logged; no path in this method answers the sender.
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
        }
        #endregion

    }
}
