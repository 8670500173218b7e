/*
 * Many helpers let a worker thread read or change a Windows Forms control: when InvokeRequired
 * they run the work through a blocking Invoke on the control's UI thread, otherwise directly, so
 * the caller sees the same result either way. The others parse strings (four ASCII hex digits,
 * numbers with a zero fallback, key=value fields), run a cancellable repeating background task,
 * prune dated backup folders and decode Base64 text. The methods share no state and can be called
 * in any order.
 */
using System;
using System.Windows.Forms;

namespace PELRIMEX
{
    /// <summary>스레드간 간섭으로 튕기는 문제 해결</summary>
    internal static class ExternalMethods
    {
        /// <summary>
        /// Reads bytes pStart to pStart+3 as ASCII hex, most significant first; if fewer bytes
        /// remain, indexing throws.
        /// </summary>
        public static short HexToInt16(this byte[] pBytes, int pStart)
        {
            short iResult = 0;
            for (int i = pStart; i < pStart + 4; i++)
            {
                // A byte that is not 0-9, A-F or a-f adds nothing and counts as digit 0.
                if (pBytes[i] >= 0x30 && pBytes[i] <= 0x39)
                    iResult += (short)(pBytes[i] - 0x30);
                else if (pBytes[i] >= 0x41 && pBytes[i] <= 0x46)
                    iResult += (short)(pBytes[i] - 0x41 + 10);
                else if (pBytes[i] >= 0x61 && pBytes[i] <= 0x66)
                    iResult += (short)(pBytes[i] - 0x61 + 10);
                // Shifting after every digit but the last gives place value: "1A2F" goes 1, 16,
                // 26, 416, 418, 6688, 6703. Above 0x7FFF the short wraps in the default unchecked
                // context, so "FFFF" gives -1.
                if (i < pStart + 3)
                    iResult *= 16;
            }
            return iResult;
        }
        /// <summary>
        /// DoubleBuffered and ResizeRedraw are protected, so reflection sets them from outside the
        /// control's class; a property that is not found is skipped and any exception is swallowed.
        /// </summary>
        public static void DoubleBuffered(this Control pCtrl, bool pValue)
        {
            try
            {
                try
                {
                    typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(pCtrl, pValue, null);
                    typeof(Control).GetProperty("ResizeRedraw", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(pCtrl, pValue, null);
                }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Invoke blocks the caller until the UI thread has run Invalidate; any exception is
        /// ignored.
        /// </summary>
        public static void InvokeInvalidate(this Control pCtrl)
        {
            try
            {
                try
                {
                    if (pCtrl.InvokeRequired)
                    {
                        pCtrl.Invoke(new Action(() => { pCtrl.Invalidate(); }));
                    }
                    else
                    {
                        pCtrl.Invalidate();
                    }
                }
                catch { }
            }
            catch (Exception) { }
        }
        public static void InvokeInvalidate(this Control pCtrl, System.Drawing.Rectangle pRect)
        {
            try
            {
                try
                {
                    if (pCtrl.InvokeRequired)
                    {
                        pCtrl.Invoke(new Action(() => { pCtrl.Invalidate(pRect); }));
                    }
                    else
                    {
                        pCtrl.Invalidate(pRect);
                    }
                }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Because Invoke waits for the lambda to finish, the captured result is set before it is
        /// returned; the getters below use the same pattern.
        /// </summary>
        public static bool IsHide(this Control pCtrl)
        {
            bool result = false;
            if (pCtrl.InvokeRequired)
            {
                pCtrl.Invoke(new Action(() => { result = !pCtrl.Visible; }));
            }
            else
            {
                result = !pCtrl.Visible;
            }
            return result;
        }
        public static string SelectedNodeName(this TreeView pCtrl)
        {
            string result = string.Empty;
            if (pCtrl.InvokeRequired)
            {
                pCtrl.Invoke(new Action(() => { result = pCtrl.SelectedNode?.Name ?? string.Empty; }));
            }
            else
            {
                result = pCtrl.SelectedNode?.Name ?? string.Empty;
            }
            return result;
        }
        /// <summary>
        /// A root node has level 0; -1 means no node is selected.
        /// </summary>
        public static int SelectedNodeLevel(this TreeView pCtrl)
        {
            int result = -1;
            if (pCtrl.InvokeRequired)
            {
                pCtrl.Invoke(new Action(() => { result = pCtrl.SelectedNode?.Level ?? -1; }));
            }
            else
            {
                result = pCtrl.SelectedNode?.Level ?? -1;
            }
            return result;
        }
        /// <summary>
        /// Unlike InvokeInvalidate, this method and SetBackColor let exceptions reach the caller.
        /// </summary>
        public static void SetText(this Control pCtrl, string pText)
        {
            if (pCtrl.InvokeRequired)
            {
                pCtrl.Invoke(new Action(() => { pCtrl.Text = pText; pCtrl.Invalidate(); }));
            }
            else
            {
                pCtrl.Text = pText;
                pCtrl.Invalidate();
            }
        }
        public static void SetBackColor(this Control pCtrl, System.Drawing.Color pColor)
        {
            if (pCtrl.InvokeRequired)
            {
                pCtrl.Invoke(new Action(() => { pCtrl.BackColor = pColor; pCtrl.Invalidate(); }));
            }
            else
            {
                pCtrl.BackColor = pColor;
                pCtrl.Invalidate();
            }
        }
        /// <summary>
        /// Returns only after the user closes the box; if showing it fails, the exception is
        /// dropped and DialogResult.OK comes back.
        /// </summary>
        public static DialogResult ShowMessageBox(this Form pCtrl, string pText, string pCaption, MessageBoxButtons pMessageBoxButtons = MessageBoxButtons.OK, MessageBoxIcon pMessageBoxIcon = MessageBoxIcon.Hand, MessageBoxDefaultButton pMessageBoxDefaultButton = MessageBoxDefaultButton.Button1)
        {
            DialogResult result = DialogResult.OK;
            try
            {
                if (pCtrl.InvokeRequired)
                {
                    pCtrl.Invoke((MethodInvoker)delegate
                    {
                        result = MessageBox.Show(pCtrl, pText, pCaption, pMessageBoxButtons, pMessageBoxIcon, pMessageBoxDefaultButton);
                    });
                }
                else
                {
                    result = MessageBox.Show(pCtrl, pText, pCaption, pMessageBoxButtons, pMessageBoxIcon, pMessageBoxDefaultButton);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// TryParse leaves 0 on failure, so null, empty, non-numeric or overflowing text gives 0:
        /// "42" gives 42, "4x" gives 0.
        /// </summary>
        public static int Int32(this string pValue)
        {
            int result = 0;
            int.TryParse(pValue ?? "0", out result);
            return result;
        }
        public static long Long(this string pValue)
        {
            long result = 0;
            long.TryParse(pValue ?? "0", out result);
            return result;
        }
        /// <summary>
        /// A value starting with '[' runs to the next ']' and may hold spaces, otherwise it runs to
        /// the next space or the end; for "A=[x y] B=7", key A gives "x y" and key B gives "7". A
        /// missing key or a missing ']' gives an empty string.
        /// </summary>
        public static string Parsing(this string pSrc, string pKey)
        {
            int pos, end;
            pos = pSrc.IndexOf($"{pKey}=");
            if (pos < 0)
                return string.Empty;
            pos += $"{pKey}=".Length;
            // The bounds check covers a key= at the very end of pSrc; IndexOf from that end finds
            // no space, so the value comes back empty.
            end = (pos < pSrc.Length && pSrc[pos] == '[') ? pos : -1;
            if (end >= 0)
            {
                end++;
                pos = end;
                end = pSrc.IndexOf("]", end);
                if (end < 0)
                    return string.Empty;
                return pSrc.Substring(pos, end - pos);
            }
            end = pSrc.IndexOf(" ", pos);
            if (end < 0)
            {
                return pSrc.Substring(pos, pSrc.Length  - pos);
            }
            return pSrc.Substring(pos, end - pos);
        }

        /// <summary>
        /// 취소 요청이 없었으면 true. 취소된 원본은 새로 만들어야 합니다.
        /// </summary>
        public static bool TryReset(this System.Threading.CancellationTokenSource pSource)
        {
            // Reads the state only; pSource is left unchanged.
            return !pSource.IsCancellationRequested;
        }
        /// <summary>
        /// pWork 를 끝날 때마다 pCycle() ms 쉬며 반복하는 백그라운드 작업을 시작합니다. 돌려준 원본을 취소하면 멈춥니다.
        /// </summary>
        public static System.Threading.CancellationTokenSource Repeat(Action<System.Threading.CancellationToken> pWork, Func<long> pCycle)
        {
            var cancel = new System.Threading.CancellationTokenSource();
            var token = cancel.Token;
            // Cancellation is checked only between passes, so pWork must watch the token itself to
            // stop sooner; an exception from pWork ends the loop without reaching the caller,
            // since the task is not returned.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    pWork(token);
                    // pCycle is read on each pass and held to at least 1 ms; waiting on the
                    // token's handle lets Cancel end the pause at once.
                    token.WaitHandle.WaitOne((int)Math.Max(1, pCycle()));
                }
            });
            return cancel;
        }
        /// <summary>
        /// pFolder 안의 날짜 (yyyyMMdd) 이름 폴더 중 pDays 일보다 오래된 것을 지웁니다. (백업 보관)
        /// </summary>
        public static void DeleteOldFolders(string pFolder, long pDays)
        {
            if (!System.IO.Directory.Exists(pFolder))
                return;
            foreach (string folder in System.IO.Directory.GetDirectories(pFolder))
            {
                // Names that are not exactly a yyyyMMdd date are skipped. The test is strict: with
                // pDays 30, a folder from 30 days ago stays and one from 31 days ago is deleted
                // with its contents.
                if (DateTime.TryParseExact(System.IO.Path.GetFileName(folder), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime day)
                    && day < DateTime.Today.AddDays(-pDays))
                    System.IO.Directory.Delete(folder, true);
            }
        }
        /// <summary>
        /// Base64 (UTF-8) 로 전달된 값을 원래 문자열로 되돌립니다. (USER_PW)
        /// </summary>
        public static string Decrypt(string pValue)
        {
            // Invalid Base64 throws FormatException, and null throws ArgumentNullException.
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(pValue));
        }
    }
}
