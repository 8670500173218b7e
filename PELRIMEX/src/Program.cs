/*
 * Starts the Windows Forms application as a single instance, and can also write a large JSON file
 * of sample inspection records. Main takes a named mutex before building Processor.Manager and
 * releases it after the message loop ends. CreateJson streams each record to disk with a
 * JsonTextWriter as it is built, then, after closing the file, creates an empty success marker
 * beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PELRIMEX
{
    internal static class Program
    {
        private static object iLock = new object();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool dIsApply;
            // The name is the product name, so every copy of the program in the session shares it;
            // dIsApply is true only when this call created it, and then this thread owns it.
            System.Threading.Mutex dMutex = new System.Threading.Mutex(true, Application.ProductName, out dIsApply);
            // A second instance exits after the message, before any form exists.
            if (!dIsApply)
            {
                MessageBox.Show($"Already running.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            ApplicationConfiguration.Initialize();
            // Run blocks until the Manager form closes; using dMutex afterwards keeps it alive and
            // held for the whole run.
            Application.Run(new Processor.Manager());
            // The mutex is released on the thread that acquired it, as a Mutex requires; if Run
            // throws, this is skipped and the mutex is abandoned when the process ends.
            dMutex.ReleaseMutex();
        }
        private static void Test(int para)
        {
            try
            {
                System.Threading.Monitor.Enter(iLock);
                for (int p = 0; p < 100; p++)
                {
                }
                return;
            }
            catch (Exception exc)
            {
            }
            finally
            {
                System.Threading.Monitor.Exit(iLock);

            }
        }

        /// <summary>
        /// Writes the records as one indented JSON array to a fixed file under D:\DAVINCI, which
        /// must already exist or StreamWriter throws.
        /// </summary>
        internal static void CreateJson()
        {
            List<Dictionary<string, object>> dKeyValueCollection = new List<Dictionary<string, object>>();
            int imgIdx = 0;
            // mpa_SEQ is both the record count and the count in the file name; png_SEQ starts the
            // descending SEQ values.
            int mpa_SEQ = 47000;
            int png_SEQ = 47000;
            string szType = "C";
            string Eqp_ID = "A1AFOL027";
            string INSP_EQP_ID = "A1AFOL027-25";
            string INSP_EQP_NM = "FOLDING 11-3호기-SEPA AAAA";
            DateTime dt = DateTime.Parse("2023-03-15 09:00:00");

            int UUID = 47001;

            Random dRnd = new System.Random();
            List<int> dRet = new List<int>();
            for (int i = 0; i <= mpa_SEQ; i++)
            {
                dRet.Add(dRnd.Next(2));
            }

            // The file name embeds the date, the equipment IDs, the record count twice and the full
            // timestamp. For example,
            // 20230315_A1AFOL027_A1AFOL027-25_47000_47000_20230315090000.json.
            string filePath = $@"D:\DAVINCI\{dt:yyyyMMdd}_{Eqp_ID}_{INSP_EQP_ID}_{mpa_SEQ}_{mpa_SEQ}_{dt:yyyyMMddHHmmss}.json";
            // false means overwrite, so a rerun with the same dt replaces the file instead of
            // appending to it.
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                string[] images = new string[] { "BOTTOM_IMG1.jpg", "SIDE1_IMG1.jpg", "SIDE_IMG1.jpg", "TOP_IMG1.jpg" };
                using (JsonWriter jsonWriter = new JsonTextWriter(writer))
                {
                    jsonWriter.Formatting = Formatting.Indented;
                    jsonWriter.WriteStartArray();
                    // Records run from 1 to mpa_SEQ inclusive, giving 47000 objects, each written
                    // at once so memory stays flat.
                    for (int i = 1; i <= mpa_SEQ; i++)
                    {
                        jsonWriter.WriteStartObject();
                        jsonWriter.WritePropertyName("VISION_TYPE");
                        jsonWriter.WriteValue("SEPA");  //1. VISION_TYPE                               
                        jsonWriter.WritePropertyName("IMG_CREATE_TIME");
                        // dt never changes, so every record gets the same time with milliseconds
                        // 000.
                        jsonWriter.WriteValue(dt.ToString("yyyyMMddHHmmssfff"));//2. IMG_CREATE_TIME
                        jsonWriter.WritePropertyName("EQP_ID");
                        jsonWriter.WriteValue(Eqp_ID);                                     //3. EQP_ID
                        jsonWriter.WritePropertyName("INSP_EQP_ID");
                        jsonWriter.WriteValue(INSP_EQP_ID);                           //4.INSP_EQP_ID                        
                        jsonWriter.WritePropertyName("ORDER");
                        jsonWriter.WriteValue(2);                                          //5.ORDER
                        jsonWriter.WritePropertyName("SEQ");
                        // Post-decrement writes 47000 for record 1 and 1 for the last.
                        jsonWriter.WriteValue(png_SEQ--);                                    //6.JSON FILE SEQ
                        jsonWriter.WritePropertyName("LOT_ID");
                        // Six-digit padding: record 1 gives LOTC000001 and CELLC000001.
                        jsonWriter.WriteValue($"LOT{szType}{i:000000}");                //7.LOT_ID
                        jsonWriter.WritePropertyName("CELL_ID");
                        jsonWriter.WriteValue($"CELL{szType}{i:000000}");              //8.CELL_ID
                        jsonWriter.WritePropertyName("DEFECT_CAMERA_LOCATION");
                        jsonWriter.WriteValue("TOP");                                      //9.DEFECT_CAMERA_LOCATION  TOP                               
                        jsonWriter.WritePropertyName("DEFECT_CAMARA_NUMBER");
                        jsonWriter.WriteValue("1");                                        //10.DEFECT_CAMARA_NUMBER                        
                        jsonWriter.WritePropertyName("DEFECT_SCREEN_NUMBER");
                        jsonWriter.WriteValue("1");                                        //11.DEFECT_SCREEN_NUMBER              
                        jsonWriter.WritePropertyName("IMAGE_JUDGE");
                        jsonWriter.WriteValue("NG");                                       //12.IMAGE_JUDGE
                        jsonWriter.WritePropertyName("CELL_FINAL_JUDGE");
                        jsonWriter.WriteValue("NG");                                       //13.CELL_FINAL_JUDGE    
                        jsonWriter.WritePropertyName("UUID");
                        // The fixed text is followed by szType and the counter as eight lowercase
                        // hex digits: the first record ends in C0000b799 (47001), and each later
                        // one is a step higher.
                        jsonWriter.WriteValue($"7a730d14-3635-48cb-8bbc-4be{szType}{UUID++:x8}");            //14.UUID
                        jsonWriter.WritePropertyName("PATHNNAME");
                        jsonWriter.WriteValue("/pgh/DFS_CLU01/Product_Images/PRODUCT000000/" + images[imgIdx]);//15.PATHNNAME
                        jsonWriter.WritePropertyName("FOLDERPATH");
                        jsonWriter.WriteValue($"/pgh/DFS_CLU01/Product_Images/PRODUCT000000");              //16.FOLDERPATH
                        jsonWriter.WritePropertyName("FILENAME");
                        jsonWriter.WriteValue(images[imgIdx]);                        //17 FILENAME
                        // This runs after PATHNNAME and FILENAME so both name the same image;
                        // records 1 to 4 take the four images in order and record 5 starts over.
                        if (++imgIdx >= images.Length)
                            imgIdx = 0;
                        jsonWriter.WritePropertyName("SCORE");
                        jsonWriter.WriteValue("-5.6792614028");                                //18.SCORE
                        jsonWriter.WritePropertyName("RANK");
                        // Written as a string, falling from 46999 for record 1 to 0 for the last.
                        jsonWriter.WriteValue($"{mpa_SEQ - i}");                                          //19. RANK
                        jsonWriter.WritePropertyName("COL1");
                        jsonWriter.WriteValue(" ");                                        //20 COL1                                     [사용하지 않는 값]
                        jsonWriter.WritePropertyName("INSP_EQP_NM");
                        jsonWriter.WriteValue(INSP_EQP_NM);                                //21.INSP_EQP_NM
                        jsonWriter.WritePropertyName("COL2");
                        jsonWriter.WriteValue(" ");                                        //22 COL2                                       [사용하지 않는 값]
                        jsonWriter.WritePropertyName("FLAG");
                        jsonWriter.WriteValue("DLNG");             //23.FLAG
                        jsonWriter.WritePropertyName("BBOX");
                        jsonWriter.WriteValue("['1,2,3,4', '5,6,7,8']");                   //사용하지 않음
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndArray();
                }
                // Closing before the marker is created means the marker only appears once the JSON
                // is complete.
                writer.Close();
                // The marker is named success_ plus the data file's base name with .txt; Dispose
                // releases the handle at once, leaving an empty, unlocked file.
                File.Create(Path.Combine(Path.GetDirectoryName(filePath), "success_" + Path.GetFileNameWithoutExtension(filePath) + ".txt")).Dispose();

            }
        }
    }
}
