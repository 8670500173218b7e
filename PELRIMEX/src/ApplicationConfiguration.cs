/*
 * Sets the WinForms visual style and text rendering defaults, which must be applied before any
 * form is created.
 */
using System.Windows.Forms;

namespace PELRIMEX
{
    /// <summary>
    /// 응용 프로그램의 시작 설정.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
