/*
 * Polls a share folder for success_<name>.txt markers. For each marker it loads the matching
 * <name>.json array into a DataTable, bulk-inserts it, updates the inspection equipment lists for
 * each equipment group and writes an OK or NG history row. Both files then move to a Backup folder
 * for the current day, replacing any files with the same names, so the marker is not found again
 * on the next pass whether or not the import succeeded. After each pass the Backup folder is
 * handed to DeleteOldFolders with BackupDay.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// 공유 폴더의 비전 결과 파일 (JSON, 완료 표시 success_&lt;이름&gt;.txt) 을 tb_cur_product 로 가져옵니다.
    /// </summary>
    internal class DavinciManagement
    {
        internal static DavinciManagement Instance { get; } = new DavinciManagement();

        internal string ShareFolder { get; set; } = string.Empty;
        internal int AddDays { get; set; }
        /// <summary>확인 주기 (ms)</summary>
        internal long CheckCycle { get; set; } = 1000;
        /// <summary>백업 폴더 보관 일수</summary>
        internal long BackupDay { get; set; } = 30;

        private CancellationTokenSource mCancel;

        internal void Start() => mCancel = ExternalMethods.Repeat(_token =>
        {
            try
            {
                if (Directory.Exists(ShareFolder))
                {
                    foreach (string marker in Directory.GetFiles(ShareFolder, "success_*.txt"))
                        Import(marker);
                    ExternalMethods.DeleteOldFolders(Path.Combine(ShareFolder, "Backup"), BackupDay);
                }
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"Davinci 파일 확인 실패 - {ex.Message}");
            }
        }, () => CheckCycle);

        internal void Stop() => mCancel?.Cancel();

        /// <summary>
        /// 완료 표시가 있는 파일 하나를 가져와 이력을 남기고, 파일은 날짜별 백업 폴더로 옮깁니다.
        /// 읽을 수 없는 파일은 NG 이력과 함께 옮겨져 다시 시도하지 않습니다.
        /// </summary>
        private void Import(string pMarker)
        {
            // Example: success_A_B_12_x_y.txt maps to A_B_12_x_y.json in the share folder.
            string file = Path.Combine(ShareFolder, Path.GetFileNameWithoutExtension(pMarker).Substring("success_".Length) + ".json");
            string name = Path.GetFileName(file);
            string recvTime = File.GetLastWriteTime(pMarker).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string[] parts = Path.GetFileNameWithoutExtension(name).Split('_');
            // The image count is the third part from the end of the underscore-split name, which
            // is 12 in A_B_12_x_y. Names with fewer than three parts get 0.
            int imgCount = parts.Length >= 3 ? ExternalMethods.Int32(parts[parts.Length - 3]) : 0;
            int received = 0;
            try
            {
                using (DataTable table = new DataTable("tb_cur_product"))
                {
                    table.Columns.Add("j_file_name");
                    // Columns are added as fields appear. Records with different keys widen the
                    // table, and fields a record lacks stay DBNull.
                    table.Columns.Add("insert_time", typeof(DateTime));
                    foreach (JObject record in JArray.Parse(File.ReadAllText(file)).Children<JObject>())
                    {
                        DataRow row = table.NewRow();
                        row["j_file_name"] = name;
                        row["insert_time"] = DateTime.Now;
                        foreach (JProperty field in record.Properties())
                        {
                            if (!table.Columns.Contains(field.Name))
                                table.Columns.Add(field.Name);
                            // Every JSON value is stored in its text form.
                            row[field.Name] = field.Value.ToString();
                        }
                        table.Rows.Add(row);
                    }
                    received = table.Rows.Count;
                    if (received > 0)
                    {
                        Engine.Instance.DBManagement.Bulk(table);
                        // Rows are grouped by their INSP_EQP_ID and INSP_EQP_NM values. If those
                        // columns are absent, the exception comes after Bulk has run and leads to
                        // an NG history row.
                        foreach (var eqp in table.Select().GroupBy(_r => (Eqp: _r["INSP_EQP_ID"].ToString(), Name: _r["INSP_EQP_NM"].ToString())))
                        {
                            // Names have their single quotes doubled before they go into the query
                            // text.
                            Engine.Instance.DBManagement.Execute(Queries.UpdateInspEqpList(this, eqp.Key.Eqp, eqp.Key.Name.Replace("'", "''")), 3);
                            Engine.Instance.DBManagement.Execute(Queries.InsertInspEqpList(this, name, eqp.Key.Name.Replace("'", "''")), 3);
                        }
                    }
                }
                // The history row pairs the number of records received with the image count taken
                // from the file name.
                Engine.Instance.DBManagement.Execute(Queries.InsertDavinciHist(this, recvTime, name, received, imgCount, "OK"), 3);
                Engine.Instance.Logger.INFO($"{name} {received}/{imgCount} 건 가져옴.");
            }
            catch (Exception ex)
            {
                Engine.Instance.Logger.ERROR($"{name} 가져오기 실패 - {ex.Message}");
                // received is set only after parsing completes, so an NG row shows 0 when parsing
                // failed and the full count when a later step failed.
                Engine.Instance.DBManagement.Execute(Queries.InsertDavinciHist(this, recvTime, name, received, imgCount, "NG", ex.Message), 3);
            }
            string backup = Directory.CreateDirectory(Path.Combine(ShareFolder, "Backup", DateTime.Now.ToString("yyyyMMdd"))).FullName;
            // Only files that still exist are moved, so a marker is cleared even when its JSON is
            // missing.
            foreach (string moving in new[] { file, pMarker }.Where(File.Exists))
            {
                string target = Path.Combine(backup, Path.GetFileName(moving));
                // An earlier backup with the same name is deleted first because File.Move does not
                // overwrite.
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(moving, target);
            }
        }
    }
}
