/*
 * Handles an inspection request from equipment. Processing rejects it with ACK_CD=1 when the
 * connection's ROS_MODE is off, when required fields are missing or when EQP_ID differs from the
 * connection's ID. Otherwise Dispatching validates the message, looks up the FTP address, deletes
 * the stored product row and hands off to Dispatcher.Instance.DispatchingLock. A positive result
 * is followed by a Request(6, 75, ...) carrying the code as END_CD. Exceptions lead to the same
 * reply and request with DBError or ROSServerException, and lResMsgSnd keeps the reply from being
 * sent twice.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    internal class S6F21 : ICommon, IDisposable
    {
        private bool disposedValue;

        public S6F21()
        {
        }

        /// <summary>
        /// Holds no resources: only the flag changes, so repeated Dispose calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns an ErrorCodes value or the result of DispatchingLock. With a null pEqpUser,
        /// every message check is skipped and only the FTP lookup, deletion and dispatch run.
        /// pSkipIP is passed through unchanged.
        /// </summary>
        internal int Dispatching(Common pEqpUser, string pMessage, string pSkipIP = "")
        {
            string lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
            string lLotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
            string lTrayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
            string lProductID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");

            if (pEqpUser != null)
            {
                // A non-empty result names equipment that is already inspecting this
                // lot/tray/product, and the request is refused with IsRunOtherEqp.
                string lIsInspectEqp = Engine.Instance.DBManagement.GetValue(Queries.IsInspect(this, lLotID, lTrayID, lProductID));
                if (lIsInspectEqp.Length > 0)
                {
                    Engine.Instance.Logger.ERROR(lProductID + " Product는 " + lIsInspectEqp + " 에서 이미 검사요청하여 진행중.");
                    return ErrorCodes.IsRunOtherEqp;
                }

                int lCatCount = ExternalMethods.Int32(ExternalMethods.Parsing(pMessage, "CAT_LIST"));
                if (lCatCount <= 0)
                {
                    Engine.Instance.Logger.ERROR(pEqpUser.ID + " 에서 수신된 S6F21 메시지에 CAT_LIST 값이 0 이하. Dispatching 불가.");
                    return ErrorCodes.MessageError;
                }

                for (int i = 1; i <= lCatCount; i++)
                {
                    // The leading space means the key must follow another item rather than start
                    // the message. For example, CAT_LIST=2 requires both " CAT[1]=" and "
                    // CAT[2]=". Only their presence is checked, not their values.
                    if (!pMessage.Contains($" CAT[{i}]="))
                    {
                        Engine.Instance.Logger.ERROR($"{pEqpUser.ID} 에서 수신된 S6F21 메시지에 CAT[{i}] 아이템 없음. Dispatching 불가.");
                        return ErrorCodes.MessageError;
                    }
                }

                int lImgCount = ExternalMethods.Int32(ExternalMethods.Parsing(pMessage, "IMG_LIST"));
                if (lImgCount <= 0)
                {
                    Engine.Instance.Logger.ERROR(pEqpUser.ID + " 에서 수신된 S6F21 메시지에 IMG_LIST 값이 0 이하. Dispatching 불가.");
                    return ErrorCodes.MessageError;
                }

                for (int i = 1; i <= lImgCount; i++)
                {
                    if (!pMessage.Contains($" IMG[{i}]="))
                    {
                        Engine.Instance.Logger.ERROR($"{pEqpUser.ID} 에서 수신된 S6F21 메시지에 IMG[{i}] 아이템 없음. Dispatching 불가.");
                        return ErrorCodes.MessageError;
                    }
                }

                int lGoodImgCount = 0;
                for (int i = 1; i <= lImgCount; i++)
                {
                    // An empty IMG value is skipped without error, so it neither counts nor fails.
                    string lMsgData = ExternalMethods.Parsing(pMessage, $"IMG[{i}]");
                    if (lMsgData.Length > 0)
                    {
                        string[] lArrMsgData = lMsgData.Split(',');
                        if (lArrMsgData.Length < 2)
                        {
                            Engine.Instance.Logger.ERROR(pEqpUser.ID + " 에서 수신된 S6F21 메시지에 IMG 아이템 값 이상. Dispatching 불가.");
                            return ErrorCodes.MessageError;
                        }

                        string lValue = lArrMsgData[0].Trim();
                        // Images in other categories are ignored rather than rejected.
                        // "CAT_NAME:TOP,FILE:a.jpg" counts, "CAT_NAME:TOP,FILE:" returns
                        // MessageError, and "CAT_NAME:X,FILE:b.jpg" is skipped.
                        if (lValue == "CAT_NAME:SIDE1" || lValue == "CAT_NAME:SIDE2" || lValue == "CAT_NAME:TOP" || lValue == "CAT_NAME:BOTTOM")
                        {
                            // An image without "FILE:" still counts as good; only the text after
                            // the first "FILE:" is checked.
                            if (lMsgData.Contains("FILE:"))
                            {
                                int lReadFrom = lMsgData.IndexOf("FILE:") + 5;
                                if (lMsgData.Substring(lReadFrom, lMsgData.Length - lReadFrom).Length <= 0)
                                {
                                    Engine.Instance.Logger.ERROR(pEqpUser.ID + " 에서 수신된 S6F21 메시지에 IMG 의 FILE DATA 없음. Dispatching 불가.");
                                    return ErrorCodes.MessageError;
                                }
                            }
                            lGoodImgCount++;
                        }
                    }
                }

                if (lGoodImgCount <= 0)
                {
                    Engine.Instance.Logger.ERROR(pEqpUser.ID + " 에서 수신된 S6F21 메시지에 정상적인 IMG DATA 없음. Dispatching 불가.");
                    return ErrorCodes.MessageError;
                }
            }

            string lFtpAddr = Engine.Instance.DBManagement.GetValue(Queries.SelectFtpAddr(this, lEqpID));
            if (lFtpAddr.Length <= 0)
            {
                if (pEqpUser != null)
                {
                    Engine.Instance.Logger.ERROR($"[{pEqpUser.Type}][{pEqpUser.IP}:{pEqpUser.Port}] '{lEqpID}' 설비정보에 FTP 주소가 없음. Dispatching 불가.");
                }
                else
                {
                    Engine.Instance.Logger.ERROR($"'{lEqpID}' 설비정보에 FTP 주소가 없음. Dispatching 불가.");
                }
                return ErrorCodes.NotFoundFTPAddress;
            }

            // Clears any stored row for this product before dispatching; this also runs when
            // pEqpUser is null.
            Engine.Instance?.DBManagement?.Execute(Queries.DeleteProduct(this, lLotID, lTrayID, lProductID, lEqpID));

            return Dispatcher.Instance.DispatchingLock(pEqpUser, lFtpAddr, pMessage, pSkipIP);
        }

        public void Processing(Common pUser, string pMessage)
        {
            string lLocID = ExternalMethods.Parsing(pMessage, "LOC_ID");
            string lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
            string lModel = ExternalMethods.Parsing(pMessage, "MODEL");
            string lLotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
            string lTrayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
            string lProductID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");
            // Every reply reuses the message body from after the first 10 characters up to "
            // TIME=". For example, "MSG=S6F21 LOC_ID=L1 ... TIME=..." gives "LOC_ID=L1 ...".
            int lEndIndex = pMessage.IndexOf(" TIME=");
            // Set once S6F22 has been sent, so the catch blocks do not send a second reply.
            bool lResMsgSnd = false;
            try
            {
                pUser?.Alive();
                // S1F5 sets ROS_MODE, so a connection that has not reported "ON" gets ACK_CD=1
                // here.
                if (!pUser.ROS_MODE)
                {
                    Engine.Instance.Logger.WARN($"{pUser.ID} 에서 S6F21을 수신했으나 현재 RSO_MODE=OFF 상태여서 SKip 처리");
                    pUser?.Response("MSG=S6F22 " + pMessage.Substring(10, lEndIndex - 10) + " ACK_CD=1");
                    return;
                }
                if (lEqpID.Length <= 0 || lModel.Length <= 0 || lProductID.Length <= 0)
                {
                    Engine.Instance.Logger.ERROR($"{pUser.ID} 에서 S6F21을 수신메시지에 필수항목 누락. Skip 처리");
                    pUser?.Response("MSG=S6F22 " + pMessage.Substring(10, lEndIndex - 10) + " ACK_CD=1");
                    return;
                }
                // Compares against the ID bound by S1F1, so a connection cannot submit work under
                // another equipment's ID.
                if (pUser.ID != lEqpID)
                {
                    Engine.Instance.Logger.ERROR($"{pUser.ID} 에서 S6F21을 수신메시지의 EQP_ID값과 틀림. Skip 처리");
                    pUser?.Response("MSG=S6F22 " + pMessage.Substring(10, lEndIndex - 10) + " ACK_CD=1");
                    return;
                }

                int lRet = Dispatching(pUser, pMessage);
                // Positive results are reduced to ACK_CD=1, while zero or negative values are sent
                // as they are. For example, lRet 5 gives ACK_CD=1 and then END_CD=5; lRet 0 gives
                // ACK_CD=0 and no follow-up request.
                pUser?.Response($"MSG=S6F22 {pMessage.Substring(10, lEndIndex - 10)} ACK_CD={(lRet > 0 ? 1 : lRet)}");
                lResMsgSnd = true;
                if (lRet > 0)
                {
                    Thread.Sleep(100);
                    pUser?.Request(6, 75, lLocID, $"EQP_ID={lEqpID} PRODUCT_ID={lProductID} REVIEWPC_NAME= REVIEWPC_IP= REVIEWER_ID= " +
                        $"END_CD={lRet}", Engine.Instance.S9F9_TimeoutInterval);
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                if (!lResMsgSnd)
                {
                    pUser?.Response("MSG=S6F22 " + pMessage.Substring(10, lEndIndex - 10) + " ACK_CD=1");
                    Thread.Sleep(100);
                }
                // The follow-up is sent even if the reply had already gone out, and it reports
                // DBError as END_CD.
                pUser?.Request(6, 75, lLocID, $"EQP_ID={lEqpID} PRODUCT_ID={lProductID} REVIEWPC_NAME= REVIEWPC_IP= REVIEWER_ID= " +
                       $"END_CD={ErrorCodes.DBError}", Engine.Instance.S9F9_TimeoutInterval);
            }
            catch (Exception lExp)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lExp.Message}");
                try
                {
                    // The history insert is best effort: its own failure is swallowed, so the
                    // reply and follow-up below still go out.
                    Engine.Instance?.DBManagement?.Execute(Queries.InsertProductHist(this, lModel, lLotID, lTrayID, lProductID,
                    string.Empty, ErrorCodes.ROSServerException, lEqpID, pMessage));
                }
                catch
                {
                }
                if (!lResMsgSnd)
                {
                    pUser?.Response("MSG=S6F22 " + pMessage.Substring(10, lEndIndex - 10) + " ACK_CD=1");
                    Thread.Sleep(100);
                }
                pUser?.Request(6, 75, lLocID, $"EQP_ID={lEqpID} PRODUCT_ID={lProductID} REVIEWPC_NAME= REVIEWPC_IP= REVIEWER_ID= " +
                        $"END_CD={ErrorCodes.ROSServerException}", Engine.Instance.S9F9_TimeoutInterval);
            }
        }
    }
}
