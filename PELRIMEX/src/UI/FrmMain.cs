/*
 * Main window with an equipment grid, a second grid of address, user and state rows, a
 * newest-first log list and a command box, all of which other threads can update. The constructor
 * captures the designer fonts and rescales them for the screen DPI, builds the grid columns
 * according to Information.Config.SystemType, and wires paint, mouse and key handlers, in that
 * order. Each internal update method may be called from any thread: it checks InvokeRequired and,
 * when needed, runs its work on the UI thread through a blocking Invoke. Grid rows are found by
 * the column names that InitGrid creates, so those names and the update methods must stay in step.
 * Commands typed in the text box go to CmdManagement, whose LogLock flag can mute AddLog.
 */
using System.Data;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PELRIMEX.Processor;

namespace PELRIMEX.UI;

public partial class FrmMain : Form
{
    /// <summary>
    /// Win32 message number for WM_SETTEXT; the log double-click handler sends it to Notepad's edit
    /// child window to fill it with the copied log text.
    /// </summary>
    private const int WM_SETTEXT = 0x000C;
    [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
    private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
    [DllImport("User32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, string lParam);
    [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
    private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

    /// <summary>
    /// Designer-time font of each named control, keyed by Control.Name and captured by GetFont
    /// before any rescaling. Init and InitFont therefore always scale from the original sizes,
    /// never from sizes that were already shrunk. Controls with an empty name are absent, and when
    /// two controls share a name only the first one visited is kept.
    /// </summary>
    private Dictionary<string, Font> mSourceFontList;

    public FrmMain()
    {
        InitializeComponent();

        Text = Application.ProductName;
        DoubleBuffered = true;

        // Init must run before InitGrid. It sets the grids' BackgroundColor to
        // SystemColors.Window, which InitGrid then copies into DefaultCellStyle.BackColor. It also
        // sets the log's time column width, which OnLoad reads.
        Init();
        InitGrid();
        CreateEvent();
    }
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        lblLogicVer.Text = "Logic Ver : " + LogicManagement.Instance.Version;
        // Stretches the message column to fill whatever width the 130-pixel time column leaves.
        // For example, a 956-pixel-wide display area gives the message column 826 pixels.
        lstLog.Columns[1].Width = lstLog.DisplayRectangle.Width - lstLog.Columns[0].Width;
    }
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // A ListView column width of -1 resizes the column to its widest entry. After a manual
        // resize, the message column therefore fits its longest log line rather than the window.
        lstLog.Columns[1].Width = -1;
    }

    /// <summary>
    /// Inserts a log entry at the top of lstLog, newest first, stamped with the current time.
    /// Unless pForce is true, nothing is logged while CmdManagement.Instance.LogLock is set. Off
    /// the UI thread the work runs inside a blocking Invoke. Both branches perform the same steps,
    /// so a change to one must be copied to the other.
    /// </summary>
    internal void AddLog(string pLog, Color? pForeColor = null, bool pForce = false)
    {
        if(!pForce && CmdManagement.Instance.LogLock)
        {
            return;
        }

        if (lstLog.InvokeRequired)
        {
            lstLog.Invoke
            (
                new Action
                (
                    () =>
                    {
                        {
                            // Multi-line text becomes one row per non-empty line, inserted last
                            // line first at index 0 so the lines read in their original order.
                            // Only the top row gets a time stamp; the other rows keep an empty
                            // first column, which the double-click handler uses to find where an
                            // entry begins and ends. Example: "a\r\nb\r\nc" inserts c, then b,
                            // then a, leaving rows a (timed), b and c.
                            if(pLog.IndexOf("\r\n") >= 0)
                            {
                                string[] vLogs = pLog.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                                for (int ii = vLogs.Length - 1; ii >= 0; ii--)
                                {
                                    var vItem = new ListViewItem();
                                    vItem.SubItems.Add(vLogs[ii]);
                                    lstLog.Items.Insert(0, vItem);
                                    if(pForeColor != null)
                                    {
                                        vItem.ForeColor = (Color)pForeColor;
                                    }
                                    vItem = null;
                                }

                                // The time stamp is written only after all lines are inserted,
                                // onto the row that ended up first, which is the first line of
                                // this entry.
                                lstLog.Items[0].Text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                                lstLog.Items[0].Selected = true;
                            }
                            else
                            {
                                // A single-line entry puts the time in the item text (the first
                                // column) and the message in the sub-item.
                                var vItem = new ListViewItem($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                                vItem.SubItems.Add(pLog);
                                vItem.Selected = true;
                                lstLog.Items.Insert(0, vItem);
                                if(pForeColor != null)
                                {
                                    vItem.ForeColor = (Color)pForeColor;
                                }
                                vItem = null;
                            }
                            lstLog.EnsureVisible(0);
                            
                            // Once there are more than 3000 rows, the bottom rows, which are the
                            // oldest, are removed down to 3000.
                            while (lstLog.Items.Count > 3000)
                            {
                                lstLog.Items.RemoveAt(lstLog.Items.Count - 1);
                            }
                        }
                    }
                )
            );
        }
        else
        {
            {
                // Same steps as the Invoke branch above, for calls already made on the UI thread.
                if(pLog.IndexOf("\r\n") >= 0)
                {
                    string[] vLogs = pLog.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    for (int ii = vLogs.Length - 1; ii >= 0; ii--)
                    {
                        var vItem = new ListViewItem();
                        vItem.SubItems.Add(vLogs[ii]);
                        lstLog.Items.Insert(0, vItem);
                        if(pForeColor != null)
                        {
                            vItem.ForeColor = (Color)pForeColor;
                        }
                        vItem = null;
                    }

                    lstLog.Items[0].Text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                    lstLog.Items[0].Selected = true;
                }
                else
                {
                    var vItem = new ListViewItem($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    vItem.SubItems.Add(pLog);
                    vItem.Selected = true;
                    lstLog.Items.Insert(0, vItem);
                    if(pForeColor != null)
                    {
                        vItem.ForeColor = (Color)pForeColor;
                    }
                    vItem = null;
                }
                lstLog.EnsureVisible(0);

                // Same 3000-row cap as in the Invoke branch, trimming from the oldest end.
                while (lstLog.Items.Count > 3000)
                {
                    lstLog.Items.RemoveAt(lstLog.Items.Count - 1);
                }
            }
        }
    }
    private void CreateEvent()
    {
        // Each of these handlers draws a dim gray line across the top edge of its control, which
        // acts as a separator under the headings and above the bottom panels.
        grdEQP.Paint += (object? sender, PaintEventArgs e) => e.Graphics.DrawLine(Pens.DimGray, new Point(0, 0), new Point(grdEQP.Width, 0));
        grdRPC.Paint += (object? sender, PaintEventArgs e) => e.Graphics.DrawLine(Pens.DimGray, new Point(0, 0), new Point(grdRPC.Width, 0));
        pnlCommander.Paint += (object? sender, PaintEventArgs e) => e.Graphics.DrawLine(Pens.DimGray, new Point(0, 0), new Point(pnlCommander.Width, 0));
        pnlVer.Paint += (object? sender, PaintEventArgs e) => e.Graphics.DrawLine(Pens.DimGray, new Point(0, 0), new Point(pnlVer.Width, 0));

        // Double-clicking a log row gathers the whole multi-line entry that contains it and opens
        // that text in a new Notepad window. Any exception inside the handler, from an index out
        // of range to Notepad not starting, is caught and ignored, so nothing is shown.
        lstLog.MouseDoubleClick +=
            (object? sender, MouseEventArgs e) =>
            {
                if(lstLog.SelectedItems == null || lstLog.SelectedItems.Count <= 0)
                {
                    return;
                }
                try
                {
                    // Walks up from the selected row to the nearest row with a time stamp, which
                    // is the first line of the entry; vStart is inclusive.
                    int vStart = lstLog.SelectedItems[0].Index;
                    for(; vStart >= 0; vStart--)
                    {
                        if(lstLog.Items[vStart].SubItems[0].Text.Trim().Length > 0)
                        {
                            break;
                        }
                    }
                    // Walks down from the row below the selection to the next time-stamped row,
                    // which starts the next entry and becomes the exclusive end. Example: rows 0
                    // "time/a", 1 "/b", 2 "/c", 3 "time/d"; selecting row 2 gives vStart 0 and
                    // vEnd 3, so rows 0 to 2 are copied.
                    int vEnd = lstLog.SelectedItems[0].Index + 1;
                    for(; vEnd < lstLog.Items.Count; vEnd++)
                    {
                        if(lstLog.Items[vEnd].SubItems[0].Text.Trim().Length > 0)
                        {
                            break;
                        }
                    }
                    // Each copied line is the trimmed time column, a space, then the message, so
                    // continuation lines begin with a single space. The lines are joined with
                    // CRLF.
                    string vLogs = string.Join("\r\n", lstLog.Items.OfType<ListViewItem>().Take(vStart..vEnd).Select(_i=>_i.SubItems[0].Text.Trim() + " " + _i.SubItems[1].Text));

                    // WaitForInputIdle blocks until the new Notepad process can take input, so
                    // that its main window exists before its child window is looked up.
                    using var vProcess = System.Diagnostics.Process.Start("notepad.exe");
                    vProcess.WaitForInputIdle();
                    lstLog.PointToScreen(lstLog.Location);

                    // Finds Notepad's child window of class "Edit" and replaces its text with the
                    // joined lines.
                    SendMessage(FindWindowEx(vProcess.MainWindowHandle, IntPtr.Zero, "Edit", null), WM_SETTEXT, 0, vLogs);
                }
                catch
                {

                }
            };

        // After either splitter is dragged, focus moves to grdRPC.
        splitContainer1.SplitterMoved += (object? sender, SplitterEventArgs e) => grdRPC.Focus();
        splitContainer2.SplitterMoved += (object? sender, SplitterEventArgs e) => grdRPC.Focus();

        txtCommander.KeyDown += txtCommander_KeyDown;
    }
    /// <summary>
    /// Sends the trimmed, lower-cased command to CmdManagement when Enter is pressed. Other keys
    /// and blank text are ignored, and the box is not cleared here.
    /// </summary>
    private void txtCommander_KeyDown(object? sender, KeyEventArgs e)
    {
        if(e.KeyCode != Keys.Enter || txtCommander.Text.Trim().Length <= 0)
        {
            return;
        }

        CmdManagement.Instance.Process(txtCommander.Text.Trim().ToLower());
    }
    /// <summary>
    /// Rescales fonts for the DPI, sets colors and labels, and shapes the layout according to the
    /// system type.
    /// </summary>
    private void Init()
    {

        mSourceFontList = new Dictionary<string, Font>();
        // GetFont must record the designer fonts before InitFont replaces them, because InitFont
        // reads the sizes from the dictionary.
        GetFont(this);
        using var graphics = CreateGraphics();

        // Font sizes become size * 96 / DPI. A font of s points is drawn at s * DPI / 72 pixels,
        // so the result is s * 96 / 72 pixels at any DPI, the same as on a 96-DPI screen. With
        // AutoScaleMode None, the fixed-pixel layout therefore still fits. Example: 9 pt at 144
        // DPI becomes 6 pt, still 12 pixels.
        InitFont(graphics.DpiX, this);

        ExternalMethods.DoubleBuffered(lstLog, true);

        // The log list switches to a different font face but keeps the same DPI correction. It
        // uses its original designer size from mSourceFontList, not the size InitFont just set,
        // and needs lstLog to have been recorded by GetFont.
        lstLog.Font = new Font("굴림체", mSourceFontList[lstLog.Name].Size * 96 / graphics.DpiX, FontStyle.Regular);
        // These replace the designer's WhiteSmoke with the system window color. InitGrid copies
        // the grids' value into their cell style, so these lines must run first.
        grdRPC.BackgroundColor = SystemColors.Window;
        grdEQP.BackgroundColor = SystemColors.Window;
        lstLog.BackColor = SystemColors.Window;
        pnlCommander.BackColor = SystemColors.Window;
        pnlVer.BackColor = SystemColors.Window;
        txtCommander.BackColor = SystemColors.Window;

        // Anchored on all four sides, so the log list grows and shrinks with its panel; the
        // designer gave it only a location and a size.
        lstLog.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;

        lblMainVer.Text = "Main Ver : " + Application.ProductVersion;
        // OnLoad subtracts this 130-pixel time column when it sizes the message column.
        lstLog.Columns[0].Width = 130;

        lblWatchdog.Text = "WatchdogAgent";

        lblSystemType.Text = $"System Type : {Information.Config.SystemType}";
        // SystemType 1 keeps both grids. SystemType 2 hides the EQP grid by collapsing its panel,
        // so grdRPC takes the whole top area. Any other value leaves the designer title and layout
        // unchanged.
        if (Information.Config.SystemType == 1)
        {
            lblEqpTitle.Text = "EQP List";
        }
        else if (Information.Config.SystemType == 2)
        {
            lblEqpTitle.Text = "Requestor";

            splitContainer2.Panel1Collapsed = true;
        }
    }
    /// <summary>
    /// Sets the grid fonts with the same 96 / DPI correction as InitFont, makes both grids
    /// read-only to the user with fixed, unsortable columns, and creates their columns. The column
    /// names added here are the keys that RemoveEQP, UpdateEQPState, RemoveJPC and UpdateJPCState
    /// look up, so renaming a column breaks those methods.
    /// </summary>
    private void InitGrid()
    {
        using var vGraphics = CreateGraphics();

        float vDPI = vGraphics.DpiX;

        // Example: at 120 DPI, 9 * 96 / vDPI gives 7.2 pt, which draws at the same 12 pixels that
        // a 9 pt font has at 96 DPI.
        grdEQP.Font = new Font("맑은 고딕", 9 * 96 / vDPI, FontStyle.Regular);
        grdEQP.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9 * 96 / vDPI, FontStyle.Regular);

        grdRPC.Font = new Font("맑은 고딕", 9 * 96 / vDPI, FontStyle.Regular);
        grdRPC.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9 * 96 / vDPI, FontStyle.Regular);


        ExternalMethods.DoubleBuffered(grdEQP, true);

        grdEQP.ShowCellToolTips = false;
        grdEQP.AllowUserToAddRows = false;
        grdEQP.ColumnHeadersVisible = true;
        grdEQP.RowHeadersVisible = false;
        grdEQP.AllowUserToOrderColumns = false;
        // Users cannot edit cells; values change only through the Update and Remove methods below.
        grdEQP.EditMode = DataGridViewEditMode.EditProgrammatically;
        grdEQP.AllowUserToResizeRows = false;
        grdEQP.EnableHeadersVisualStyles = false;
        grdEQP.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        grdEQP.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        // Relies on Init having already set BackgroundColor to SystemColors.Window.
        grdEQP.DefaultCellStyle.BackColor = grdEQP.BackgroundColor;
        grdEQP.DefaultCellStyle.SelectionBackColor = Color.LightGreen;

        grdEQP.DefaultCellStyle.ForeColor = ForeColor;
        grdEQP.DefaultCellStyle.SelectionForeColor = ForeColor;

        grdEQP.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

        {
            DataGridViewTextBoxColumn[] vColumns = new DataGridViewTextBoxColumn[]
            {
                new()
                {
                    Width = 90,
                    Name = "DEVICE",
                    HeaderText = "Device",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 240,
                    Name = "ADDRESS",
                    HeaderText = "Address",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 40,
                    Name = "STATE",
                    HeaderText = "State",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
            };

            vColumns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            grdEQP.Columns.AddRange(vColumns);
        }


        ExternalMethods.DoubleBuffered(grdRPC, true);

        grdRPC.ShowCellToolTips = false;
        grdRPC.AllowUserToAddRows = false;
        grdRPC.ColumnHeadersVisible = true;
        grdRPC.RowHeadersVisible = false;
        grdRPC.AllowUserToOrderColumns = false;
        grdRPC.EditMode = DataGridViewEditMode.EditProgrammatically;
        grdRPC.AllowUserToResizeRows = false;
        grdRPC.EnableHeadersVisualStyles = false;
        grdRPC.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        grdRPC.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        grdRPC.DefaultCellStyle.BackColor = grdRPC.BackgroundColor;
        grdRPC.DefaultCellStyle.SelectionBackColor = Color.LightGreen;

        grdRPC.DefaultCellStyle.ForeColor = ForeColor;
        grdRPC.DefaultCellStyle.SelectionForeColor = ForeColor;

        grdRPC.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

        // Both layouts use the same four column names, so UpdateJPCState works unchanged; only
        // headers and widths differ. Under type 1 the first column is a narrow ID, otherwise it is
        // a wide "Work EQP" column.
        if (Information.Config.SystemType == 1)
        {
            DataGridViewTextBoxColumn[] vColumns = new DataGridViewTextBoxColumn[]
            {
                new()
                {
                    Width = 70,
                    Name = "ID",
                    HeaderText = "ID",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 234,
                    Name = "ADDRESS",
                    HeaderText = "Address",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 90,
                    Name = "USER_ID",
                    HeaderText = "User ID",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 40,
                    Name = "STATE",
                    HeaderText = "State",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
            };

            vColumns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            grdRPC.Columns.AddRange(vColumns);
        }
        else
        {
            DataGridViewTextBoxColumn[] vColumns = new DataGridViewTextBoxColumn[]
            {
                new()
                {
                    Width = 674,
                    Name = "ID",
                    HeaderText = "Work EQP",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 130,
                    Name = "ADDRESS",
                    HeaderText = "Address",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 90,
                    Name = "USER_ID",
                    HeaderText = "User ID",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
                new()
                {
                    Width = 40,
                    Name = "STATE",
                    HeaderText = "State",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                },
            };

            vColumns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            grdRPC.Columns.AddRange(vColumns);
        }
    }
    /// <summary>
    /// Records the font of pParent and of every named descendant, depth first. Each control is
    /// added once, even though it is checked both as a child and again when recursed into as a
    /// parent.
    /// </summary>
    private void GetFont(Control pParent)
    {
        if(pParent.Name.Length > 0 && !mSourceFontList.ContainsKey(pParent.Name))
        {
            mSourceFontList.Add(pParent.Name, pParent.Font);
        }
        if(pParent.HasChildren)
        {
            foreach(Control vControl in pParent.Controls)
            {
                if(vControl.Name.Length > 0 && !mSourceFontList.ContainsKey(vControl.Name))
                {
                    mSourceFontList.Add(vControl.Name, vControl.Font);
                }
                if(vControl.HasChildren)
                {
                    GetFont(vControl);
                }
            }
        }
    }
    /// <summary>
    /// Gives pParent and every descendant whose name is in mSourceFontList its recorded face and
    /// style at size * 96 / pDpi. Controls that were not recorded keep their current font.
    /// </summary>
    private void InitFont(float pDpi, Control pParent)
    {
        if(mSourceFontList.ContainsKey(pParent.Name))
        {
            pParent.Font = new Font(mSourceFontList[pParent.Name].Name, mSourceFontList[pParent.Name].Size * 96 / pDpi, mSourceFontList[pParent.Name].Style);
        }
        if(pParent.HasChildren)
        {
            foreach(Control vControl in pParent.Controls)
            {
                if(mSourceFontList.ContainsKey(vControl.Name))
                {
                    vControl.Font = new Font(mSourceFontList[vControl.Name].Name, mSourceFontList[vControl.Name].Size * 96 / pDpi, mSourceFontList[vControl.Name].Style);
                }                
                if(vControl.HasChildren)
                {
                    InitFont(pDpi, vControl);
                }
            }
        }
    }

    /// <summary>
    /// Removes the first grdRPC row whose ADDRESS equals pIP; later rows with the same address
    /// stay. Does nothing when no row matches.
    /// </summary>
    internal void RemoveJPC(string pIP)
    {
        void vAction()
        {
            for(int ii = 0; ii < grdRPC.RowCount; ii++)
            {
                if(grdRPC["ADDRESS", ii].Value.ToString() == pIP)
                {
                    grdRPC.Rows.RemoveAt(ii);
                    break;
                }
            }
            grdRPC.Invalidate();
        }

        if(grdRPC.InvokeRequired)
        {
            grdRPC.Invoke(new Action(() => vAction()));
        }
        else
        {
            vAction();
        }
    }
    /// <summary>
    /// Removes the first grdEQP row that matches both pIP and pDeviceID.
    /// </summary>
    internal void RemoveEQP(string pIP, string pDeviceID)
    {
        void vAction()
        {
            for(int ii = 0; ii < grdEQP.RowCount; ii++)
            {
                if(grdEQP["ADDRESS", ii].Value.ToString() == pIP && grdEQP["DEVICE", ii].Value.ToString() == pDeviceID)
                {
                    grdEQP.Rows.RemoveAt(ii);
                    break;
                }
            }
            grdEQP.Invalidate();
        }

        if(grdEQP.InvokeRequired)
        {
            grdEQP.Invoke(new Action(() => vAction()));
        }
        else
        {
            vAction();
        }
    }
    /// <summary>
    /// Updates the grdRPC row for pIP, or appends one if the address is new. Rows are keyed by
    /// address alone. The ID of an existing row is overwritten only under SystemType 2 with a
    /// non-null pID; under type 1 it keeps the value set when the row was added.
    /// </summary>
    internal void UpdateJPCState(string? pID, string pIP, string pUserID, bool pState)
    {
        void vAction()
        {
            bool vFlag = false;
            for (int ii = 0; ii < grdRPC.RowCount; ii++)
            {
                if (grdRPC["ADDRESS", ii].Value.ToString() == pIP)
                {
                    grdRPC["USER_ID", ii].Value = pUserID;
                    grdRPC["STATE", ii].Value = pState ? "ON" : "OFF";
                    if (Information.Config.SystemType == 2 && pID != null)
                    {
                        grdRPC["ID", ii].Value = pID;
                    }
                    vFlag = true;
                    break;
                }
            }
            if (!vFlag)
            {
                // AllowUserToAddRows is false, so there is no placeholder new row and RowCount - 1
                // is the row just added.
                grdRPC.Rows.Add(1);
                grdRPC["ID", grdRPC.RowCount - 1].Value = pID;
                grdRPC["ADDRESS", grdRPC.RowCount - 1].Value = pIP;
                grdRPC["USER_ID", grdRPC.RowCount - 1].Value = pUserID;
                grdRPC["STATE", grdRPC.RowCount - 1].Value = pState ? "ON" : "OFF";
            }
            grdRPC.Invalidate();
        }

        if(grdRPC.InvokeRequired)
        {
            grdRPC.Invoke(new Action(() => vAction()));
        }
        else
        {
            vAction();
        }
    }
    /// <summary>
    /// Shows the database address, in red when pState is false.
    /// </summary>
    internal void UpdateDBAddress(string pIP, bool pState)
    {
        if(lblDBAddress.InvokeRequired)
        {
            lblDBAddress.Invoke
            (
                new Action
                (
                    () =>
                    {
                        lblDBAddress.ForeColor = pState ? SystemColors.ControlText : Color.Red;
                        lblDBAddress.Text = "Database : " + pIP;
                        lblDBAddress.Invalidate();
                    }
                )
            );
        }
        else
        {
            lblDBAddress.ForeColor = pState ? SystemColors.ControlText : Color.Red;
            lblDBAddress.Text = "Database : " + pIP;
            lblDBAddress.Invalidate();
        }
    }
    /// <summary>
    /// Keeps grdEQP in step with one device: a true or false pState sets ON or OFF, and null
    /// removes the device's row. Matching runs in three steps. First it looks for a row with the
    /// same address and device. Failing that, it takes over a row with the same device, or with a
    /// blank device and the same address, giving it the new address and device. Otherwise, for a
    /// non-null pState only, it appends a new row.
    /// </summary>
    internal void UpdateEQPState(string pDevice, string pIP, bool? pState)
    {
        void vAction()
        {
            int vIndex = 0;
            for (; vIndex < grdEQP.RowCount; vIndex++)
            {
                if (grdEQP["ADDRESS", vIndex].Value.ToString() == pIP && grdEQP["DEVICE", vIndex].Value.ToString() == pDevice)
                {
                    if (pState != null)
                    {
                        grdEQP["DEVICE", vIndex].Value = pDevice;
                        grdEQP["STATE", vIndex].Value = pState.Value ? "ON" : "OFF";
                    }
                    else
                    {
                        // Returns right after the removal, so this path skips the Invalidate
                        // below.
                        grdEQP.Rows.RemoveAt(vIndex);
                        return;
                    }
                    break;
                }
            }
            // vIndex reaches RowCount only when the first loop found no exact match, because a
            // match breaks out early.
            if (vIndex >= grdEQP.RowCount)
            {
                vIndex = 0;
                for (; vIndex < grdEQP.RowCount; vIndex++)
                {
                    if (grdEQP["DEVICE", vIndex].Value.ToString() == pDevice
                        || (grdEQP["DEVICE", vIndex].Value.ToString().Length <= 0 && grdEQP["ADDRESS", vIndex].Value.ToString() == pIP))
                    {
                        if (pState != null)
                        {
                            grdEQP["DEVICE", vIndex].Value = pDevice;
                            grdEQP["ADDRESS", vIndex].Value = pIP;
                            grdEQP["STATE", vIndex].Value = pState.Value ? "ON" : "OFF";
                        }
                        else
                        {
                            grdEQP.Rows.RemoveAt(vIndex);
                        }
                        break;
                    }
                }
                // A null pState with no matching row changes nothing.
                if (vIndex >= grdEQP.RowCount && pState != null)
                {
                    grdEQP.Rows.Add(1);
                    grdEQP["ADDRESS", grdEQP.RowCount - 1].Value = pIP;
                    grdEQP["DEVICE", grdEQP.RowCount - 1].Value = pDevice;
                    grdEQP["STATE", grdEQP.RowCount - 1].Value = pState.Value ? "ON" : "OFF";
                }
            }
            grdEQP.Invalidate();
        }

        if(grdEQP.InvokeRequired)
        {
            grdEQP.Invoke(new Action(() => vAction()));
        }
        else
        {
            vAction();
        }
    }

    /// <summary>
    /// Shows the watchdog label in normal text color when pState is true and in blue when it is
    /// false.
    /// </summary>
    internal void UpdateWatchdogState(bool pState)
    {
        if(lblWatchdog.InvokeRequired)
        {
            lblWatchdog.Invoke
            (
                new Action
                (
                    () =>
                    {
                        lblWatchdog.ForeColor = pState ? SystemColors.ControlText : Color.Blue;
                        lblWatchdog.Invalidate();
                    }
                )
            );
        }
        else
        {
            lblWatchdog.ForeColor = pState ? SystemColors.ControlText : Color.Blue;
            lblWatchdog.Invalidate();
        }
    }
}
