/*
 * Builds a WPF panel for one device from an XML register table and polls the device over a serial
 * port with Modbus-style requests. At start a dialog yields a name-mod-ver id; read_table loads
 * the matching table into the DataSet1 resource, and form_fill builds one Grid page per menu row
 * with controls bound to MainDT rows. Polling is a loop: start_modbus sends the first read,
 * sp_RFin decodes each reply into MainDT and starts s_timer, and s_timer_Tick sends the next read
 * or a queued write. Control handlers queue writes through register_write_hr/register_write_fr and
 * their flags, which s_timer_Tick serves before polling. Without an id the window runs in
 * autonomous mode (amode), where edits cause no port traffic.
 */
namespace test19xx
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Data;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using System.Resources;
  using System.Text;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Data;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Threading;
  using System.Xml.Linq;
  using _19xxBaseSet;
  using ApplicationBasicSettings;
  using BririNor;
  using test19xx.datasets;
  using converter_rules;
  
  public partial class MainWindow : Window
  {
    #region Constants

    #region string constants
    /// <summary>
    /// Menu and grid table names. Relations between them are looked up as name + "_" + name +
    /// "Grid", so MainMenu pairs with MainMenuGrid in set_columns_and_rows_for_grid and
    /// set_grid_controls.
    /// </summary>
    private const string MainMenu = "MainMenu";
    private const string SubMenu1 = "SubMenu1";
    private const string SubMenu2 = "SubMenu2";
    private const string MainMenuGrid = "MainMenuGrid";
    private const string SubMenu1Grid = "SubMenu1Grid";
    private const string SubMenu2Grid = "SubMenu2Grid";
    /// <summary>
    /// Values of the var_type column. Poll_Read, ASetValue and GetRegistersAddress switch on them:
    /// byte, bits and word types occupy one 16-bit register, while the dword and float types occupy
    /// two.
    /// </summary>
    private const string bits_byte = "bits in byte";
    private const string bits_word = "bits in word";
    private const string us_byte = "usbyte";
    private const string s_byte = "sbyte";
    private const string us_word = "usword";
    private const string s_word = "sword";
    private const string us_dword = "usdword";
    private const string s_dword = "sdword";
    private const string s_float = "float";
    private const string _empty = "";
    /// <summary>
    /// Device ids offered in autonomous mode. Each is a name-mod-ver triple, which is the
    /// three-part form read_table expects after splitting on '-'.
    /// </summary>
    private const string _1921 = "1921-0-0";
    private const string _1922 = "1922-0-0";
    private const string _1923 = "1923-0-0";
    private const string _1924 = "1924-0-0";
    private const string _1931 = "1931-0-0";
    private const string _1932 = "1932-0-0";
    private const string _1951 = "1951-0-0";
    private const string _1952 = "1952-0-0";
    private const string _1953 = "1953-0-0";
    private const string _1961 = "1961-0-0";
    private const string _1962 = "1962-0-0";
    /// <summary>
    /// Control type keys that appear in the second field of a grid cell descriptor; detect_control
    /// and set_grid_controls both switch on them.
    /// </summary>
    private const string label_control = "label";
    private const string text_control = "textbox";
    private const string combo_control = "combobox";
    private const string check_control = "checkbox";
    private const string led_control = "led";
    private const string ch_button_control = "checked button";
    private const string bitsgrid_control = "bitsgrid";
    /// <summary>
    /// Calibration control keys. Point keys end in p&lt;digit&gt; and coefficient keys in
    /// k&lt;digit&gt;; set_calib_control_to_grid and set_calib_status_to_grid take that suffix as a
    /// CalibDT column name.
    /// </summary>
    private const string calib_button = "calib_button";
    private const string calib_status = "calib_status";
    private const string calib_control_p = "calib_control_p";
    private const string calib_control_p0 = "calib_control_p0";
    private const string calib_control_p1 = "calib_control_p1";
    private const string calib_control_p2 = "calib_control_p2";
    private const string calib_control_p3 = "calib_control_p3";
    private const string calib_control_p4 = "calib_control_p4";
    private const string calib_control_p5 = "calib_control_p5";
    private const string calib_k = "calib_k";
    private const string calib_k0 = "calib_k0";
    private const string calib_k1 = "calib_k1";
    private const string calib_k2 = "calib_k2";
    private const string calib_k3 = "calib_k3";
    private const string calib_k4 = "calib_k4";
    private const string calib_k5 = "calib_k5";
    /// <summary>
    /// Label prefixes that set_device_strings joins with the device name, modification and version.
    /// </summary>
    private const string device_name_const = "Название прибора: ";
    private const string device_mod_const = "Модификация: ";
    private const string device_ver_const = "Версия ПО: ";
    #endregion

    #endregion

    #region enumerators
    enum MainMenuNames
    {
      Data = 0,
      DataSet = 1,
      DeviceSet = 2,
      FacilitySet = 3,
      Calib = 4
    }

    enum MainMenuSelect
    {
      Base = 0,
      BaseDataSet = 1,
      BaseCalib = 2,
      BaseDataSetCalib = 3
    }

    /// <summary>
    /// Function codes placed in request frames and matched against byte 1 of each reply in sp_RFin.
    /// 0x03, 0x04, 0x06 and 0x10 are the standard Modbus codes for reading holding registers,
    /// reading input registers, writing one register and writing several. The FR pair is used for
    /// reads and writes of the FR register area.
    /// </summary>
    enum Sel_Func : byte
    {
      ir_register_r = 0x04,
      hr_register_r = 0x03,
      hr_register_wr_o = 0x06,
      hr_register_wr_c = 0x10,
      fr_register_r = 0x45,
      fr_register_wr = 0x65
    }

    /// <summary>
    /// Indexes into specstrings. Code reads specstrings[(int)SpecialString.x], so the order of this
    /// enum must match the order of that array.
    /// </summary>
    enum SpecialString
    {
      command = 0,
      baudrate = 1,
      address = 2,
      resetsrc = 3,
      flashst = 4,
      parity = 5
    }

    /// <summary>
    /// Slots of need_data_index and need_data_count. The count member sizes both arrays, so any new
    /// slot has to go before it.
    /// </summary>
    enum need_data
    {
      baudrate = 0,
      address = 1,
      calib = 2,
      calib_data = 3,
      command = 4,
      resetsrc = 5,
      flashrst = 6,
      parity = 7,
      count
    }

    #endregion

    #region Structs
    #endregion

    #region Public properties
    #endregion

    #region Public and Protected static members
    #endregion

    #region Private static members
    
    /// <summary>
    /// Lookup arrays. specstrings entries are matched against the var_specs column to find special
    /// rows. device_id fills the autonomous-mode selector, with an empty first entry that stands
    /// for no device.
    /// </summary>
    readonly string[] var_type = new string[] { bits_byte, bits_word, us_byte, s_byte, us_word, s_word, us_dword, s_dword, s_float };
    readonly string[] specstrings = new string[] { "command", "baudrate", "address", "resetsrc", "flashst", "parity" };
    readonly string[] reg_type = new string[] { "R", "R/W" };
    readonly string[] device_id = new string[] { "", _1921, _1922, _1923, _1924, _1931, _1932, _1951, _1952, _1953, _1961, _1962, "all" };
    readonly string[] reg_control = new string[] { text_control, combo_control, check_control, led_control, ch_button_control };

    /// <summary>
    /// Flipped by click_click to start or stop the exchange.
    /// </summary>
    private bool exchange_on;
    
    /// <summary>
    /// Port settings, copied from AppSet in prepare_timers. The send paths go ahead when any one of
    /// Com, Baudrate or address is set. After a holding-register write, sp_RFin may change
    /// Baudrate, Parity and address from table values.
    /// </summary>
    private string Com = "";
    private int Baudrate = 0;
    private int StopBits = 1;
    private int Parity = 0;
    private int timer_sleep_seq = 300;
    /// <summary>
    /// One page Grid per menu row, in MainMenu, SubMenu1, SubMenu2 order. A selected menu row picks
    /// its page by index through its Tag column.
    /// </summary>
    Grid[] page_grids = null;
    
    private byte address = 0;
    /// <summary>
    /// Row ranges per register area, found by set_need_indexes: index 0 is HR, 1 is IR and 2 is FR.
    /// start_register holds the first MainDT row of an area and register_amount its last row, not a
    /// count. A zero register_amount makes start_modbus and the write paths pass that area over.
    /// </summary>
    private int[] start_register = new int[3];
    private int[] register_amount = new int[3];
    /// <summary>
    /// Row range of the read in flight. Poll_Read uses it to map reply bytes back to rows, so it
    /// has to match the request that sp_RFin is answering.
    /// </summary>
    private int start_register_number;
    private int stop_register_number;
    /// <summary>
    /// need_data_index holds the MainDT row of the baudrate, address, command and parity rows.
    /// set_need_indexes fills it by matching var_specs.
    /// </summary>
    private int[] need_data_index = new int[(int)need_data.count];
    private int[] need_data_count = new int[(int)need_data.count];
    /// <summary>
    /// send_d counts requests and err_d counts failed replies. Both are shown in the status bar and
    /// reset on start and on stop.
    /// </summary>
    private long send_d = 0, err_d = 0;
    /// <summary>
    /// Pending writes. A flag marks a write queued for s_timer_Tick, and the matching array holds
    /// the first and last MainDT rows to send.
    /// </summary>
    private bool write_hr = false;
    private int[] register_write_fr = new int[2];
    private bool write_fr = false;
    private int[] register_write_hr = new int[2];
    /// <summary>
    /// Serial port wrapper. Its RFin event, raised when a reply is complete, drives sp_RFin.
    /// </summary>
    private MineSerialPort sp = new MineSerialPort();
    /// <summary>
    /// s_timer paces the poll loop as a one-shot: s_timer_Tick stops it, and sp_RFin starts it
    /// again once a reply arrives.
    /// </summary>
    private DispatcherTimer s_timer, s_to_timer, s_write_timer, s_write_to_timer, s_sleep_timer;
    private AppSet aps = null;
    private datasets.DataSet1 ds = null;
    private datasets.device_table ds_dt = new device_table();
    /// <summary>
    /// Baud rates, indexed by the value stored in the baudrate row: value 0 gives 230400, 1 gives
    /// 115200 and 5 gives 9600.
    /// </summary>
    private static int[] baudrate_table = new int[6] { 230400, 115200, 57600, 28800, 14400, 9600 };
    /// <summary>
    /// Function code of the next read. s_timer_Tick uses it to pick which area to poll, and sp_RFin
    /// moves it on after each reply.
    /// </summary>
    private Sel_Func sel_func;
    private LogTo logto = new LogTo();
    private string path_log = "log.txt";
    /// <summary>
    /// When true, exceptions caught in handlers are written to path_log through LogTo.
    /// </summary>
    private bool debug_log = true;
    /// <summary>
    /// speed_load skips the device dialog and sets fixed test port values. facility turns on the FR
    /// area. amode marks autonomous mode, in which handlers edit tables without any serial traffic.
    /// </summary>
    private bool speed_load = false;
    private bool facility = false;
    private bool amode = false;
    #endregion

    #region Constructors
    /// <summary>
    /// Loads the DataSet1 resource, then asks for a device through BazeSet. An id containing '-'
    /// loads that register table, creates the timers and starts polling. An empty id switches to
    /// autonomous mode with the device selector shown. Cancelling the dialog closes the window. Any
    /// exception is only logged, so a start that fails part way leaves the window open.
    /// </summary>
    public MainWindow()
    {
      try
      {
        this.InitializeComponent();
        ds = (datasets.DataSet1)FindResource("dataSet1");
        if (!speed_load)
        {
          // In the dialog path the test-only menu entries are hidden.
          test_m.Visibility = System.Windows.Visibility.Collapsed;
          ck_click.Visibility = System.Windows.Visibility.Collapsed;
          if (!speed_load)
          {
            BazeSet bs = new BazeSet(true);
            bool? res = bs.ShowDialog();
            if (res.Value)
            {
              if (!String.IsNullOrEmpty(bs.Device_ID))
              {
                string[] dss;
                // An id without '-' loads no table and starts no polling, yet the window stays
                // open.
                if (bs.Device_ID.Contains("-"))
                {
                  dss = bs.Device_ID.Split(new char[] { '-' });
                  // These appends are replaced once read_table succeeds, because
                  // set_device_strings assigns the three labels outright.
                  device_id_l.Content += "  " + dss[0];
                  device_ver_l.Content += "  " + dss[1];
                  // Every table is emptied before loading, so rows from an earlier table cannot
                  // mix with the new one.
                  for (int i = 0; i < ds.Tables.Count; i++)
                  {
                    if (ds.Tables[i].Rows.Count > 0)
                    {
                      ds.Tables[i].Clear();
                    }
                  }
                  // read_table has to run before start_modbus, because set_need_indexes, reached
                  // through form_fill, fills the register ranges that the first request uses.
                  read_table(bs.Device_ID);
                  device_select_cb.Visibility = System.Windows.Visibility.Hidden;
                  prepare_timers();
                  // The reply handler is subscribed once here; change_dev_Click removes it before
                  // adding it again.
                  sp.RFin += new BririNor.Mydelegate(sp_RFin);
                  // aps is created only inside prepare_timers, so this line must follow that call.
                  sp.TmT = aps.Timeout;
                  amode = false;
                  start_modbus(true);
                }
              }
              else
              {
                device_select_cb.Visibility = System.Windows.Visibility.Visible;
                device_select_fill();
                amode = true;
                status_item1.Content = "Автономный режим";
              }
              // Deletes the log file left by an earlier run.
              FileInfo log_file = new FileInfo(path_log);
              if (log_file.Exists)
              {
                log_file.Delete();
              }
            }
            else
            {
              this.Close();
            }
          }
        }
        else
        {
          // Test path. It shows the test entries and sets fixed port values after prepare_timers,
          // since prepare_timers would otherwise overwrite them with AppSet values.
          test_m.Visibility = System.Windows.Visibility.Visible;
          ck_click.Visibility = System.Windows.Visibility.Visible;
          sp.RFin += new BririNor.Mydelegate(sp_RFin);
          device_select_cb.Visibility = Visibility.Visible;
          device_select_fill();
          prepare_timers();
          Com = "COM2";
          Baudrate = 115200;
          address = 1;
          aps.Interval = 20;
          Parity = 1;
          StopBits = 0;
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData("error in init mainwindow init \n" + ex.ToString(), path_log);
        }
      }
    }
    #endregion

    #region Destructors
    #endregion

    #region Protected Members

    /// <summary>
    /// Handles a led toggle being cleared. The bound path DefaultView[N][value] splits on brackets
    /// into five parts; for DefaultView[7][value] they are "DefaultView", "7", "", "value" and "".
    /// Part 1 is therefore the MainDT row and part 3 the column, and the converter parameter gives
    /// the bit number. A bits_byte row is cleared and sent at once on a reopened port, while a
    /// bits_word row is only queued for s_timer_Tick.
    /// </summary>
    protected void togbut_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
        BindingExpression be = (sender as ToggleButton).GetBindingExpression(ToggleButton.IsCheckedProperty);
        string path = be.ParentBinding.Path.Path;
        string[] path_parts = path.Split(new char[] { '[', ']' });
        if (path_parts.Length == 5)
        {
          // The DefaultView index is used directly as a Rows index, so the view has to keep the
          // table's row order.
          int index_tab = System.Convert.ToInt32(path_parts[1]);
          int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
          if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_byte)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            // Clears the bit: value 0x0F with bitn 2 becomes 0x0B.
            a &= ~(1 << bitn);
            ds.Tables["MainDT"].Rows[index_tab]["value"] = (byte)a;
            if (!amode)
            {
              if ((bool)ds.MainDT.Rows[index_tab]["reg_write"])
              {
                // Goes ahead when any one of port name, baud rate or address is set.
                if (Com != String.Empty || Baudrate != 0 || address != 0)
                {
                  // Builds a one-row write payload before polling stops. A null result means the
                  // row could not be encoded.
                  var msg = ASetValue(index_tab, index_tab);
                  // stop_Modbus stops every timer and closes the port, so this direct send cannot
                  // interleave with a poll. The reply then reaches sp_RFin, which starts s_timer
                  // and so resumes polling.
                  stop_Modbus();
                  if (sp.IsOpen(Com))
                  {
                    sp.Close();
                    while (sp.IsOpen(Com)) ;
                  }
                  // Reopens the port with the current settings. If that fails the method returns
                  // and polling stays stopped.
                  if (!sp.OpenSimple(Com, Baudrate, Parity, StopBits, aps.DataBits))
                  {
                    MessageBox.Show("Com port not found");
                    return;
                  }
                  if (msg == null || !sp.WriteMessage(address, msg))
                  {
                    MessageBox.Show("Не удалось отправить сообщение");
                  }
                  else
                  {
                    // s_write_timer is started and s_write_to_timer stopped here. The reply
                    // handling in sp_RFin is what continues the poll loop.
                    s_write_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
                    s_write_to_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval * 2);
                    s_write_timer.Start();
                    s_write_to_timer.Stop();
                  }
                }
              }
            }
          }
          else if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_word)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            a &= ~(1 << bitn);
            ds.Tables["MainDT"].Rows[index_tab]["value"] = (ushort)a;
            if ((bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              // Word rows are queued instead of sent. On its next tick s_timer_Tick sees the flag
              // and writes rows register_write_hr[0] through register_write_hr[1], which here are
              // both this row.
              if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
              {
                register_write_hr[0] = index_tab;
                register_write_hr[1] = index_tab;
                write_hr = true;
              }
              else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
              {
                register_write_fr[0] = index_tab;
                register_write_fr[1] = index_tab;
                write_fr = true;
              }
            }
          }
        }
        else
        {
          MessageBox.Show("Error in bit");
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Handles a led toggle being set, with the same path parsing as togbut_Unchecked. A bits_byte
    /// row is sent at once. For a bits_word row, var_specs decides what is queued: a command row
    /// queues the whole HR range and the FR range, a resetsrc row queues itself only for bit 15 in
    /// the FR area, and any other writable row queues itself.
    /// </summary>
    protected void togbut_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        BindingExpression be = (sender as ToggleButton).GetBindingExpression(ToggleButton.IsCheckedProperty);
        string path = be.ParentBinding.Path.Path;
        int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
        string[] path_parts = path.Split(new char[] { '[', ']' });
        if (path_parts.Length == 5)
        {
          int index_tab = System.Convert.ToInt32(path_parts[1]);
          if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_byte)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            // The value is written back only when the bit was clear. A Checked event raised by a
            // binding refresh that already shows the bit therefore leaves the value untouched.
            if ((a & (1 << bitn)) == 0)
            {
              a |= (1 << bitn);
              ds.Tables["MainDT"].Rows[index_tab]["value"] = (byte)a;
            }

            // As in togbut_Unchecked, a byte row is sent directly after the poll is stopped
            // instead of being queued.
            if ((bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              if (Com != String.Empty || Baudrate != 0 || address != 0)
              {
                var msg = ASetValue(index_tab, index_tab);
                stop_Modbus();
                if (sp.IsOpen(Com))
                {
                  sp.Close();
                  while (sp.IsOpen(Com)) ;
                }
                if (!sp.OpenSimple(Com, Baudrate, Parity, StopBits, aps.DataBits))
                {
                  MessageBox.Show("Com port not found");
                  return;
                }
                if (msg == null || !sp.WriteMessage(address, msg))
                {
                  MessageBox.Show("Не удалось отправить сообщение");
                }
                else
                {
                  s_write_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
                  s_write_to_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval * 2);
                  s_write_timer.Start();
                  s_write_to_timer.Stop();
                }
              }
            }
          }
          else if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_word)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            if ((a & (1 << bitn)) == 0)
            {
              a |= (1 << bitn);
              ds.Tables["MainDT"].Rows[index_tab]["value"] = (ushort)a;
            }
            if (!amode)
            {
              // After the set above this test always holds, so every checked word bit reaches the
              // branches below.
              if ((a & (1 << bitn)) == (1 << bitn))
              {
                // A command row queues the full holding range and, when an FR area exists, the
                // full FR range, so the edited values of all those rows go out together.
                // calib_button_save_koef_Click and calib_button_clear_koef_Click set this row's
                // value to 0x8000.
                if (ds.Tables["MainDT"].Rows[index_tab]["var_specs"].ToString() == specstrings[(int)SpecialString.command])
                {
                  if (Com != String.Empty || Baudrate != 0 || address != 0)
                  {
                    set_status("Идет запись...", false);
                    register_write_hr[0] = start_register[0];
                    register_write_hr[1] = register_amount[0];
                    write_hr = true;
                    if (register_amount[2] != 0)
                    {
                      register_write_fr[0] = start_register[2];
                      register_write_fr[1] = register_amount[2];
                      write_fr = true;
                    }
                  }
                }
                else if (ds.Tables["MainDT"].Rows[index_tab]["var_specs"].ToString() == specstrings[(int)SpecialString.resetsrc])
                {
                  // A resetsrc row is written only for bit 15, and only when the row is in the FR
                  // area.
                  if (bitn == 15 && ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
                  {
                    register_write_fr[0] = index_tab;
                    register_write_fr[1] = index_tab;
                    write_fr = true;
                  }
                }
                else if ((bool)ds.MainDT.Rows[index_tab]["reg_write"])
                {
                  if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
                  {
                    register_write_hr[0] = index_tab;
                    register_write_hr[1] = index_tab;
                    write_hr = true;
                  }
                  else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
                  {
                    register_write_fr[0] = index_tab;
                    register_write_fr[1] = index_tab;
                    write_fr = true;
                  }
                }
              }
            }
          }
        }
        else
        {
          MessageBox.Show("Error in bit");
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Handles a check-box bit being cleared, with the same path parsing as togbut_Unchecked.
    /// Unlike the toggles, byte and word rows are both queued for s_timer_Tick rather than sent
    /// directly.
    /// </summary>
    protected void checkbox_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
        BindingExpression be = (sender as ToggleButton).GetBindingExpression(ToggleButton.IsCheckedProperty);
        string path = be.ParentBinding.Path.Path;
        string[] path_parts = path.Split(new char[] { '[', ']' });
        if (path_parts.Length == 5)
        {
          int index_tab = System.Convert.ToInt32(path_parts[1]);
          int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
          if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_byte)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            a &= ~(1 << bitn);
            ds.Tables["MainDT"].Rows[index_tab]["value"] = (byte)a;
            if ((bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
              {
                register_write_hr[0] = index_tab;
                register_write_hr[1] = index_tab;
                write_hr = true;
              }
              else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
              {
                register_write_fr[0] = index_tab;
                register_write_fr[1] = index_tab;
                write_fr = true;
              }
            }
          }
          else if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_word)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            a &= ~(1 << bitn);
            ds.Tables["MainDT"].Rows[index_tab]["value"] = (ushort)a;
            if ((bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
              {
                register_write_hr[0] = index_tab;
                register_write_hr[1] = index_tab;
                write_hr = true;
              }
              else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
              {
                register_write_fr[0] = index_tab;
                register_write_fr[1] = index_tab;
                write_fr = true;
              }
            }
          }
        }
        else
        {
          MessageBox.Show("Error in bit");
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Sets the bit and queues a one-row write for writable rows outside autonomous mode; byte and
    /// word rows are handled alike.
    /// </summary>
    protected void checkbox_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        BindingExpression be = (sender as ToggleButton).GetBindingExpression(ToggleButton.IsCheckedProperty);
        string path = be.ParentBinding.Path.Path;
        int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
        string[] path_parts = path.Split(new char[] { '[', ']' });
        if (path_parts.Length == 5)
        {
          int index_tab = System.Convert.ToInt32(path_parts[1]);
          if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_byte)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            if ((a & (1 << bitn)) == 0)
            {
              a |= (1 << bitn);
              ds.Tables["MainDT"].Rows[index_tab]["value"] = (byte)a;
            }
            if ((bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
              {
                register_write_hr[0] = index_tab;
                register_write_hr[1] = index_tab;
                write_hr = true;
              }
              else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
              {
                register_write_fr[0] = index_tab;
                register_write_fr[1] = index_tab;
                write_fr = true;
              }
            }
          }
          else if (ds.Tables["MainDT"].Rows[index_tab]["var_type"].ToString() == bits_word)
          {
            int a = System.Convert.ToInt32(ds.Tables["MainDT"].Rows[index_tab][path_parts[3]]);
            if ((a & (1 << bitn)) == 0)
            {
              a |= (1 << bitn);
              ds.Tables["MainDT"].Rows[index_tab]["value"] = (ushort)a;
            }
            // After the set above the bit test is always true, so the write depends only on
            // reg_write and amode.
            if ((a & (1 << bitn)) == (1 << bitn) && (bool)ds.MainDT.Rows[index_tab]["reg_write"] && !amode)
            {
              if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "HR")
              {
                register_write_hr[0] = index_tab;
                register_write_hr[1] = index_tab;
                write_hr = true;
              }
              else if (ds.MainDT.Rows[index_tab]["reg_type"].ToString() == "FR")
              {
                register_write_fr[0] = index_tab;
                register_write_fr[1] = index_tab;
                write_fr = true;
              }
            }
          }
        }
        else
        {
          MessageBox.Show("Error in bit");
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Drops one captured calibration point. It clears the point's bit in points_ready, sets its
    /// measured column p&lt;bit&gt;s to NaN and disables saving. For example, points_ready 7 with
    /// bit 1 becomes 5.
    /// </summary>
    protected void calib_checkbox_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!amode)
        {
          BindingExpression be = (sender as CheckBox).GetBindingExpression(ToggleButton.IsCheckedProperty);
          string path = be.ParentBinding.Path.Path;
          int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
          string[] path_parts = path.Split(new char[] { '[', ']' });
          if (path_parts.Length == 5)
          {
            int ind = System.Convert.ToInt32(path_parts[1]);
            int ready_points;
            // An empty points_ready counts as no points captured.
            if (String.IsNullOrEmpty(ds.CalibDT.Rows[ind]["points_ready"].ToString())) ready_points = 0;
            else ready_points = System.Convert.ToInt32(ds.CalibDT.Rows[ind]["points_ready"].ToString());
            ready_points &= ~(1 << bitn);
            ds.CalibDT.Rows[ind]["points_ready"] = ready_points;
            // NaN marks the measured value as absent; calib_checkbox_Checked parses these columns
            // only after every bit is set again.
            ds.CalibDT.Rows[ind]["p" + bitn.ToString() + "s"] = double.NaN;
            ds.CalibDT.Rows[ind]["save_bool"] = false;
          }
          else
          {
            MessageBox.Show("bit error");
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Captures calibration point bitn from the live value of the linked MainDT row and fits the
    /// polynomial once every point is in. The bit number is the converter parameter set in
    /// set_calib_control_to_grid. A reading outside ±10% of the setpoint in p&lt;bit&gt; clears the
    /// bit again. When points_ready equals 2^n − 1, with n taken from points_number, a Vandermonde
    /// system is solved and k0..k(n−1) are stored, which enables the save button through save_bool.
    /// </summary>
    protected void calib_checkbox_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!amode)
        {
          BindingExpression be = (sender as CheckBox).GetBindingExpression(ToggleButton.IsCheckedProperty);
          string path = be.ParentBinding.Path.Path;
          int bitn = System.Convert.ToInt32(be.ParentBinding.ConverterParameter);
          string[] path_parts = path.Split(new char[] { '[', ']' });
          if (path_parts.Length == 5)
          {
            int ind = System.Convert.ToInt32(path_parts[1]);
            // MDTId links this calibration row to the MainDT row whose value_float holds the live
            // measurement.
            int ind_mdt = System.Convert.ToInt32(ds.CalibDT.Rows[ind]["MDTId"].ToString());
            int ready_points;
            if (String.IsNullOrEmpty(ds.CalibDT.Rows[ind]["points_ready"].ToString())) ready_points = 0;
            else ready_points = System.Convert.ToInt32(ds.CalibDT.Rows[ind]["points_ready"].ToString());
            ready_points |= 1 << bitn;
            double ss, es;
            // When value is empty nothing is measured, and the bit stays set in points_ready.
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[ind_mdt]["value"].ToString()))
            {
              if (double.TryParse(ds.MainDT.Rows[ind_mdt]["value_float"].ToString(), out ss))
              {
                if (double.TryParse(ds.CalibDT.Rows[ind]["p" + bitn.ToString()].ToString(), out es))
                {
                  if (ss >= 0)
                  {
                    // Window for non-negative readings: setpoint 10 accepts 9 < ss < 11, with the
                    // bounds themselves excluded.
                    if (ss > es - es * 0.1 && ss < es + es * 0.1)
                    {
                      ds.CalibDT.Rows[ind]["p" + bitn.ToString() + "s"] = ss;
                      ds.CalibDT.Rows[ind]["status"] = "Т. " + (bitn + 1).ToString() + " измерена";
                    }
                    else
                    {
                      MessageBox.Show("Ошибка калибровки. Измеренное значение не попадает в диапазон ±10% от задаваемого.");
                      ready_points &= ~(1 << bitn);
                      ds.CalibDT.Rows[ind]["points_ready"] = ready_points;
                    }
                  }
                  else
                  {
                    // For negative readings the bounds swap. Setpoint −10 gives es − 0.1·es = −9
                    // and es + 0.1·es = −11, so −11 < ss < −9 is accepted. With a positive
                    // setpoint this test cannot pass, and the point is rejected.
                    if (ss < es - es * 0.1 && ss > es + es * 0.1)
                    {
                      ds.CalibDT.Rows[ind]["p" + bitn.ToString() + "s"] = ss;
                      ds.CalibDT.Rows[ind]["status"] = "Т. " + (bitn + 1).ToString() + " измерена";
                    }
                    else
                    {
                      MessageBox.Show("Ошибка калибровки. Измеренное значение не попадает в диапазон ±10% от задаваемого.");
                      ready_points &= ~(1 << bitn);
                      ds.CalibDT.Rows[ind]["points_ready"] = ready_points;
                    }
                  }
                }
                else
                {
                  MessageBox.Show("Error in ds.CalibDT.Rows[ind][p" + bitn.ToString() + "]");
                  // The cleared bit is stored by the points_ready assignment that follows the
                  // outer if.
                  ready_points &= ~(1 << bitn);
                }
              }
              else
              {
                MessageBox.Show("Error in ds.MainDT.Rows[ind_mdt][value_float]");
                ready_points &= ~(1 << bitn);
              }
            }
            // Storing points_ready updates the check box through its binding to this column.
            ds.CalibDT.Rows[ind]["points_ready"] = ready_points;
            int points_number;
            if (int.TryParse(ds.CalibDT.Rows[ind]["points_number"].ToString(), out points_number))
            {
              // All points are captured when the low n bits are set; n = 3 needs 7, binary 111.
              if (ready_points == ((1 << points_number) - 1))
              {
                double[] y_data = new double[points_number];
                double[,] x_data = new double[points_number, points_number];
                for (int i = 0; i < points_number; i++)
                {
                  // reciproc swaps the roles: measured values become y and setpoints x, otherwise
                  // setpoints are y and measured values x. Each matrix row holds x^0 through
                  // x^(n−1), so the solved k give y = k0 + k1·x + … + k(n−1)·x^(n−1).
                  if ((bool)ds.CalibDT.Rows[ind]["reciproc"])
                  {
                    if (double.TryParse(ds.CalibDT.Rows[ind]["p" + i.ToString() + "s"].ToString(), out y_data[i]))
                    {
                      for (int j = 0; j < points_number; j++)
                      {
                        if (double.TryParse(ds.CalibDT.Rows[ind]["p" + i.ToString()].ToString(), out x_data[i, j]))
                        {
                          x_data[i, j] = System.Math.Pow(x_data[i, j], j);
                        }
                        else
                        {
                          MessageBox.Show("Error in x_data");
                          return;
                        }
                      }
                    }
                    else
                    {
                      MessageBox.Show("Error in y_data");
                      return;
                    }
                  }
                  else
                  {
                    if (double.TryParse(ds.CalibDT.Rows[ind]["p" + i.ToString()].ToString(), out y_data[i]))
                    {
                      for (int j = 0; j < points_number; j++)
                      {
                        if (double.TryParse(ds.CalibDT.Rows[ind]["p" + i.ToString() + "s"].ToString(), out x_data[i, j]))
                        {
                          x_data[i, j] = System.Math.Pow(x_data[i, j], j);
                        }
                        else
                        {
                          MessageBox.Show("Error in x_data");
                          return;
                        }
                      }
                    }
                    else
                    {
                      MessageBox.Show("Error in y_data");
                      return;
                    }
                  }
                }
                // Worked case, n = 2 with points (x=1, y=2) and (x=3, y=6): the rows are [1,1] and
                // [1,3] with y [2,6], giving k0 = 0 and k1 = 2. get_koef_gauss changes x_data and
                // y_data in place.
                double[] out_arr = get_koef_gauss(y_data.Length, x_data, y_data);
                for (int i = 0; i < points_number; i++)
                {
                  ds.CalibDT.Rows[ind]["k" + i.ToString()] = out_arr[i];
                }
                ds.CalibDT.Rows[ind]["status"] = "Калиб. завер.";
                // save_bool is bound to IsEnabled of the save button, so this enables it.
                ds.CalibDT.Rows[ind]["save_bool"] = true;
              }
            }
            else
            {
              MessageBox.Show("Error in points number");
            }
          }
          else
          {
            MessageBox.Show("bit error");
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Copies the fitted coefficients of one CalibDT row into MainDT. The button's Tag is the
    /// CalibDT row index. For each point i, column k&lt;i&gt;id names the MainDT row that receives
    /// k&lt;i&gt;. The command row's value is then set to 0x8000, which is bit 15 alone; if a
    /// toggle is bound to that bit, it raises togbut_Checked, whose command branch queues the whole
    /// HR and FR write. Exceptions are shown in a message box.
    /// </summary>
    protected void calib_button_save_koef_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!amode)
        {
          if (ds.CalibDT.Rows.Count > 0)
          {
            double val = double.NaN;
            int points_number, ind_mdt;
            int id_d;
            if (int.TryParse((sender as Button).Tag.ToString(), out id_d))
            {
              if (int.TryParse(ds.CalibDT.Rows[id_d]["points_number"].ToString(), out points_number))
              {
                for (int i = 0; i < points_number; i++)
                {
                  if (int.TryParse(ds.CalibDT.Rows[id_d]["k" + i.ToString() + "id"].ToString(), out ind_mdt))
                  {
                    // A k<i> that does not parse as a number is skipped, and its MainDT row keeps
                    // its old value.
                    if (double.TryParse(ds.CalibDT.Rows[id_d]["k" + i.ToString()].ToString(), out val))
                    {
                      ds.Tables["MainDT"].Rows[ind_mdt]["value"] = ds.CalibDT.Rows[id_d]["k" + i.ToString()];
                    }
                  }
                  else
                  {
                    throw new Exception("illegal koef index");
                  }
                }
              }
              else
              {
                throw new Exception("illegal points number ");
              }
              // Replaces the whole command value, not only bit 15.
              ds.MainDT.Rows[need_data_index[(int)need_data.command]]["value"] = 0x8000;
            }
            else
            {
              throw new Exception("Error in calib save button");
            }
          }
          else
          {
            throw new Exception("Error in calib table, Rows count=0");
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error in calib_button_save_koef_Click:" + ex.Message);
      }
    }

    /// <summary>
    /// Resets the coefficient rows of one calibration to the identity fit: k1 becomes 1.0 and every
    /// other coefficient 0.0, so y = x. As in calib_button_save_koef_Click, the command row then
    /// gets 0x8000. Only MainDT is written; the k columns of CalibDT keep their fitted values.
    /// </summary>
    protected void calib_button_clear_koef_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!amode)
        {
          if (ds.CalibDT.Rows.Count > 0)
          {
            int ind_mdt;
            int points_number;
            int id_d;
            if (int.TryParse((sender as Button).Tag.ToString(), out id_d))
            {
              if (int.TryParse(ds.CalibDT.Rows[id_d]["points_number"].ToString(), out points_number))
              {
                for (int i = 0; i < points_number; i++)
                {
                  if (int.TryParse(ds.CalibDT.Rows[id_d]["k" + i.ToString() + "id"].ToString(), out ind_mdt))
                  {
                    if (i == 1)
                    {
                      ds.Tables["MainDT"].Rows[ind_mdt]["value"] = 1.0;
                    }
                    else
                    {
                      ds.Tables["MainDT"].Rows[ind_mdt]["value"] = 0.0;
                    }
                  }
                  else
                  {
                    throw new Exception("illegal koef index");
                  }
                }
              }
              else
              {
                throw new Exception("illegal points number ");
              }
              ds.MainDT.Rows[need_data_index[(int)need_data.command]]["value"] = 0x8000;
            }
            else
            {
              throw new Exception("Error in calib save button");
            }
          }
          else
          {
            throw new Exception("Error in calib table, Rows count=0");
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error in calib_button_save_koef_Click:" + ex.ToString());
      }
    }

    /// <summary>
    /// Device switch in autonomous mode. It deletes the log, empties every table and, for a listed
    /// id, loads that register table. The empty entry only resets the device labels. Polling is not
    /// started here.
    /// </summary>
    protected void device_select_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      try
      {
        FileInfo log_file = new FileInfo(path_log);
        if (log_file.Exists)
        {
          log_file.Delete();
        }
        int ics;
        // SelectedValue is one of the device_id strings, since device_select_fill sets that array
        // as ItemsSource.
        string selected_id = (sender as ComboBox).SelectedValue.ToString();
        for (ics = 0; ics < ds.Tables.Count; ics++)
        {
          if (ds.Tables[ics].Rows.Count > 0)
          {
            ds.Tables[ics].Clear();
          }
        }
        // Every listed id takes the same path, so an id added to device_id also needs a case here;
        // otherwise it only clears the tables.
        switch (selected_id)
        {
          case _empty:
            {
              set_device_strings(new string[] { "", "", "" });
              break;
            }
          case _1921:
            {
              read_table(selected_id);
              break;
            }
          case _1922:
            {
              read_table(selected_id);
              break;
            }
          case _1923:
            {
              read_table(selected_id);
              break;
            }
          case _1924:
            {
              read_table(selected_id);
              break;
            }
          case _1931:
            {
              read_table(selected_id);
              break;
            }
          case _1932:
            {
              read_table(selected_id);
              break;
            }
          case _1951:
            {
              read_table(selected_id);
              break;
            }
          case _1952:
            {
              read_table(selected_id);
              break;
            }
          case _1953:
            {
              read_table(selected_id);
              break;
            }
          case _1961:
            {
              read_table(selected_id);
              break;
            }
          case _1962:
            {
              read_table(selected_id);
              break;
            }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Shows the page whose index is in the Tag column of the selected menu row. Visible pages are
    /// hidden, while Collapsed pages (the FR pages from grids_prepare) keep that state. The chosen
    /// page is made Visible even if it was collapsed.
    /// </summary>
    protected void menu_treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      try
      {
        DataRowView dgr = (DataRowView)(sender as TreeView).SelectedItem;
        if (dgr != null)
        {
          // Tag indexes page_grids; with MainMenu, SubMenu1 and SubMenu2 rows in that order, as
          // grids_prepare lays them out.
          int index = Convert.ToInt32(dgr.Row["Tag"].ToString());
          for (int i = 0; i < page_grids.Length; i++)
          {
            if (page_grids[i].Visibility != System.Windows.Visibility.Collapsed)
              page_grids[i].Visibility = System.Windows.Visibility.Hidden;
          }
          page_grids[index].Visibility = System.Windows.Visibility.Visible;
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Write button beside a writable text box. Its Tag is the row's id column, used here as a
    /// MainDT row index, so ids have to equal row positions. The write is queued for s_timer_Tick:
    /// FR rows go to the FR slot and every other row to the HR slot.
    /// </summary>
    protected void bt_Click(object sender, RoutedEventArgs e)
    {
      int index;
      if (!amode)
      {
        if (int.TryParse(((Button)sender).Tag.ToString(), out index))
        {
          if (Com != String.Empty || Baudrate != 0 || address != 0)
          {
            var msg = ASetValue(index, index);
            set_status("Идет запись...", false);
            if (ds.MainDT.Rows[index]["reg_type"].ToString() == "FR")
            {
              register_write_fr[0] = index;
              register_write_fr[1] = index;
              write_fr = true;
            }
            else
            {
              register_write_hr[0] = index;
              register_write_hr[1] = index;
              write_hr = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Pairs with textbox_GotFocus. When a box loses focus with a validation error, the value saved
    /// on focus is put back, so an invalid entry does not stay in MainDT. Only bindings whose
    /// source is MainDT are handled, so calibration boxes bound to CalibDT are passed over.
    /// </summary>
    protected void textbox_LostFocus(object sender, RoutedEventArgs e)
    {
      BindingExpression be = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
      string[] path_parts = be.ParentBinding.Path.Path.Split(new char[] { '[', ']' });
      int ind;
      if (path_parts.Length > 0 && be.ValidationError != null && int.TryParse(path_parts[1], out ind) && be.ParentBinding.Source == ds.MainDT)
      {
        ds.MainDT.Rows[ind]["value"] = ds.MainDT.Rows[ind]["value_copy"].ToString();
      }
    }

    /// <summary>
    /// Saves the current value into value_copy when a MainDT text box gains focus, for
    /// textbox_LostFocus to restore.
    /// </summary>
    protected void textbox_GotFocus(object sender, RoutedEventArgs e)
    {
      BindingExpression be = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
      string[] path_parts = be.ParentBinding.Path.Path.Split(new char[] { '[', ']' });
      int ind;
      if (path_parts.Length > 0 && int.TryParse(path_parts[1], out ind) && be.ParentBinding.Source == ds.MainDT)
      {
        ds.MainDT.Rows[ind]["value_copy"] = ds.MainDT.Rows[ind]["value"].ToString();
      }
    }

    #endregion

    #region Private Members

    #region var

    /// <summary>
    /// Stops the exchange, then asks for a new device. A non-empty id clears all tables, loads the
    /// new register table, rebuilds the timers and restarts polling. An empty id switches to
    /// autonomous mode. Cancelling leaves polling stopped.
    /// </summary>
    private void change_dev_Click(object sender, RoutedEventArgs e)
    {
      start_modbus(false);
      BazeSet bs = new BazeSet(false);
      bool? res = bs.ShowDialog();
      
      if (res.Value)
      {
        if (!String.IsNullOrEmpty(bs.Device_ID))
        {
          string[] dss;
          if (bs.Device_ID.Contains("-"))
          {
            dss = bs.Device_ID.Split(new char[] { '-' });
            device_id_l.Content += "  " + dss[0];
            device_ver_l.Content += "  " + dss[1];
          }
          FileInfo log_file = new FileInfo(path_log);
          if (log_file.Exists)
          {
            log_file.Delete();
          }
          for (int i = 0; i < ds.Tables.Count; i++)
          {
            if (ds.Tables[i].Rows.Count > 0)
            {
              ds.Tables[i].Clear();
            }
          }
          read_table(bs.Device_ID);
          device_select_cb.Visibility = System.Windows.Visibility.Hidden;
          prepare_timers();
          // Removing before adding keeps exactly one subscription; C# removes a delegate that has
          // the same method and target.
          sp.RFin -= new BririNor.Mydelegate(sp_RFin);
          sp.RFin += new BririNor.Mydelegate(sp_RFin);
          sp.TmT = aps.Timeout;
          amode = false;
          start_modbus(true);
          return;
        }
        device_select_cb.Visibility = System.Windows.Visibility.Visible;
        device_select_fill();
        amode = true;
        status_item1.Content = "Автономный режим";
      }
    }

    #endregion

    #region Обмен по модбасу

    private void Start_Menu_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Starts or stops polling. Starting reopens the port, clears it and sends one read for the
    /// first area present, in the order FR, HR, IR. On success s_timer is not started here; sp_RFin
    /// starts it when the reply arrives. A busy worker (NeededMessage "bgw busy") starts s_timer so
    /// that s_timer_Tick retries. Stopping calls stop_Modbus. Nothing happens when port, baud rate
    /// and address are all unset.
    /// </summary>
    private void start_modbus(bool start)
    {
      try
      {
        if (Com != String.Empty || Baudrate != 0 || address != 0)
        {
          if (start)
          {
            // Closes the port and spins until IsOpen reports it closed, before reopening with the
            // current settings.
            if (sp.IsOpen(Com))
            {
              sp.Close();
              while (sp.IsOpen(Com)) ;
            }
            if (!sp.OpenSimple(Com, Baudrate, Parity, StopBits, aps.DataBits))
            {
              MessageBox.Show("Com port not found");
              return;
            }
            sp.ClearPort();
            if (register_amount[2] != 0)
            {
              sel_func = Sel_Func.fr_register_r;
              start_register_number = start_register[2];
              stop_register_number = register_amount[2];
              // Turns the row range into the first register address and the register count for the
              // request.
              int[] al = GetRegistersAddress(start_register_number, stop_register_number);
              if (!sp.WriteMessage(address, (byte)sel_func, (ushort)(al[0]), (ushort)(al[1])))
              {
                // "bgw busy" is the wrapper's busy reply; starting s_timer lets s_timer_Tick send
                // the same read again later.
                if (sp.NeededMessage == "bgw busy")
                {
                  s_timer.Start();
                }
                else
                {
                  MessageBox.Show("Не удалось отправить сообщение");
                }
              }
              else
              {
                s_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
                send_d = 0; err_d = 0;
              }
            }
            else if (register_amount[0] != 0)
            {
              sel_func = Sel_Func.hr_register_r;
              start_register_number = start_register[0];
              stop_register_number = register_amount[0];
              int[] al = GetRegistersAddress(start_register_number, stop_register_number);
              if (!sp.WriteMessage(address, (byte)sel_func, (ushort)(al[0]), (ushort)(al[1])))
              {
                if (sp.NeededMessage == "bgw busy")
                {
                  s_timer.Start();
                }
                else
                {
                  MessageBox.Show("Не удалось отправить сообщение");
                }
              }
              else
              {
                s_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
                send_d = 0; err_d = 0;
              }
            }
            else if (register_amount[1] != 0)
            {
              sel_func = Sel_Func.ir_register_r;
              start_register_number = start_register[1];
              stop_register_number = register_amount[1];
              int[] al = GetRegistersAddress(start_register_number, stop_register_number);
              if (!sp.WriteMessage(address, (byte)sel_func, (ushort)(al[0]), (ushort)(al[1])))
              {
                if (sp.NeededMessage == "bgw busy")
                {
                  s_timer.Start();
                }
                else
                {
                  MessageBox.Show("Не удалось отправить сообщение");
                }
              }
              else
              {
                s_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
                s_to_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval * 2);
                send_d = 0; err_d = 0;
              }
            }
            // The counters reset only when a send succeeds, but these labels are refreshed either
            // way.
            status_item2.Content = "Посылок:";
            status_item3.Content = send_d.ToString();
            status_item4.Content = "Некорректных посылок:";
            status_item5.Content = err_d.ToString();
          }
          else if (!start)
          {
            stop_Modbus();
            set_status("Обмен остановлен", false);
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Reply handler at the center of the poll loop. On a good frame, byte 1 is the function code.
    /// Read replies are decoded by Poll_Read into the rows of the current range. Write replies set
    /// the next read to FR or HR and slow the next tick to 500 ms, and after a holding-register
    /// write the port is reconfigured from the table's parity, baudrate and address rows. On an
    /// error the status shows the cause and err_d grows. Every path that does not return ends by
    /// starting s_timer.
    /// </summary>
    private void sp_RFin()
    {
      if (!sp.TO_error)
      {
        sp.RecFinish = false;
        // ResultFin yields the reply bytes for this address, starting with the address byte and
        // then the function code.
        byte[] retr_bytes = sp.ResultFin(address);
        // A frame of two bytes or fewer is reported with its first byte as the error.
        if (retr_bytes.Length > 2)
        {
          if (retr_bytes[1] == (byte)Sel_Func.hr_register_r || retr_bytes[1] == (byte)Sel_Func.ir_register_r || retr_bytes[1] == (byte)Sel_Func.fr_register_r)
          {
            Poll_Read(start_register_number, stop_register_number, retr_bytes);
            set_status("Идет обмен...", false);
            // Read order: FR is followed by HR, HR by IR, and IR repeats IR.
            if (sel_func == Sel_Func.fr_register_r)
            {
              sel_func = Sel_Func.hr_register_r;
            }
            else if (sel_func == Sel_Func.hr_register_r)
            {
              sel_func = Sel_Func.ir_register_r;
            }
            else
            {
              sel_func = Sel_Func.ir_register_r;
            }
          }
          else if (retr_bytes[1] == (byte)Sel_Func.hr_register_wr_o || retr_bytes[1] == (byte)Sel_Func.hr_register_wr_c || retr_bytes[1] == (byte)Sel_Func.fr_register_wr)
          {
            set_status("Запись успешна...", false);

            // s_timer_Tick restores aps.Interval on its next tick, so only this one wait is 500
            // ms.
            s_timer.Interval = TimeSpan.FromMilliseconds(500);
            if (register_amount[2] > 0)
            {
              sel_func = Sel_Func.fr_register_r;
            }
            else
            {
              sel_func = Sel_Func.hr_register_r;
            }
            // Only holding-register writes re-read the link settings, taking them from the rows
            // that set_need_indexes located.
            if (retr_bytes[1] == (byte)Sel_Func.hr_register_wr_o || retr_bytes[1] == (byte)Sel_Func.hr_register_wr_c)
            {
              // The baudrate row holds an index into baudrate_table; value 2 gives 57600.
              int baud_dia = baudrate_table[Convert.ToInt32(ds.Tables["MainDT"].Rows[need_data_index[(int)need_data.baudrate]]["value"].ToString())];
              byte address_dia = Convert.ToByte(ds.Tables["MainDT"].Rows[need_data_index[(int)need_data.address]]["value"].ToString());
              int par = Convert.ToInt32(ds.MainDT.Rows[need_data_index[(int)need_data.parity]]["value"].ToString());
              // Parity 0 pairs with StopBits 1 and any other parity with StopBits 0, the same
              // pairing the constructor's test path uses.
              if (par != Parity)
              {
                if (par == 0)
                {
                  StopBits = 1;
                }
                else
                {
                  StopBits = 0;
                }
                Parity = par;
                // A parity or baud change closes and reopens the port. If reopening fails the
                // method returns before s_timer starts, so polling stops.
                sp.Close();
                while (sp.IsOpen(Com)) ;
                if (!sp.OpenSimple(Com, Baudrate, Parity, StopBits, aps.DataBits))
                {
                  MessageBox.Show("Com port not found");
                  return;
                }
              }
              if (baud_dia != Baudrate)
              {
                Baudrate = baud_dia;
                sp.Close();
                while (sp.IsOpen(Com)) ;
                if (!sp.OpenSimple(Com, Baudrate, Parity, StopBits, aps.DataBits))
                {
                  MessageBox.Show("Com port not found");
                  return;
                }
              }
              // A new address needs no reopen; later frames simply use it.
              if (address_dia != address)
              {
                address = address_dia;
              }
            }
          }
        }
        else
        {
          // Short frame: the first byte is shown as the error and counted in err_d.
          set_status("Error: " + retr_bytes[0].ToString(), true);
          err_d++;
          status_item5.Content = err_d.ToString();
        }
      }
      else
      {
        // Error path: both flags are cleared first, so the next reply is read fresh.
        sp.RecFinish = false;
        sp.TO_error = false;
        byte[] retr_bytes = sp.ResultFin(address);
        // Five bytes are read as an exception reply with its code in byte 2. Two-byte results
        // carry the wrapper's own codes: 100 for a timeout and 101 for a CRC error.
        if (retr_bytes.Length == 5)
        {
          set_status("Error: " + retr_bytes[2].ToString(), true);
        }
        else if (retr_bytes.Length == 2)
        {
          if (retr_bytes[0] == 100)
          {
            set_status("Timeout", true);
          }
          else if (retr_bytes[0] == 101)
          {
            set_status("CRC Error", true);
          }
          else
          {
            set_status("Error: 0x" + retr_bytes[1].ToString("X2"), true);
          }
        }
        else
        {
          set_status("Timeout", true);
        }
        err_d++;
        status_item5.Content = err_d.ToString();
        // After an error the loop restarts from FR when that area exists, otherwise from HR.
        if (register_amount[2] != 0)
        {
          sel_func = Sel_Func.fr_register_r;
        }
        else
        {
          sel_func = Sel_Func.hr_register_r;
        }
      }
      // Restarting here keeps the loop going after both good and failed replies; s_timer_Tick then
      // stops it again.
      s_timer.Start();
    }

    /// <summary>
    /// One step of the poll loop. The timer stops itself and is restarted by sp_RFin after the
    /// reply, or here on a busy retry. With no write queued it sends the read for sel_func's area
    /// and counts it in send_d. Otherwise it sends the FR write first and the HR write on a later
    /// tick, clearing each flag once its send has been tried.
    /// </summary>
    private void s_timer_Tick(object sender, EventArgs e)
    {
      try
      {
        s_timer.Stop();
        // Restores the normal interval after sp_RFin's 500 ms wait following a write.
        s_timer.Interval = TimeSpan.FromMilliseconds(aps.Interval);
        if (!write_fr && !write_hr)
        {
          send_d++;
          status_item3.Content = send_d.ToString();
          if (sel_func == Sel_Func.hr_register_r)
          {
            // Reloads the range from sel_func's area, so Poll_Read maps the reply onto the same
            // rows that were requested.
            start_register_number = start_register[0];
            stop_register_number = register_amount[0];
          }
          else if (sel_func == Sel_Func.ir_register_r)
          {
            start_register_number = start_register[1];
            stop_register_number = register_amount[1];
          }
          else if (sel_func == Sel_Func.fr_register_r)
          {
            start_register_number = start_register[2];
            stop_register_number = register_amount[2];
          }
          int[] al = GetRegistersAddress(start_register_number, stop_register_number);
          if (!sp.WriteMessage(address, (byte)sel_func, (ushort)(al[0]), (ushort)(al[1])))
          {
            if (sp.NeededMessage == "bgw busy")
            {
              s_timer.Start();
            }
            else
            {
              MessageBox.Show("Не удалось отправить сообщение");
            }
          }
        }
        else if (register_amount[2] != 0 && write_fr)
        {
          byte[] msg = ASetValue(register_write_fr[0], register_write_fr[1]);
          if (msg == null || !sp.WriteMessage(address, (byte)Sel_Func.fr_register_wr, msg))
          {
            // Busy worker: the timer restarts and the flag stays set, so the same write is retried
            // on the next tick.
            if (msg != null && sp.NeededMessage == "bgw busy")
            {
              s_timer.Start();
              return;
            }
            else
            {
              // Any other failure shows a message, and the flag is still cleared below, so that
              // write is dropped.
              MessageBox.Show("Не удалось отправить сообщение");
            }
          }
          write_fr = false;
        }
        else if (register_amount[0] != 0 && write_hr)
        {
          byte[] msg = ASetValue(register_write_hr[0], register_write_hr[1]);
          if (msg == null || !sp.WriteMessage(address, (byte)Sel_Func.hr_register_wr_c, msg))
          {
            if (msg != null && sp.NeededMessage == "bgw busy")
            {
              s_timer.Start();
              return;
            }
            else
            {
              MessageBox.Show("Не удалось отправить сообщение");
            }
          }
          write_hr = false;
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    #endregion

    #region Остальное

    /// <summary>
    /// Starts the executable named in pathProg from the working directory with no arguments. The
    /// menu item is visible only when speed_load is true.
    /// </summary>
    private void test_m_Click(object sender, RoutedEventArgs e)
    {
      Process testproc = new Process();
      string pathProg = "RegisterTableGenerator.exe";
      testproc.StartInfo.FileName = pathProg;
      testproc.StartInfo.Arguments = "";
      testproc.Start();
    }

    /// <summary>
    /// Each click flips exchange_on and starts or stops polling to match.
    /// </summary>
    private void click_click(object sender, RoutedEventArgs e)
    {
      exchange_on = !exchange_on;
      start_modbus(exchange_on);
    }

    /// <summary>
    /// Halts all traffic: resets the counters, stops every timer that exists and closes the port.
    /// The null checks matter because the timers exist only after prepare_timers, and
    /// Window_Closing can run before that.
    /// </summary>
    private void stop_Modbus()
    {
      try
      {
        send_d = 0; err_d = 0;
        status_item3.Content = send_d.ToString();
        status_item5.Content = err_d.ToString();
        if (s_timer != null)
        {
          s_timer.Stop();
        }
        if (s_to_timer != null)
        {
          s_to_timer.Stop();
        }
        if (s_write_timer != null)
        {
          s_write_timer.Stop();
        }
        if (s_write_to_timer != null)
        {
          s_write_to_timer.Stop();
        }
        if (s_sleep_timer != null)
        {
          s_sleep_timer.Stop();
        }
        if (sp != null)
        {
          sp.Close();
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Fills need_data_index and the per-area ranges by passing every MainDT row, in order, through
    /// set_need_indexes, carrying the three area flags from one row to the next.
    /// </summary>
    private void calculate_needed_data()
    {
      bool[] calc_arr = new bool[] { false, false, false };
      for (int ir = 0; ir < ds.Tables["MainDT"].Rows.Count; ir++)
      {
        calc_arr = set_need_indexes(calc_arr, ir);
      }
    }

    /// <summary>
    /// Processes one MainDT row. A row whose var_specs contains baudrate, address, command or
    /// parity records its index, with later matches winning. The flags mark the area of the run in
    /// progress (0 HR, 1 IR, 2 FR). When the area changes, the new run's first row is recorded, and
    /// each row of a run moves its end. Rows 0–4 HR and 5–9 IR give start_register[0]=0,
    /// register_amount[0]=4, start_register[1]=5 and register_amount[1]=9. A later run of the same
    /// area overwrites the earlier one.
    /// </summary>
    private bool[] set_need_indexes(bool[] output, int ind)
    {
      if (output.Length == 3)
      {
        // Contains is used rather than equality, so a var_specs value holding several words can
        // mark more than one special row.
        if (ds.Tables["MainDT"].Rows[ind]["var_specs"].ToString().Contains(specstrings[(int)SpecialString.baudrate]))
        {
          need_data_index[(int)need_data.baudrate] = ind;
        }
        if (ds.Tables["MainDT"].Rows[ind]["var_specs"].ToString().Contains(specstrings[(int)SpecialString.address]))
        {
          need_data_index[(int)need_data.address] = ind;
        }
        if (ds.Tables["MainDT"].Rows[ind]["var_specs"].ToString().Contains(specstrings[(int)SpecialString.command]))
        {
          need_data_index[(int)need_data.command] = ind;
        }
        if (ds.Tables["MainDT"].Rows[ind]["var_specs"].ToString().Contains(specstrings[(int)SpecialString.parity]))
        {
          need_data_index[(int)need_data.parity] = ind;
        }
        if (ds.Tables["MainDT"].Rows[ind]["reg_type"].ToString() == "HR")
        {
          if (ind == 0)
          {
            output[0] = true;
            start_register[0] = 0;
          }
          if (output[1])
          {
            output[1] = false;
            output[0] = true;
            start_register[0] = ind;
          }
          if (output[2])
          {
            output[2] = false;
            output[0] = true;
            start_register[0] = ind;
          }

          if (output[0])
          {
            register_amount[0] = ind;
          }
        }
        else if (ds.Tables["MainDT"].Rows[ind]["reg_type"].ToString() == "IR")
        {
          if (ind == 0)
          {
            output[1] = true;
            start_register[1] = 0;
          }
          if (output[0])
          {
            output[1] = true;
            output[0] = false;
            start_register[1] = ind;
          }
          if (output[2])
          {
            output[2] = false;
            output[1] = true;
            start_register[1] = ind;
          }
          if (output[1])
          {
            register_amount[1] = ind;
          }
        }
        else if (ds.Tables["MainDT"].Rows[ind]["reg_type"].ToString() == "FR")
        {
          // With facility off, every FR row resets the FR range to zero, which removes the FR area
          // from both polling and writes.
          if (facility)
          {
            if (ind == 0)
            {
              output[2] = true;
              start_register[2] = 0;
            }
            if (output[0])
            {
              output[2] = true;
              output[0] = false;
              start_register[2] = ind;
            }
            if (output[1])
            {
              output[1] = false;
              output[2] = true;
              start_register[2] = ind;
            }
            if (output[2])
            {
              register_amount[2] = ind;
            }
          }
          else
          {
            start_register[2] = 0;
            register_amount[2] = 0;
          }
        }
        return output;
      }
      else
      {
        // A flag array of the wrong size yields fresh flags, and nothing is recorded for that row.
        return new bool[3] { false, false, false };
      }
    }
    
    /// <summary>
    /// Builds the payload of a write covering MainDT rows start through amount, both row indexes.
    /// Bytes 0–1 hold the first register address, high byte first; byte 2 stays 0; byte 3 holds the
    /// register count and byte 4 the byte count; data starts at byte 5. With a first row at address
    /// 100 and a us_dword last row at 102, the range ends at 103, giving 4 registers, msg[4] = 8
    /// and a 13-byte array. Returns null after logging if any row fails to convert.
    /// </summary>
    private byte[] ASetValue(int start, int amount)
    {
      try
      {
        // Offset of the register data, after the five header bytes.
        int dt_index = 5;
        int start_adress = Convert.ToInt32(ds.Tables["MainDT"].Rows[start]["reg_adr"].ToString());
        int end_adress = 0;
        switch (ds.Tables["MainDT"].Rows[amount]["var_type"].ToString())
        {
          case bits_byte:
          case bits_word:
          case us_byte:
          case s_byte:
          case us_word:
          case s_word:
            end_adress = Convert.ToInt32(ds.Tables["MainDT"].Rows[amount]["reg_adr"].ToString());
            break;
          case us_dword:
          case s_dword:
          case s_float:
            end_adress = Convert.ToInt32(ds.Tables["MainDT"].Rows[amount]["reg_adr"].ToString()) + 1;
            break;
        }
        // Register count, inclusive of both ends: 103 − 100 + 1 = 4.
        int lenght = end_adress - start_adress + 1;
        byte[] msg = new byte[lenght * 2 + dt_index];
        msg[0] = (byte)(start_adress >> 8);
        msg[1] = (byte)(start_adress);
        msg[3] = (byte)(lenght);
        msg[4] = (byte)(msg[3] * 2);
        for (int jr = start; jr < amount + 1; jr++)
        {
          // Each row lands at twice its register offset from the first row, so LSB and MSB rows
          // that share a register fill the two bytes of the same word.
          int ic = Convert.ToInt32(ds.Tables["MainDT"].Rows[jr]["reg_adr"].ToString()) - Convert.ToInt32(ds.Tables["MainDT"].Rows[start]["reg_adr"].ToString());
          string ip = "";
          string cd = ds.Tables["MainDT"].Rows[jr]["var_type"].ToString().Trim();
          switch (cd)
          {
            case bits_byte:
              {
                ip = ds.Tables["MainDT"].Rows[jr]["var_property"].ToString();
                // LSB goes to the second byte of its register and MSB to the first, which is
                // big-endian register order; any other property writes nothing for that row.
                if (ip == "LSB")
                {
                  msg[dt_index + ic * 2 + 1] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                else if (ip == "MSB")
                {
                  msg[dt_index + ic * 2] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                break;
              }
            case bits_word:
              {
                byte[] value_bytes = ConvertFromWord(Convert.ToUInt16(ds.Tables["MainDT"].Rows[jr]["value"].ToString()));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
            case us_byte:
              {
                ip = ds.Tables["MainDT"].Rows[jr]["var_property"].ToString();
                if (ip == "LSB")
                {
                  msg[dt_index + ic * 2 + 1] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                else if (ip == "MSB")
                {
                  msg[dt_index + ic * 2] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                break;
              }
            case s_byte:
              {
                ip = ds.Tables["MainDT"].Rows[jr]["var_property"].ToString();
                if (ip == "LSB")
                {
                  msg[dt_index + ic * 2 + 1] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                else if (ip == "MSB")
                {
                  msg[dt_index + ic * 2] = Convert.ToByte(ds.Tables["MainDT"].Rows[jr]["value"].ToString());
                }
                break;
              }
            case us_word:
              {
                byte[] value_bytes = ConvertFromWord(Convert.ToUInt16(ds.Tables["MainDT"].Rows[jr]["value"].ToString()));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
            case s_word:
              {
                byte[] value_bytes = ConvertFromWord(Convert.ToInt16(ds.Tables["MainDT"].Rows[jr]["value"].ToString()));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
            case us_dword:
              {
                byte[] value_bytes = ConvertFromDWord(Convert.ToUInt32(ds.Tables["MainDT"].Rows[jr]["value"].ToString()));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
            case s_dword:
              {
                byte[] value_bytes = ConvertFromDWord(Convert.ToInt32(ds.Tables["MainDT"].Rows[jr]["value"].ToString()));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
            case s_float:
              {
                // A float goes out as four bytes, high byte first, across two registers.
                byte[] value_bytes = ConvertFromFloat((float)Convert.ToDouble(ds.Tables["MainDT"].Rows[jr]["value"]));
                Array.Copy(value_bytes, 0, msg, dt_index + ic * 2, value_bytes.Length);
                break;
              }
          }
        }
        return msg;
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
        return null;
      }
    }

    /// <summary>
    /// Shows status text, in red for errors and black otherwise. Dispatcher.Invoke runs each update
    /// on the UI thread and waits for it, so callers on other threads can use this method.
    /// </summary>
    private void set_status(string str, bool error)
    {
      Dispatcher.Invoke(new Action(() => { status_item1.Content = str; }));
      if (error)
        Dispatcher.Invoke(new Action(() => { status_item1.Foreground = Brushes.Red; }));
      else
        Dispatcher.Invoke(new Action(() => { status_item1.Foreground = Brushes.Black; }));
    }

    /// <summary>
    /// Creates fresh timers, wires only s_timer to s_timer_Tick and loads the port settings from a
    /// new AppSet. Each call makes new timer objects, and the fields then refer to those new timers
    /// alone.
    /// </summary>
    private void prepare_timers()
    {
      s_timer = new DispatcherTimer();
      s_to_timer = new DispatcherTimer();
      s_timer.Tick += new EventHandler(s_timer_Tick);
      s_write_timer = new DispatcherTimer();
      s_write_to_timer = new DispatcherTimer();
      s_sleep_timer = new DispatcherTimer();
      s_sleep_timer.Interval = TimeSpan.FromMilliseconds(timer_sleep_seq);
      aps = new AppSet();
      if (aps != null)
      {
        Com = aps.Com;
        Baudrate = aps.Baudrate;
        address = aps.Address;
        Parity = aps.Parity;
        StopBits = aps.StopBits;
      }
      else
      {
        Com = String.Empty;
        Baudrate = 0;
        address = 0;
        Parity = 0;
        StopBits = 0;
      }
    }

    /// <summary>
    /// Decodes a read reply into MainDT rows start_address through stop_register, both row indexes.
    /// Register data begins at byte 3, after the address, function and byte-count bytes, and a row
    /// at register offset off is read from byte 3 + 2·off. For a read from address 100, a row at
    /// address 102 reads bytes 7 and 8. Byte types take one half of a register (MSB the first byte,
    /// LSB the second), word types two bytes, and dword and float four.
    /// </summary>
    private void Poll_Read(int start_address, int stop_register, byte[] data)
    {
      try
      {
        for (int i = start_address; i <= stop_register; i++)
        {
          string vp = "";
          // The offset is taken from start_register_number, the field, not the parameter; callers
          // pass that same field, so the two agree.
          int off = Convert.ToInt32(ds.Tables["MainDT"].Rows[i]["reg_adr"].ToString()) - Convert.ToInt32(ds.Tables["MainDT"].Rows[start_register_number]["reg_adr"].ToString());
          int begin_ind = 3;
          string cd = ds.Tables["MainDT"].Rows[i]["var_type"].ToString().Trim();
          int temp_i = 0;
          switch (cd)
          {
            case bits_byte:
              {
                temp_i = 0;
                vp = ds.Tables["MainDT"].Rows[i]["var_property"].ToString();
                if (vp == "LSB")
                {
                  temp_i = (data[begin_ind + off * 2 + 1]);
                }
                else if (vp == "MSB")
                {
                  temp_i = (data[begin_ind + off * 2]);
                }
                else if (vp == "FULL")
                {
                  // FULL is not valid for byte types; the row is reported and gets 0.
                  MessageBox.Show("Ошибка задания регистра:" + ds.Tables["MainDT"].Rows[i]["reg_name"].ToString());
                }
                break;
              }
            case bits_word:
              {
                temp_i = 0;
                vp = ds.Tables["MainDT"].Rows[i]["var_property"].ToString();
                if (vp == "LSB")
                {
                  temp_i = (data[begin_ind + off * 2 + 1]);
                }
                else if (vp == "MSB")
                {
                  temp_i = (data[begin_ind + off * 2]);
                }
                else if (vp == "FULL")
                {
                  // A FULL bits_word row takes the whole register through ConvertToWord.
                  temp_i = ConvertToWord(data, begin_ind + off * 2);
                }
                break;
              }
            case us_byte:
              {
                temp_i = 0;
                vp = ds.Tables["MainDT"].Rows[i]["var_property"].ToString();
                if (vp == "LSB")
                {
                  temp_i = (data[begin_ind + off * 2 + 1]);
                }
                else if (vp == "MSB")
                {
                  temp_i = (data[begin_ind + off * 2]);
                }
                else if (vp == "FULL")
                {
                  MessageBox.Show("Ошибка задания регистра:" + ds.Tables["MainDT"].Rows[i]["reg_name"].ToString());
                }
                break;
              }
            case s_byte:
              {
                temp_i = 0;
                vp = ds.Tables["MainDT"].Rows[i]["var_property"].ToString();
                if (vp == "LSB")
                {
                  // The cast through sbyte turns 0xFF into −1.
                  temp_i = (sbyte)(data[begin_ind + off * 2 + 1]);
                }
                else if (vp == "MSB")
                {
                  temp_i = (sbyte)(data[begin_ind + off * 2]);
                }
                else if (vp == "FULL")
                {
                  MessageBox.Show("Ошибка задания регистра:" + ds.Tables["MainDT"].Rows[i]["reg_name"].ToString());
                }
                break;
              }
            case us_word:
              {
                ds.Tables["MainDT"].Rows[i]["value"] = ConvertToWord(data, begin_ind + off * 2);
                break;
              }
            case s_word:
              {
                ds.Tables["MainDT"].Rows[i]["value"] = ConvertToSWord(data, begin_ind + off * 2);
                break;
              }
            case us_dword:
              {
                ds.Tables["MainDT"].Rows[i]["value"] = ConvertToDWord(data, begin_ind + off * 2);
                break;
              }
            case s_dword:
              {
                ds.Tables["MainDT"].Rows[i]["value"] = ConvertToSDWord(data, begin_ind + off * 2);
                break;
              }
            case s_float:
              {
                ds.Tables["MainDT"].Rows[i]["value"] = ConvertToFloat(data, begin_ind + off * 2);
                // Float rows also fill value_float, which calib_checkbox_Checked reads as the live
                // measurement.
                ds.Tables["MainDT"].Rows[i]["value_float"] = ConvertToFloat(data, begin_ind + off * 2);
                break;
              }
          }
          // Byte and bits types are stored from temp_i after the switch; the other types were
          // stored inside it.
          if (cd == bits_byte || cd == bits_word || cd == us_byte || cd == s_byte)
          {
            ds.Tables["MainDT"].Rows[i]["value"] = temp_i;
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Builds a led style based on the led_style_TB resource. Its content shows spos when the
    /// button is checked and sneg when it is not.
    /// </summary>
    private Style set_style_led(string sneg, string spos)
    {
      Style sbtl = new Style(typeof(ToggleButton));
      sbtl.BasedOn = (Style)Application.Current.Resources["led_style_TB"];
      Trigger led_on = new Trigger();
      led_on.Property = ToggleButton.IsCheckedProperty;
      led_on.Value = true;
      led_on.Setters.Add(new Setter
      {
        Property = ContentControl.ContentProperty,
        Value = spos
      });
      sbtl.Triggers.Add(led_on);
      Trigger led_neg = new Trigger();
      led_neg.Property = ToggleButton.IsCheckedProperty;
      led_neg.Value = false;
      led_neg.Setters.Add(new Setter
      {
        Property = ContentControl.ContentProperty,
        Value = sneg
      });
      sbtl.Triggers.Add(led_neg);
      return sbtl;
    }

    /// <summary>
    /// Reads four bytes, high byte first, as a float. BitConverter uses host byte order, so the
    /// reversal suits a little-endian host: 3F 80 00 00 gives 1.0. Too few bytes give NaN.
    /// </summary>
    private float ConvertToFloat(byte[] data, int StartIndex)
    {
      float result;
      if (data.Length >= StartIndex + 4)
      {
        result = BitConverter.ToSingle(new byte[4] { data[StartIndex + 3], data[StartIndex + 2], data[StartIndex + 1], data[StartIndex] }, 0);
      }
      else
      {
        result = float.NaN;
      }
      return result;
    }

    /// <summary>
    /// Inverse of ConvertToFloat: 1.0f becomes 3F 80 00 00.
    /// </summary>
    private byte[] ConvertFromFloat(float data)
    {
      byte[] val = new byte[4];
      byte[] tmp_bytes = BitConverter.GetBytes(data);
      val[0] = tmp_bytes[3];
      val[1] = tmp_bytes[2];
      val[2] = tmp_bytes[1];
      val[3] = tmp_bytes[0];
      return val;
    }

    /// <summary>
    /// Big-endian word: 12 34 gives 0x1234. Too few bytes give ushort.MaxValue.
    /// </summary>
    private ushort ConvertToWord(byte[] data, int StartIndex)
    {
      ushort result;
      if (data.Length >= StartIndex + 2)
      {
        result = BitConverter.ToUInt16(new byte[2] { data[StartIndex + 1], data[StartIndex] }, 0);
      }
      else
      {
        result = ushort.MaxValue;
      }
      return result;
    }

    /// <summary>
    /// Signed big-endian word: FF FE gives −2. Too few bytes give short.MaxValue.
    /// </summary>
    private short ConvertToSWord(byte[] data, int StartIndex)
    {
      short result;
      if (data.Length >= StartIndex + 2)
      {
        result = BitConverter.ToInt16(new byte[2] { data[StartIndex + 1], data[StartIndex] }, 0);
      }
      else
      {
        result = short.MaxValue;
      }
      return result;
    }

    /// <summary>
    /// Splits a word high byte first: 0x1234 becomes 12 34.
    /// </summary>
    private byte[] ConvertFromWord(short data)
    {
      byte[] val = new byte[2];
      byte[] tmp_bytes = BitConverter.GetBytes(data);
      val[0] = tmp_bytes[1];
      val[1] = tmp_bytes[0];
      return val;
    }

    private byte[] ConvertFromWord(ushort data)
    {
      byte[] val = new byte[2];
      byte[] tmp_bytes = BitConverter.GetBytes(data);
      val[0] = tmp_bytes[1];
      val[1] = tmp_bytes[0];
      return val;
    }

    /// <summary>
    /// Big-endian 32-bit value: 00 01 00 02 gives 0x00010002, which is 65538. Too few bytes give
    /// uint.MaxValue.
    /// </summary>
    private uint ConvertToDWord(byte[] data, int StartIndex)
    {
      uint result;
      if (data.Length >= StartIndex + 4)
      {
        result = BitConverter.ToUInt32(new byte[4] { data[StartIndex + 3], data[StartIndex + 2], data[StartIndex + 1], data[StartIndex] }, 0);
      }
      else
      {
        result = uint.MaxValue;
      }
      return result;
    }

    /// <summary>
    /// Signed 32-bit value, high byte first: FF FF FF FF gives −1.
    /// </summary>
    private int ConvertToSDWord(byte[] data, int StartIndex)
    {
      int result;
      if (data.Length >= StartIndex + 2)
      {
        result = BitConverter.ToInt32(new byte[4] { data[StartIndex + 3], data[StartIndex + 2], data[StartIndex + 1], data[StartIndex] }, 0);
      }
      else
      {
        result = int.MaxValue;
      }
      return result;
    }

    /// <summary>
    /// Splits a 32-bit value high byte first, so the register holding the high half is sent first.
    /// </summary>
    private byte[] ConvertFromDWord(int data)
    {
      byte[] val = new byte[4];
      byte[] tmp_bytes = BitConverter.GetBytes(data);
      val[0] = tmp_bytes[3];
      val[1] = tmp_bytes[2];
      val[2] = tmp_bytes[1];
      val[3] = tmp_bytes[0];
      return val;
    }

    private byte[] ConvertFromDWord(uint data)
    {
      byte[] val = new byte[4];
      byte[] tmp_bytes = BitConverter.GetBytes(data);
      val[0] = tmp_bytes[3];
      val[1] = tmp_bytes[2];
      val[2] = tmp_bytes[1];
      val[3] = tmp_bytes[0];
      return val;
    }

    /// <summary>
    /// Returns the first register address of row start and the number of registers up to the end of
    /// row stop. Dword and float rows end one register past their own address. A first row at
    /// address 10 and a float last row at 20 give an end of 21 and a count of 12. An unknown type
    /// gives an end of 0, so the count becomes 1 minus the start address. On an exception it
    /// returns {0, 0}.
    /// </summary>
    private int[] GetRegistersAddress(int start, int stop)
    {
      try
      {
        int[] buf = new int[2];
        buf[0] = Convert.ToInt32(ds.Tables["MainDT"].Rows[start]["reg_adr"].ToString());
        switch (ds.Tables["MainDT"].Rows[stop]["var_type"].ToString())
        {
          case bits_byte:
          case bits_word:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString());
              break;
            }
          case us_byte:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString());
              break;
            }
          case s_byte:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString());
              break;
            }
          case us_word:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString());
              break;
            }
          case s_word:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString());
              break;
            }
          case us_dword:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString()) + 1;
              break;
            }
          case s_dword:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString()) + 1;
              break;
            }
          case s_float:
            {
              buf[1] = Convert.ToInt32(ds.Tables["MainDT"].Rows[stop]["reg_adr"].ToString()) + 1;
              break;
            }
          default:
            {
              buf[1] = 0;
              break;
            }
        }
        // Turns the end address into an inclusive count: 21 − 10 + 1 = 12.
        buf[1] = buf[1] - buf[0];
        buf[1] = buf[1] + 1;
        return buf;
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
        return new int[2];
      }
    }

    /// <summary>
    /// Bit position of a single-bit mask: 8 gives 3. Any other mask, including 0, gives 0.
    /// </summary>
    private int get_2pow(int mask)
    {
      int ne = 0;
      for (int oi = 0; oi < 32; oi++)
      {
        if (mask == (1 << oi))
        {
          ne = oi; break;
        }
      }
      return ne;
    }

    /// <summary>
    /// Matrix of powers with descending exponents: entry [i,j] is x_j^(N−i−1). For N = 3, row 0
    /// holds the squares, row 1 the values and row 2 ones.
    /// </summary>
    private double[,] get_a_array(int N, double[] x_data)
    {
      double[,] output = new double[N, N];
      for (int i_r = 0; i_r < N; i_r++)
      {
        for (int j_c = 0; j_c < N; j_c++)
        {
          output[i_r, j_c] = System.Math.Pow(x_data[j_c], N - i_r - 1);
        }
      }
      return output;
    }

    /// <summary>
    /// Solves a·k = b by Gaussian elimination without row swaps, then back substitution. a_data and
    /// double_data are changed in place. A zero pivot means dividing by zero, which for doubles
    /// yields infinities or NaN in the result rather than an exception. Example: [[1,1],[1,3]] with
    /// b [2,6] eliminates to row [0,2] with b 4, so k1 = 2 and k0 = 0.
    /// </summary>
    private double[] get_koef_gauss(int N, double[,] a_data, double[] double_data)
    {
      double[] okf = new double[N];
      double[] xks = new double[N];
      double sum = 0;

      // Прямой ход, получение системы, в которой матрица - верхнетреугольная
      for (int k = 0; k < N; k++)
        for (int i = k + 1; i < N; i++)
        {
          xks[i] = a_data[i, k] / a_data[k, k];
          double_data[i] -= xks[i] * double_data[k];
          a_data[i, k] = 0;
          for (int j = k + 1; j < N; j++)
            a_data[i, j] -= xks[i] * a_data[k, j];
        }

      // Обратный ход. Коэффициенты Okf найдены не сразу, а последовательно с использованием уже найденных коэффициентов
      okf[N - 1] = double_data[N - 1] / a_data[N - 1, N - 1];
      for (int i = N - 1; i >= 0; i--)
      {
        sum = 0;
        for (int j = i + 1; j < N; j++)
          sum += a_data[i, j] * okf[j];
        okf[i] = (double_data[i] - sum) / a_data[i, i];
      }
      return okf;
    }

    /// <summary>
    /// Sets the three device labels; names needs at least three entries.
    /// </summary>
    private void set_device_strings(string[] names)
    {
      device_id_l.Content = device_name_const + names[0];
      device_mod_l.Content = device_mod_const + names[1];
      device_ver_l.Content = device_ver_const + names[2];
    }

    /// <summary>
    /// Builds the interface for a freshly loaded table in the needed order: calculate_needed_data
    /// finds the ranges and special rows, grids_prepare makes the pages, set_menu_controls fills
    /// them, and the first page is shown.
    /// </summary>
    private void form_fill()
    {
      try
      {
        calculate_needed_data();
        grids_prepare();
        set_menu_controls();
        if (ds.MainMenu.Rows.Count > 0)
        {
          page_grids[0].Visibility = System.Windows.Visibility.Visible;
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Fills the selector with device_id and selects the empty first entry. That selection can
    /// raise device_select_cb_SelectionChanged, which resets the labels.
    /// </summary>
    private void device_select_fill()
    {
      ArrayList buf = new ArrayList();
      buf.AddRange(device_id);
      device_select_cb.ItemsSource = buf;
      device_select_cb.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the register table for an id of the form name-mod-ver. read_device_table loads the
    /// device catalogue. Name, modification and version are matched in turn through its relations
    /// using Contains, with the first match winning, and the version's first reg_table child gives
    /// table_name. The resource named "_" + table_name is parsed as XML into ds, FR menu flags are
    /// cleared when facility is on, and form_fill builds the pages. Any failed step shows a message
    /// and closes the window.
    /// </summary>
    private void read_table(string name)
    {
      try
      {
        if (name.Contains("-"))
        {
          string[] ds_name = name.Split(new char[] { '-' });
          if (ds_name.Length == 3)
          {
            read_device_table();
            int ind_d_name = -1;
            int ind_d_mod = -1;
            int ind_d_ver = -1;
            string table_name = "";
            for (int i = 0; i < ds_dt.device_name.Rows.Count; i++)
            {
              if (ds_dt.device_name.Rows[i]["name"].ToString().Contains(ds_name[0]))
              {
                // The matched id is then used as a Rows index, so catalogue ids have to equal row
                // positions.
                ind_d_name = (int)ds_dt.device_name.Rows[i]["id"];
                break;
              }
              else
              {
                ind_d_name = -1;
              }
            }
            if (ind_d_name != -1)
            {
              DataRow[] rows = ds_dt.device_name.Rows[ind_d_name].GetChildRows(ds_dt.Relations["device_name_device_mod"]);
              if (rows.Length > 0)
              {
                for (int i = 0; i < rows.Length; i++)
                {
                  if (rows[i]["mod"].ToString().Contains(ds_name[1]))
                  {
                    ind_d_mod = (int)rows[i]["id"];
                    break;
                  }
                  else
                  {
                    ind_d_mod = -1;
                  }
                }
                if (ind_d_mod != -1)
                {
                  DataRow[] rows_2 = ds_dt.device_mod.Rows[ind_d_mod].GetChildRows(ds_dt.Relations["device_mod_device_ver"]);
                  if (rows_2.Length > 0)
                  {
                    for (int i = 0; i < rows_2.Length; i++)
                    {
                      if (rows_2[i]["version"].ToString().Contains(ds_name[2]))
                      {
                        ind_d_ver = (int)rows_2[i]["id"];
                        break;
                      }
                      else
                      {
                        ind_d_ver = -1;
                      }
                    }
                    if (ind_d_ver != -1)
                    {
                      DataRow[] rws = ds_dt.device_ver.Rows[ind_d_ver].GetChildRows(ds_dt.Relations["device_ver_device_reg_table"]);
                      if (rws.Length > 0)
                      {
                        table_name = rws[0]["table_name"].ToString();
                      }
                    }
                    else
                    {
                      MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
                      this.Close();
                    }
                  }
                  else
                  {
                    MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
                    this.Close();
                  }
                }
                else
                {
                  MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
                  this.Close();
                }
              }
            }
            else
            {
              MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
              this.Close();
            }
            if (!String.IsNullOrEmpty(table_name))
            {
              XDocument xdoc = new XDocument();
              ResourceManager RM = test19xx.Properties.Resources.ResourceManager;
              ResourceSet RS = RM.GetResourceSet(CultureInfo.CurrentCulture, true, true);
              IDictionaryEnumerator DE = RS.GetEnumerator();
              bool dok = false;
              // Scans the whole resource set; the first entry with the right key that parses as
              // XML is kept.
              while (DE.MoveNext())
              {
                if (DE.Entry.Key.ToString() == ("_" + table_name))
                {
                  try
                  {
                    if (!dok)
                    {
                      xdoc = XDocument.Parse(DE.Entry.Value.ToString());
                      dok = true;
                    }
                  }
                  catch
                  {
                    dok = false;
                  }
                }
              }
              if (dok)
              {
                try
                {
                  if (ds != null)
                  {
                    ds.Clear();
                  }
                  ds.ReadXml(xdoc.CreateReader());
                  // With facility on, FR menus lose their FR flag, so grids_prepare does not
                  // collapse their pages.
                  if (facility && ds.MainMenu.Rows.Count > 0)
                  {
                    for (int i = 0; i < ds.MainMenu.Rows.Count; i++)
                    {
                      if ((bool)ds.MainMenu.Rows[i]["FR"])
                      {
                        ds.MainMenu.Rows[i]["FR"] = false;
                      }
                    }
                  }
                  // Replaces any label text appended earlier with the prefixed name, modification
                  // and version.
                  set_device_strings(ds_name);
                  form_fill();
                }
                catch
                {
                  ds = null;
                  MessageBox.Show("Ошибка создания формы.\nПрограмма будет закрыта");
                  this.Close();
                }
              }
              else
              {
                ds = null;
                MessageBox.Show("Таблица регистров не найдена.\nПрограмма будет закрыта");
                this.Close();
              }
            }
            else
            {
              MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
              this.Close();
            }
          }
          else
          {
            MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
            this.Close();
          }
        }
        else
        {
          MessageBox.Show("Устройство не зарегистрировано в программе. \n Программа будет закрыта.");
          this.Close();
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Loads the device catalogue from the device_tables resource into ds_dt. On failure ds_dt is
    /// set to null and the window closes.
    /// </summary>
    private void read_device_table()
    {
      XDocument xds = new XDocument();
      ResourceManager RMDT = test19xx.Properties.Resources.ResourceManager;
      ResourceSet RSDT = RMDT.GetResourceSet(CultureInfo.CurrentCulture, true, true);
      IDictionaryEnumerator DEDT = RSDT.GetEnumerator();
      bool doktd = false;
      while (DEDT.MoveNext())
      {
        DictionaryEntry DEA = DEDT.Entry;
        if (DEA.Key.ToString() == "device_tables")
        {
          try
          {
            if (!doktd)
            {
              xds = XDocument.Parse(DEDT.Entry.Value.ToString());
              doktd = true;
            }
          }
          catch
          {
            doktd = false;
          }
        }
      }
      if (doktd)
      {
        try
        {
          if (ds_dt != null)
          {
            ds_dt.Clear();
          }
          ds_dt.ReadXml(xds.CreateReader());
        }
        catch (Exception ex)
        {
          ds_dt = null;
          MessageBox.Show("Ошибка создания формы.\nПрограмма будет закрыта\n" + ex.ToString());
          this.Close();
        }
      }
      else
      {
        ds_dt = null;
        MessageBox.Show("Таблица регистров не найдена.\nПрограмма будет закрыта");
        this.Close();
      }
    }

    /// <summary>
    /// Replaces MainGrid's children with one hidden page per menu row. Pages come MainMenu rows
    /// first, then SubMenu1, then SubMenu2; with 3, 2 and 1 rows, page 4 is SubMenu1 row 1.
    /// MainMenu pages flagged FR are Collapsed instead of Hidden. The method ends by marking the
    /// first MainMenu row as selected, which throws when MainMenu is empty; form_fill's catch then
    /// logs the exception.
    /// </summary>
    private void grids_prepare()
    {
      if (MainGrid.Children.Count > 0)
      {
        MainGrid.Children.Clear();
      }
      page_grids = new Grid[ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count + ds.SubMenu2.Rows.Count];
      for (int i = 0; i < (ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count + ds.SubMenu2.Rows.Count); i++)
      {
        page_grids[i] = new Grid();
        page_grids[i].Name = "page_grid" + i.ToString();
        page_grids[i].HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        page_grids[i].VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        page_grids[i].Width = double.NaN;
        page_grids[i].Height = double.NaN;
        page_grids[i].Margin = new Thickness(2);
        page_grids[i].Visibility = System.Windows.Visibility.Hidden;
        page_grids[i].ShowGridLines = false;
        MainGrid.Children.Add(page_grids[i]);
        if (i < ds.MainMenu.Rows.Count)
        {
          if ((bool)ds.MainMenu.Rows[i]["FR"])
          {
            page_grids[i].Visibility = System.Windows.Visibility.Collapsed;
          }
          set_columns_and_rows_for_grid(i, ds.MainMenu.TableName);
        }
        else if (i >= ds.MainMenu.Rows.Count && i < (ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count))
        {
          set_columns_and_rows_for_grid(i, ds.SubMenu1.TableName);
        }
        else if (i >= (ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count) && i < (ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count + ds.SubMenu2.Rows.Count))
        {
          set_columns_and_rows_for_grid(i, ds.SubMenu2.TableName);
        }
      }
      ds.MainMenu.Rows[0]["IsSelected"] = true;
    }

    /// <summary>
    /// Gives a page column_number + 2 columns and one row per grid row, all auto-sized with a
    /// minimum of 10. menu_id is the page index; it is turned back into a row of the named table by
    /// subtracting the row counts of the tables before it.
    /// </summary>
    private void set_columns_and_rows_for_grid(int menu_id, string grid_name)
    {
      try
      {
        ColumnDefinition gridCol;
        RowDefinition gridRow;
        int ind_grid_arr = menu_id;
        if (grid_name == ds.MainMenu.TableName)
        {
          ind_grid_arr = menu_id;
        }
        else if (grid_name == ds.SubMenu1.TableName)
        {
          ind_grid_arr = menu_id - ds.MainMenu.Rows.Count;
        }
        else if (grid_name == ds.SubMenu2.TableName)
        {
          ind_grid_arr = menu_id - ds.MainMenu.Rows.Count - ds.SubMenu1.Rows.Count;
        }
        // Child rows of the menu row through the relation named after the table, for example
        // MainMenu_MainMenuGrid; each child is one row of the page.
        DataRow[] rows = ds.Tables[grid_name].Rows[ind_grid_arr].GetChildRows(ds.Relations[grid_name + "_" + grid_name + "Grid"]);
        if (rows.Length > 0)
        {
          for (int i = 0; i < (int)rows[0]["column_number"] + 2; i++)
          {
            gridCol = new ColumnDefinition();
            gridCol.Width = new GridLength();
            gridCol.MinWidth = 10;
            page_grids[menu_id].ColumnDefinitions.Add(gridCol);
          }
          for (int i = 0; i < rows.Length; i++)
          {
            gridRow = new RowDefinition();
            gridRow.MinHeight = 10;
            gridRow.Height = new GridLength();
            page_grids[menu_id].RowDefinitions.Add(gridRow);
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Fills every page. For each menu table, page j holds menu row j minus that table's start
    /// offset, using the same ordering as grids_prepare.
    /// </summary>
    private void set_menu_controls()
    {
      try
      {
        string[] row_name = new string[3] { ds.MainMenu.TableName, ds.SubMenu1.TableName, ds.SubMenu2.TableName };
        int[] start_ind = new int[3] { 0, ds.MainMenu.Rows.Count, ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count };
        int[] end_ind = new int[3] { ds.MainMenu.Rows.Count, ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count, ds.MainMenu.Rows.Count + ds.SubMenu1.Rows.Count + ds.SubMenu2.Count };
        for (int i = 0; i < row_name.Length; i++)
        {
          if (ds.Tables[row_name[i]].Rows.Count > 0)
          {
            for (int j = start_ind[i]; j < end_ind[i]; j++)
            {
              set_grid_controls(j, j - start_ind[i], row_name[i]);
            }
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Places the controls of one page. Each grid row becomes a page row, and each cell in
    /// column0..column4 is a descriptor that detect_control parses; its second field picks the
    /// builder. Cells that parse to fewer than three fields stay empty. Only five column names
    /// exist, so a column_number above 3 throws; the page is then left partly filled and the error
    /// is logged.
    /// </summary>
    private void set_grid_controls(int menu_id, int menu_row_id, string table_name)
    {
      try
      {
        string[] column_names = new string[5] { "column0", "column1", "column2", "column3", "column4" };
        DataRow[] rows;
        rows = ds.Tables[table_name].Rows[menu_row_id].GetChildRows(ds.Relations[table_name + "_" + table_name + "Grid"]);
        if (rows.Length > 0)
        {
          for (int i = 0; i < (int)rows[0]["column_number"] + 2; i++)
          {
            for (int j = 0; j < rows.Length; j++)
            {
              // Field 3 of the descriptor comes back replaced by a measured width, which the
              // builders read as their control width.
              string[] cs = detect_control(rows[j][column_names[i]].ToString());
              if (cs.Length > 2)
              {
                switch (cs[1])
                {
                  case label_control:
                    {
                      set_label_to_grid(page_grids[menu_id], i, j, rows[j][column_names[i]].ToString(), cs);
                      break;
                    }
                  case text_control:
                    {
                      set_textbox_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case combo_control:
                    {
                      set_combobox_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case led_control:
                  case ch_button_control:
                    {
                      set_led_control_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case check_control:
                    {
                      set_check_control_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case bitsgrid_control:
                    {
                      set_bitsgrid_control_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case calib_button:
                    {
                      set_calib_button_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case calib_status:
                  case calib_k0:
                  case calib_k1:
                  case calib_k2:
                  case calib_k3:
                  case calib_k4:
                  case calib_k5:
                    {
                      set_calib_status_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                  case calib_control_p0:
                  case calib_control_p1:
                  case calib_control_p2:
                  case calib_control_p3:
                  case calib_control_p4:
                  case calib_control_p5:
                    {
                      set_calib_control_to_grid(page_grids[menu_id], i, j, cs);
                      break;
                    }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    /// <summary>
    /// Adds a label with the cell's raw text. Its width is field 3 of the descriptor or, when that
    /// does not parse, the measured width of the text.
    /// </summary>
    private void set_label_to_grid(Grid gr_s, int column_ind, int row_ind, string label_content, string[] conts)
    {
      Label lab = new Label();
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string(label_content);
        mw = s_wh[1];
      }
      lab.Content = label_content;
      lab.Width = mw;
      lab.MaxWidth = mw;
      lab.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      lab.VerticalAlignment = VerticalAlignment.Stretch;
      lab.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
      lab.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      Grid.SetColumn(lab, column_ind);
      Grid.SetRow(lab, row_ind);
      gr_s.Children.Add(lab);
    }

    /// <summary>
    /// Adds a text box two-way bound to the value of the MainDT row named in field 0, with field 2
    /// as the string format. Integer and float types get a validation rule for their range,
    /// narrowed to min_value..max_value when both are set; with only one of them set, a message
    /// appears and no rule is added. Address rows use AdressValidationRule instead. Read-only IR
    /// rows get a read-only box using StrConverter, writable rows get an editable box with a write
    /// button, and other rows get an editable box with no button.
    /// </summary>
    private void set_textbox_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("123456789ABCDEF");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
        throw new Exception("not int number");
      TextBox tb = new TextBox();
      // This text is replaced by the bound value once SetBinding runs.
      tb.Text = ds.Tables["MainDT"].Rows[id_in_dt]["reg_name"].ToString();
      tb.MaxWidth = tb.Width = mw;
      tb.Margin = new Thickness(3);
      tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      tb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
      tb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      tb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      tb.MouseDoubleClick += new MouseButtonEventHandler(tbx_MouseDoubleClick);
      Binding b = new Binding();
      b.Source = ds.Tables["MainDT"];
      b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
      b.Mode = BindingMode.TwoWay;
      b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      switch (ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim())
      {
        case bits_byte:
        case bits_word:
          {
            break;
          }
        case us_byte:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new ByteValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new ByteValidationRule());
            }
            break;
          }
        case s_byte:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new SByteValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new SByteValidationRule());
            }
            break;
          }
        case us_word:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new WordValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new WordValidationRule());
            }
            break;
          }
        case s_word:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new SWordValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new SWordValidationRule());
            }
            break;
          }
        case us_dword:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new DWordValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new DWordValidationRule());
            }
            break;
          }
        case s_dword:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new SDWordValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new SDWordValidationRule());
            }
            break;
          }
        case s_float:
          {
            b.ValidatesOnDataErrors = true;
            b.NotifyOnValidationError = true;
            if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) && !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              b.ValidationRules.Add(new FloatValidationRuleMinMax(ds.MainDT.Rows[id_in_dt]["min_value"].ToString(), ds.MainDT.Rows[id_in_dt]["max_value"].ToString()));
            }
            else if (!String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["min_value"].ToString()) || !String.IsNullOrEmpty(ds.MainDT.Rows[id_in_dt]["max_value"].ToString()))
            {
              MessageBox.Show("Error in max or min value");
            }
            else
            {
              b.ValidationRules.Add(new FloatValidationRule());
            }
            break;
          }
      }
      b.StringFormat = conts[2].Trim();
      if (ds.Tables["MainDT"].Rows[id_in_dt]["var_specs"].ToString() == specstrings[(int)SpecialString.address])
      {
        b.ValidatesOnDataErrors = true;
        b.ValidatesOnExceptions = true;
        b.NotifyOnValidationError = true;
        // Address rows keep only the address rule; it replaces any type rule added above.
        if (b.ValidationRules.Count > 0)
          b.ValidationRules.Clear();
        b.ValidationRules.Add(new AdressValidationRule());
      }
      if (!(bool)ds.MainDT.Rows[id_in_dt]["reg_write"])
      {
        if (ds.Tables["MainDT"].Rows[id_in_dt]["reg_type"].ToString() == "IR")
        {
          // StrConverter receives the type and the format together as "type;format".
          b.ConverterCulture = CultureInfo.CurrentCulture;
          b.ConverterParameter = ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() + ";" + conts[2].Trim();
          b.Converter = new StrConverter();
          tb.IsReadOnly = true;
          tb.Style = (Style)Application.Current.Resources["textBoxRead"];
        }
        else
        {
          // Non-writable rows outside IR stay editable. Their edits are sent only when a larger
          // queued write, such as the command write of the whole range, covers the row.
          tb.IsReadOnly = false;
          tb.GotFocus += new RoutedEventHandler(textbox_GotFocus);
          tb.LostFocus += new RoutedEventHandler(textbox_LostFocus);
          tb.Style = (Style)Application.Current.Resources["textBoxInError"];
        }
        tb.SetBinding(TextBox.TextProperty, b);
        Grid.SetColumn(tb, column_ind);
        Grid.SetRow(tb, row_ind);
        gr_s.Children.Add(tb);
      }
      else
      {
        tb.IsReadOnly = false;
        tb.GotFocus += new RoutedEventHandler(textbox_GotFocus);
        tb.LostFocus += new RoutedEventHandler(textbox_LostFocus);
        tb.Style = (Style)Application.Current.Resources["textBoxInError"];
        tb.SetBinding(TextBox.TextProperty, b);
        // Writable rows sit in a two-column grid, with the box and the button each as wide as the
        // box.
        Grid gr = new Grid();
        ColumnDefinition gc = new ColumnDefinition();
        gc.Width = new GridLength(tb.Width);
        gr.ColumnDefinitions.Add(gc);
        gc = new ColumnDefinition();
        gc.Width = new GridLength(tb.Width);
        gr.ColumnDefinitions.Add(gc);
        RowDefinition gr_r = new RowDefinition();
        gr.RowDefinitions.Add(gr_r);
        Grid.SetColumn(tb, 0);
        Grid.SetRow(tb, 0);
        gr.Children.Add(tb);
        Button bt = new Button();
        // The button's Tag carries the row id, which bt_Click uses as a row index.
        bt.Tag = ds.Tables["MainDT"].Rows[id_in_dt]["id"].ToString();
        bt.Content = "Записать";
        bt.Click += new RoutedEventHandler(bt_Click);
        bt.Margin = new Thickness(2);
        Grid.SetColumn(bt, 1);
        Grid.SetRow(bt, 0);
        gr.Children.Add(bt);
        Grid.SetColumn(gr, column_ind);
        Grid.SetRow(gr, row_ind);
        gr_s.Children.Add(gr);
      }
    }

    /// <summary>
    /// Adds a combo box whose items are the data column of the row's combo_mt children, in order.
    /// SelectedIndex is two-way bound to value through ComboConverter with parameter "type;0". A
    /// row without combo children throws, which ends set_grid_controls for that page.
    /// </summary>
    private void set_combobox_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SADQWERTBVCZXZ");
        mw = s_wh[1];
      }
      ComboBox cb = new ComboBox();
      cb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      cb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
      cb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      cb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      cb.Margin = new Thickness(3);
      // The width is the measured text plus 20.
      cb.MaxWidth = cb.Width = mw + 20;
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }
      DataRow[] rw = ds.MainDT.Rows[Convert.ToInt32(conts[0])].GetChildRows(ds.Relations["MainDT_combo_mt"]);
      if (rw.Length > 0)
      {
        ArrayList acr = new ArrayList();
        for (int i = 0; i < rw.Length; i++)
        {
          acr.Add(rw[i]["data"].ToString());
        }
        cb.ItemsSource = acr;
      }
      else
      {
        throw new Exception("not valid relation");
      }

      Binding b = new Binding();
      b.Converter = new ComboConverter();
      b.ConverterCulture = CultureInfo.CurrentCulture;
      b.ConverterParameter = ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() + ";0";
      b.Source = ds.Tables["MainDT"];
      b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
      b.Mode = BindingMode.TwoWay;
      b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      cb.SetBinding(Selector.SelectedIndexProperty, b);
      Grid.SetColumn(cb, column_ind);
      Grid.SetRow(cb, row_ind);
      gr_s.Children.Add(cb);
    }

    /// <summary>
    /// Adds a grid of toggle buttons, one per bit set in mask (field 5, default 0xFFFF for all 16
    /// bits). Field 4 gives the buttons per row (default 1); columns are added while the first row
    /// fills, and later buttons wrap onto new rows. With mask 0x0F and 2 per row, bits 0 and 1 fill
    /// row 0 and bits 2 and 3 fill row 1. Each button binds bit i of value; captions come from the
    /// row's single led_mt child, and nothing is added unless there is exactly one such child.
    /// </summary>
    private void set_led_control_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SAD");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }
      int col_num;
      if (!int.TryParse(conts[4], out col_num))
      {
        col_num = 1;
      }
      int mask;
      if (!int.TryParse(conts[5], out mask))
      {
        mask = 0xFFFF;
      }
      DataRow[] rw = ds.MainDT.Rows[id_in_dt].GetChildRows(ds.Relations["MainDT_led_mt"]);
      if (rw.Length == 1)
      {
        Grid gr_p = new Grid();
        gr_p.ShowGridLines = false;
        gr_p.Margin = new Thickness(3);
        int col = 0;
        int row = 0;
        RowDefinition rw_def = new RowDefinition();
        gr_p.RowDefinitions.Add(rw_def);
        string[] strarr = new string[16] { "bit0s", "bit1s", "bit2s", "bit3s", "bit4s", "bit5s", "bit6s", "bit7s", "bit8s", "bit9s", "bit10s", "bit11s", "bit12s", "bit13s", "bit14s", "bit15s" };
        for (int i = 0; i < strarr.Length; i++)
        {
          if ((mask & (1 << i)) != 0)
          {
            // Columns are added only while the first row fills, so later rows reuse them.
            if (col < col_num && row == 0)
            {
              ColumnDefinition col_def = new ColumnDefinition();
              col_def.Width = new GridLength(mw + 10);
              col_def.MaxWidth = mw + 10;
              gr_p.ColumnDefinitions.Add(col_def);
            }
            else if (col >= col_num)
            {
              col = 0;
              rw_def = new RowDefinition();
              gr_p.RowDefinitions.Add(rw_def);
              row++;
            }

            ToggleButton tbt = new ToggleButton();
            tbt.Name = "togbut" + i.ToString();
            tbt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            tbt.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            tbt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            tbt.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            tbt.Margin = new Thickness(1);
            tbt.IsChecked = false;
            tbt.Width = tbt.MaxWidth = mw;
            Binding b = new Binding();
            b.Source = ds.Tables["MainDT"];
            b.ConverterCulture = CultureInfo.CurrentCulture;
            // Bit types other than bits_byte and bits_word leave the binding with no path or
            // converter.
            if (ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() == bits_byte)
            {
              b.ConverterParameter = i.ToString();
              b.Converter = new BitsByteConverter();
              b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
            }
            else if (ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() == bits_word)
            {
              b.ConverterParameter = i.ToString();
              b.Converter = new BitsWordConverter();
              b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
            }
            b.Mode = BindingMode.TwoWay;
            b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            tbt.SetBinding(ToggleButton.IsCheckedProperty, b);
            // Only led entries take the led style; checked-button entries keep the default toggle
            // look.
            if (conts[1] == led_control)
            {
              tbt.Style = (Style)Application.Current.Resources["led_style_TB"];
            }
            if (String.IsNullOrEmpty(rw[0][strarr[i]].ToString()))
            {
              tbt.Content = "JOPA";
            }
            else
            {
              tbt.Content = rw[0][strarr[i]].ToString().Trim();
            }
            // IR rows cannot be clicked, so their buttons only display the bits. Other rows send
            // clicks to togbut_Checked and togbut_Unchecked.
            if (ds.Tables["MainDT"].Rows[id_in_dt]["reg_type"].ToString() == "IR")
            {
              tbt.IsHitTestVisible = false;
            }
            else
            {
              tbt.Checked += new RoutedEventHandler(togbut_Checked);
              tbt.Unchecked += new RoutedEventHandler(togbut_Unchecked);
            }
            Grid.SetColumn(tbt, col);
            Grid.SetRow(tbt, row);
            gr_p.Children.Add(tbt);
            col++;
          }
        }
        Grid.SetColumn(gr_p, column_ind);
        Grid.SetRow(gr_p, row_ind);
        gr_s.Children.Add(gr_p);
      }
    }

    /// <summary>
    /// Same layout and binding as set_led_control_to_grid, but using check boxes handled by
    /// checkbox_Checked and checkbox_Unchecked, which only queue writes.
    /// </summary>
    private void set_check_control_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SAD");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }
      int col_num;
      if (!int.TryParse(conts[4], out col_num))
      {
        col_num = 1;
      }
      int mask;
      if (!int.TryParse(conts[5], out mask))
      {
        mask = 0xFFFF;
      }
      DataRow[] rw = ds.MainDT.Rows[id_in_dt].GetChildRows(ds.Relations["MainDT_led_mt"]);
      if (rw.Length == 1)
      {
        Grid gr_p = new Grid();
        gr_p.ShowGridLines = false;
        gr_p.Margin = new Thickness(3);
        int col = 0;
        int row = 0;
        RowDefinition rw_def = new RowDefinition();
        gr_p.RowDefinitions.Add(rw_def);
        string[] strarr = new string[16] { "bit0s", "bit1s", "bit2s", "bit3s", "bit4s", "bit5s", "bit6s", "bit7s", "bit8s", "bit9s", "bit10s", "bit11s", "bit12s", "bit13s", "bit14s", "bit15s" };
        for (int i = 0; i < strarr.Length; i++)
        {
          if ((mask & (1 << i)) != 0)
          {
            if (col < col_num && row == 0)
            {
              ColumnDefinition col_def = new ColumnDefinition();
              col_def.Width = new GridLength(mw + 10);
              col_def.MaxWidth = mw + 10;
              gr_p.ColumnDefinitions.Add(col_def);
            }
            else if (col >= col_num)
            {
              col = 0;
              rw_def = new RowDefinition();
              gr_p.RowDefinitions.Add(rw_def);
              row++;
            }

            CheckBox tbt = new CheckBox();
            tbt.Name = check_control + i.ToString();
            tbt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            tbt.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            tbt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            tbt.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            tbt.Margin = new Thickness(1);
            tbt.IsChecked = false;
            tbt.Width = tbt.MaxWidth = mw;
            Binding b = new Binding();
            b.Source = ds.Tables["MainDT"];
            b.ConverterCulture = CultureInfo.CurrentCulture;
            if (ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() == bits_byte)
            {
              b.ConverterParameter = i.ToString();
              b.Converter = new BitsByteConverter();
              b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
            }
            else if (ds.Tables["MainDT"].Rows[id_in_dt]["var_type"].ToString().Trim() == bits_word)
            {
              b.ConverterParameter = i.ToString();
              b.Converter = new BitsWordConverter();
              b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][value]");
            }
            b.Mode = BindingMode.TwoWay;
            b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            tbt.SetBinding(ToggleButton.IsCheckedProperty, b);
            if (String.IsNullOrEmpty(rw[0][strarr[i]].ToString()))
            {
              tbt.Content = "JOPA";
            }
            else
            {
              tbt.Content = rw[0][strarr[i]].ToString().Trim();
            }
            if (ds.Tables["MainDT"].Rows[id_in_dt]["reg_type"].ToString() == "IR")
            {
              tbt.IsHitTestVisible = false;
            }
            else
            {
              tbt.Checked += new RoutedEventHandler(checkbox_Checked);
              tbt.Unchecked += new RoutedEventHandler(checkbox_Unchecked);
            }
            Grid.SetColumn(tbt, col);
            Grid.SetRow(tbt, row);
            gr_p.Children.Add(tbt);
            col++;
          }
        }
        Grid.SetColumn(gr_p, column_ind);
        Grid.SetRow(gr_p, row_ind);
        gr_s.Children.Add(gr_p);
      }
    }

    /// <summary>
    /// Adds a grid sized by get_grid_size from the largest nrow and ncol among the row's BitsGrid
    /// children, then places each led or check child at its own cell; text and combo children are
    /// passed over. Each child points through MDTId at its own MainDT row, so one grid can mix bits
    /// of several registers.
    /// </summary>
    private void set_bitsgrid_control_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SAD");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }
      int[] gr_si = get_grid_size(id_in_dt);
      Grid main_rt = new Grid();
      main_rt.ShowGridLines = false;
      for (int i = 0; i < gr_si[0]; i++)
      {
        RowDefinition rd = new RowDefinition();
        main_rt.RowDefinitions.Add(rd);
      }
      for (int i = 0; i < gr_si[1]; i++)
      {
        ColumnDefinition cd = new ColumnDefinition();
        cd.Width = new GridLength(mw + 10);
        cd.MaxWidth = mw + 10;
        main_rt.ColumnDefinitions.Add(cd);
      }
      DataRow[] rw = ds.MainDT.Rows[id_in_dt].GetChildRows(ds.Relations["MainDT_BitsGrid"]);
      if (rw.Length > 0)
      {
        for (int i = 0; i < rw.Length; i++)
        {
          switch (rw[i]["type"].ToString())
          {
            case text_control:
              break;
            case combo_control:
              break;
            case led_control:
              set_led_in_bitsgrid(main_rt, rw[i], mw);
              break;
            case check_control:
              set_check_in_bitsgrid(main_rt, rw[i], mw);
              break;
          }
        }
      }
      Grid.SetColumn(main_rt, column_ind);
      Grid.SetRow(main_rt, row_ind);
      gr_s.Children.Add(main_rt);
    }

    /// <summary>
    /// Check box for one BitsGrid entry, bound to bit bitnumber of MainDT row MDTId, with bitn as
    /// its caption. IR rows only display.
    /// </summary>
    private void set_check_in_bitsgrid(Grid gr_t, DataRow dr, double mw)
    {
      CheckBox tbt = new CheckBox();
      tbt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      tbt.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
      tbt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      tbt.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      tbt.Margin = new Thickness(1);
      tbt.IsChecked = false;
      tbt.Width = tbt.MaxWidth = mw;
      Binding b = new Binding();
      b.Source = ds.Tables["MainDT"];
      b.ConverterCulture = CultureInfo.CurrentCulture;
      if (ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["var_type"].ToString().Trim() == bits_byte)
      {
        b.ConverterParameter = dr["bitnumber"].ToString();
        b.Converter = new BitsByteConverter();
        b.Path = new System.Windows.PropertyPath("DefaultView[" + dr["MDTId"].ToString() + "][value]");
      }
      else if (ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["var_type"].ToString().Trim() == bits_word)
      {
        b.ConverterParameter = dr["bitnumber"].ToString();
        b.Converter = new BitsWordConverter();
        b.Path = new System.Windows.PropertyPath("DefaultView[" + dr["MDTId"].ToString() + "][value]");
      }
      b.Mode = BindingMode.TwoWay;
      b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      tbt.SetBinding(ToggleButton.IsCheckedProperty, b);
      if (String.IsNullOrEmpty(dr["bitn"].ToString()))
      {
        tbt.Content = "JOPA";
      }
      else
      {
        tbt.Content = dr["bitn"].ToString().Trim();
      }
      if (ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["reg_type"].ToString() == "IR")
      {
        tbt.IsHitTestVisible = false;
      }
      else
      {
        tbt.Checked += new RoutedEventHandler(checkbox_Checked);
        tbt.Unchecked += new RoutedEventHandler(checkbox_Unchecked);
      }
      Grid.SetColumn(tbt, (int)dr["ncol"]);
      Grid.SetRow(tbt, (int)dr["nrow"]);
      gr_t.Children.Add(tbt);
    }

    /// <summary>
    /// Led toggle for one BitsGrid entry. Its style shows bitn when the bit is off and bitp when it
    /// is on, so the caption follows the bit.
    /// </summary>
    private void set_led_in_bitsgrid(Grid gr_t, DataRow dr, double mw)
    {
      ToggleButton tbt = new ToggleButton();
      tbt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      tbt.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
      tbt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      tbt.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      tbt.Margin = new Thickness(1);
      tbt.IsChecked = false;
      tbt.Width = tbt.MaxWidth = mw;
      Binding b = new Binding();
      b.Source = ds.Tables["MainDT"];
      b.ConverterCulture = CultureInfo.CurrentCulture;
      if (ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["var_type"].ToString().Trim() == bits_byte)
      {
        b.ConverterParameter = dr["bitnumber"].ToString();
        b.Converter = new BitsByteConverter();
        b.Path = new System.Windows.PropertyPath("DefaultView[" + dr["MDTId"].ToString() + "][value]");
      }
      else if (ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["var_type"].ToString().Trim() == bits_word)
      {
        b.ConverterParameter = dr["bitnumber"].ToString();
        b.Converter = new BitsWordConverter();
        b.Path = new System.Windows.PropertyPath("DefaultView[" + dr["MDTId"].ToString() + "][value]");
      }
      b.Mode = BindingMode.TwoWay;
      b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      tbt.SetBinding(ToggleButton.IsCheckedProperty, b);
      tbt.Style = set_style_led(dr["bitn"].ToString(), dr["bitp"].ToString());
      if(ds.Tables["MainDT"].Rows[(int)dr["MDTId"]]["reg_type"].ToString() == "IR")
      {
        tbt.IsHitTestVisible = false;
      }
      else
      {
        tbt.Checked += new RoutedEventHandler(togbut_Checked);
        tbt.Unchecked += new RoutedEventHandler(togbut_Unchecked);
      }
      Grid.SetColumn(tbt, (int)dr["ncol"]);
      Grid.SetRow(tbt, (int)dr["nrow"]);
      gr_t.Children.Add(tbt);
    }

    /// <summary>
    /// Adds the editor for one calibration point: a text box bound to setpoint column p&lt;k&gt; of
    /// the CalibDT row in field 0, with a check box below it bound to bit k of points_ready. The
    /// key calib_control_p3 splits on '_' into three parts; the last, p3, names the column, and its
    /// second character gives bit 3. Checking the box captures the point in calib_checkbox_Checked,
    /// and clearing it drops the point. The caption depends on reciproc.
    /// </summary>
    private void set_calib_control_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SAD");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }

      Grid gr = new Grid();
      gr.ShowGridLines = false;
      gr.Margin = new Thickness(3);
      ColumnDefinition col_d = new ColumnDefinition();
      col_d.Width = new GridLength(mw);
      gr.ColumnDefinitions.Add(col_d);
      gr.RowDefinitions.Add(new RowDefinition());
      gr.RowDefinitions.Add(new RowDefinition());

      CheckBox chk = new CheckBox();
      if ((bool)ds.CalibDT.Rows[id_in_dt]["reciproc"])
        chk.Content = "Запомнить";
      else
        chk.Content = "Измерить";
      chk.Margin = new Thickness(2);
      chk.Width = chk.MaxWidth = mw + 10;
      Binding ready_binding = new Binding();
      ready_binding.Source = ds.CalibDT;
      ready_binding.ConverterCulture = CultureInfo.CurrentCulture;
      if (conts[1].Trim().Contains(calib_control_p))
      {
        string control_name = conts[1].Trim();
        string[] name_parts = control_name.Split(new char[] { '_' });
        if (name_parts.Length == 3)
        {
              string point_name = name_parts[2].Trim();
              // Only the one digit after p is read.
              int bitpos = Convert.ToInt32(point_name.Substring(1, 1));
              ready_binding.ConverterParameter = bitpos;
              ready_binding.Converter = new BitsWordConverter();
              ready_binding.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][points_ready]");
        }
      }
      ready_binding.Mode = BindingMode.TwoWay;
      ready_binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      chk.SetBinding(ToggleButton.IsCheckedProperty, ready_binding);
      chk.Checked += new RoutedEventHandler(calib_checkbox_Checked);
      chk.Unchecked += new RoutedEventHandler(calib_checkbox_Unchecked);
      Grid.SetColumn(chk, 0);
      Grid.SetRow(chk, 1);
      gr.Children.Add(chk);

      TextBox tbt = new TextBox();
      tbt.Margin = new Thickness(2);
      tbt.Width = tbt.MaxWidth = mw;
      tbt.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      tbt.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
      tbt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      tbt.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      tbt.AutoWordSelection = false;
      tbt.MouseDoubleClick += new MouseButtonEventHandler(tbx_MouseDoubleClick);
      Binding point_binding = new Binding();
      point_binding.Source = ds.CalibDT;
      point_binding.ConverterParameter = "";
      point_binding.ValidatesOnDataErrors = true;
      point_binding.NotifyOnValidationError = true;
      point_binding.ValidationRules.Add(new FloatValidationRule());
      if (conts[1].Trim().Contains(calib_control_p))
      {
        string control_name = conts[1].Trim();
        string[] name_parts = control_name.Split(new char[] { '_' });
        if (name_parts.Length == 3)
        {
          point_binding.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][" + name_parts[2] + "]");
        }
      }
      point_binding.Mode = BindingMode.TwoWay;
      point_binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      point_binding.ValidatesOnDataErrors = true;
      point_binding.NotifyOnValidationError = true;
      point_binding.ValidationRules.Add(new FloatValidationRule());
      tbt.SetBinding(TextBox.TextProperty, point_binding);
      tbt.IsReadOnly = false;
      // textbox_GotFocus and textbox_LostFocus act only on MainDT bindings, so they take no action
      // for this CalibDT box.
      tbt.GotFocus += new RoutedEventHandler(textbox_GotFocus);
      tbt.LostFocus += new RoutedEventHandler(textbox_LostFocus);
      tbt.Style = (Style)Application.Current.Resources["textBoxInError"];
      Grid.SetColumn(tbt, 0);
      Grid.SetRow(tbt, 0);
      gr.Children.Add(tbt);
      Grid.SetColumn(gr, column_ind);
      Grid.SetRow(gr, row_ind);
      gr_s.Children.Add(gr);
    }

    /// <summary>
    /// Selects the whole text on a double-click.
    /// </summary>
    private void tbx_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      (sender as TextBox).SelectAll();
    }

    /// <summary>
    /// Adds Save and Reset buttons for the CalibDT row in field 0. Save is enabled through
    /// save_bool, which calib_checkbox_Checked sets after a fit; Reset is always enabled. Nothing
    /// is added in row 0 or column 0.
    /// </summary>
    private void set_calib_button_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      if (row_ind != 0 && column_ind != 0)
      {
        StackPanel sp = new StackPanel();
        Button btn = new Button();
        btn.Content = "Сохранить";
        btn.Tag = conts[0];
        btn.Margin = new Thickness(5);
        Binding bb = new Binding();
        bb.Source = ds.CalibDT;
        bb.Path = new System.Windows.PropertyPath("DefaultView[" + conts[0] + "][save_bool]");
        bb.Mode = BindingMode.TwoWay;
        bb.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        btn.SetBinding(Button.IsEnabledProperty, bb);
        btn.Click += new RoutedEventHandler(calib_button_save_koef_Click);
        sp.Children.Add(btn);
        btn = new Button();
        btn.Content = "Сбросить";
        btn.Margin = new Thickness(5, 0, 5, 5);
        btn.Tag = conts[0];
        btn.Click += new RoutedEventHandler(calib_button_clear_koef_Click);
        sp.Children.Add(btn);
        Grid.SetColumn(sp, column_ind);
        Grid.SetRow(sp, row_ind);
        gr_s.Children.Add(sp);
      }
    }

    /// <summary>
    /// Adds a read-only box on the CalibDT row in field 0. The calib_status key binds the status
    /// column; a key such as calib_k2 splits into two parts and binds column k2, with field 2 as
    /// the format.
    /// </summary>
    private void set_calib_status_to_grid(Grid gr_s, int column_ind, int row_ind, string[] conts)
    {
      double mw;
      if (!double.TryParse(conts[3], out mw))
      {
        double[] s_wh = get_max_width_height_of_string("SAD");
        mw = s_wh[1];
      }
      int id_in_dt;
      if (!int.TryParse(conts[0], out id_in_dt))
      {
        throw new Exception("not int number");
      }
      TextBox tb = new TextBox();
      tb.Margin = new Thickness(2);
      tb.Width = tb.MaxWidth = mw;
      tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      tb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
      tb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      tb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
      tb.AutoWordSelection = false;
      tb.MouseDoubleClick += new MouseButtonEventHandler(tbx_MouseDoubleClick);
      Binding b = new Binding();
      b.Source = ds.CalibDT;
      b.ConverterParameter = "";
      if(conts[1] == calib_status)
      {
        b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][status]");
      }
      if(conts[1].Trim().Contains(calib_k))
      {
        string control_name = conts[1].Trim();
        string[] name_parts = control_name.Split(new char[] { '_' });
        if (name_parts.Length == 2)
        {
          b.StringFormat = conts[2];
          b.Path = new System.Windows.PropertyPath("DefaultView[" + id_in_dt.ToString() + "][" + name_parts[1] + "]");
        }
      }
      b.Mode = BindingMode.TwoWay;
      b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      tb.SetBinding(TextBox.TextProperty, b);
      tb.IsReadOnly = true;
      tb.Style = (Style)Application.Current.Resources["textBoxRead"];
      Grid.SetColumn(tb, column_ind);
      Grid.SetRow(tb, row_ind);
      gr_s.Children.Add(tb);
    }

    /// <summary>
    /// Parses one grid cell. A descriptor has six ';'-separated fields: row id, control type,
    /// format, digits, per-row count and mask. When the id and digits parse, a sample string for
    /// the type is built from digits and the table, and field 3 is replaced by its measured width.
    /// Text without ';' becomes a label descriptor whose width is the text's width plus 10. Empty
    /// text or a wrong field count gives a one-element array, which set_grid_controls passes over.
    /// </summary>
    private string[] detect_control(string contr)
    {
      try
      {
        if (!String.IsNullOrEmpty(contr))
        {
          if (contr.Contains(";"))
          {
            string[] out_arr = contr.Split(new char[] { ';' });
            if (out_arr.Length == 6)
            {
              int ids, digit;
              if (int.TryParse(out_arr[0], out ids))
              {
                if (int.TryParse(out_arr[3], out digit))
                {
                  string buf = "";
                  switch (out_arr[1])
                  {
                    case label_control:
                      {
                        break;
                      }
                    case text_control:
                      {
                        buf = get_max_textbox_string(digit);
                        break;
                      }
                    case combo_control:
                      {
                        buf = get_max_combobox_string(ids, digit);
                        break;
                      }
                    case led_control:
                    case ch_button_control:
                      {
                        buf = get_max_led_string(ids, digit);
                        break;
                      }
                    case check_control:
                      {
                        buf = get_max_led_string(ids, digit);
                        break;
                      }
                    case bitsgrid_control:
                      {
                        buf = get_max_bitsgrid_string(ids, digit);
                        break;
                      }
                    case calib_button:
                      {
                        buf = get_max_calib_button_string(ids, digit);
                        break;
                      }
                    case calib_status:
                    case calib_k0:
                    case calib_k1:
                    case calib_k2:
                    case calib_k3:
                    case calib_k4:
                    case calib_k5:
                    case calib_control_p0:
                    case calib_control_p1:
                    case calib_control_p2:
                    case calib_control_p3:
                    case calib_control_p4:
                    case calib_control_p5:
                      {
                        buf = get_max_calib_string(ids, digit);
                        break;
                      }
                  }
                  double[] sz = get_max_width_height_of_string(buf);
                  out_arr[3] = sz[1].ToString();
                }
              }
              // When the id or digits do not parse, field 3 comes back unchanged, and the builders
              // measure their own width if it is not a number.
              return out_arr;
            }
            else
            {
              return new string[1] { "" };
            }
          }
          else
          {
            // The measured width already includes 10 from get_max_width_height_of_string, so plain
            // labels get 20 in all.
            double[] sz = get_max_width_height_of_string(contr);
            return new string[6] { "", label_control, "", (sz[1] + 10).ToString(), "", "" };
          }
        }
        else
        {
          return new string[1] { "" };
        }
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
        // Five empty fields pass the length test in set_grid_controls, but no type matches, so
        // nothing is placed.
        return new string[5] { "", "", "", "", "" };
      }
    }

    /// <summary>
    /// A run of digit zeros: 4 gives "0000".
    /// </summary>
    private string get_max_textbox_string(int digit)
    {
      StringBuilder out_s = new StringBuilder();
      for (int i = 0; i < digit; i++)
      {
        out_s.Append("0");
      }
      return out_s.ToString();
    }

    /// <summary>
    /// Longest combo item plus two spaces, padded to digit characters. With items On and Auto and
    /// digit 8, the result is "Auto" followed by four spaces.
    /// </summary>
    private string get_max_combobox_string(int id_t, int digit)
    {
      DataRow[] rws = ds.MainDT.Rows[id_t].GetChildRows(ds.Relations["MainDT_combo_mt"]);
      if (rws.Length > 0)
      {
        string av = "";
        for (int i = 0; i < rws.Length; i++)
        {
          if (av.Length < rws[i]["data"].ToString().Length)
          {
            av = rws[i]["data"].ToString();
          }
        }
        av += "  ";
        if (av.Length < digit + 2)
        {
          for (int i = av.Length; i < digit; i++)
          {
            av += " ";
          }
        }
        return av;
      }
      else
      {
        return "";
      }
    }

    /// <summary>
    /// Longest caption among the sixteen bit columns of the first led_mt child, padded the same
    /// way.
    /// </summary>
    private string get_max_led_string(int id_t, int digit)
    {
      string[] strarr = new string[16] { "bit0s", "bit1s", "bit2s", "bit3s", "bit4s", "bit5s", "bit6s", "bit7s", "bit8s", "bit9s", "bit10s", "bit11s", "bit12s", "bit13s", "bit14s", "bit15s" };
      DataRow[] rws = ds.MainDT.Rows[id_t].GetChildRows(ds.Relations["MainDT_led_mt"]);
      if (rws.Length > 0)
      {
        string av = "";
        for (int i = 0; i < strarr.Length; i++)
        {
          if (av.Length < rws[0][strarr[i]].ToString().Length)
          {
            av = rws[0][strarr[i]].ToString();
          }
        }
        av += "  ";
        if (av.Length < digit + 2)
        {
          for (int i = av.Length; i < digit; i++)
          {
            av += " ";
          }
        }
        return av;
      }
      else
      {
        return "";
      }
    }

    /// <summary>
    /// Longest bitn or bitp caption among the BitsGrid children, padded the same way; av only
    /// grows, so a shorter caption later on cannot replace it.
    /// </summary>
    private string get_max_bitsgrid_string(int id_t, int digit)
    {
      DataRow[] rws = ds.MainDT.Rows[id_t].GetChildRows(ds.Relations["MainDT_BitsGrid"]);
      if (rws.Length > 0)
      {
        string av = "";
        for (int i = 0; i < rws.Length; i++)
        {
          if (av.Length < rws[i]["bitn"].ToString().Length)
          {
            av = rws[i]["bitn"].ToString();
          }
          if (av.Length < rws[i]["bitp"].ToString().Length)
          {
            av = rws[i]["bitp"].ToString();
          }
        }
        av += "  ";
        if (av.Length < digit + 2)
        {
          for (int i = av.Length; i < digit; i++)
          {
            av += " ";
          }
        }
        return av;
      }
      else
      {
        return "";
      }
    }

    /// <summary>
    /// The longer of the check-box caption and a run of digit zeros: digit 10 gives ten zeros,
    /// digit 5 gives the caption.
    /// </summary>
    private string get_max_calib_string(int id_t, int digit)
    {
      string av = "Измерить";
      if (av.Length < digit)
      {
        string out_s = "";
        for (int i = 0; i < digit; i++)
        {
          out_s += "0";
        }
        return out_s;
      }
      else
      {
        return av;
      }
    }

    /// <summary>
    /// Same rule, using the nine-character save caption.
    /// </summary>
    private string get_max_calib_button_string(int id_t, int digit)
    {
      string av = "Сохранить";
      if (av.Length < digit)
      {
        string out_s = "";
        for (int i = 0; i < digit; i++)
        {
          out_s += "0";
        }
        return out_s;
      }
      else
      {
        return av;
      }
    }

    /// <summary>
    /// Measures str in the font set by the control_background style, or Tahoma 11 when that style
    /// sets none, and returns {height + 10, width + 10}. Callers take index 1 as the width. The
    /// style resource has to exist, or reading its Setters throws.
    /// </summary>
    private double[] get_max_width_height_of_string(string str)
    {
      double wd = 1;
      double hg = 1;
      string ffml = "Tahoma";
      int fz = 11;
      Style stl = (Style)Application.Current.Resources["control_background"];
      SetterBaseCollection scl = stl.Setters;
      foreach (Setter S in scl)
      {
        if (S.Property.Name == "FontFamily")
        {
          ffml = S.Value.ToString();
        }
        if (S.Property.Name == "FontSize")
        {
          fz = Convert.ToInt32(S.Value.ToString());
        }
      }
      FormattedText ftx = new FormattedText(str, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily(ffml), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), fz, Brushes.Black);
      hg = ftx.Height + 10;
      wd = ftx.WidthIncludingTrailingWhitespace + 10;
      return new double[2] { hg, wd };
    }

    /// <summary>
    /// Rows and columns needed for a BitsGrid: the largest nrow and ncol plus one, so nrow up to 2
    /// and ncol up to 3 give {3, 4}. No children give {0, 0}.
    /// </summary>
    private int[] get_grid_size(int id_t)
    {
      DataRow[] sts;
      sts = ds.MainDT.Rows[id_t].GetChildRows(ds.Relations["MainDT_BitsGrid"]);
      if (sts.Length > 0)
      {
        int ro, co;
        ro = 0;
        co = 0;
        for (int i = 0; i < sts.Length; i++)
        {
          if (ro < (int)sts[i]["nrow"]) ro = (int)sts[i]["nrow"];
          if (co < (int)sts[i]["ncol"]) co = (int)sts[i]["ncol"];
        }
        ro++;
        co++;
        return new int[2] { ro, co };
      }
      else
      {
        return new int[2];
      }
    }

    /// <summary>
    /// Centres the window on the primary screen using its actual size; it runs on every size
    /// change.
    /// </summary>
    private void center_form()
    {
      double ps_w = SystemParameters.PrimaryScreenWidth;
      double ps_h = SystemParameters.PrimaryScreenHeight;
      double m_w = this.ActualWidth;
      double m_h = this.ActualHeight;
      this.Left = ps_w / 2 - m_w / 2;
      this.Top = ps_h / 2 - m_h / 2;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Stops the timers and closes the port before the window closes.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      try
      {
        stop_Modbus();
      }
      catch (Exception ex)
      {
        if (debug_log)
        {
          logto.LogData(ex.ToString(), path_log);
        }
      }
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      center_form();
    }

    #region tester
    /// <summary>
    /// Test hook that flips save_bool of the first CalibDT row, which toggles whether that row's
    /// save button is enabled.
    /// </summary>
    private void test_menu_Click(object sender, RoutedEventArgs e)
    {
      if ((bool)ds.CalibDT.Rows[0]["save_bool"])
      {
        ds.CalibDT.Rows[0]["save_bool"] = false;
      }
      else
      {
        ds.CalibDT.Rows[0]["save_bool"] = true;
      }
    }
    #endregion
    #endregion
    #endregion
  }
}
