/*
 * Lets the user find a Modbus device on a serial port, choose its exchange settings, and then
 * closes the window with a dialog result. A search first sends one request at the address, baud
 * rate and parity taken from the controls. The reply or timeout comes back through the port's RFin
 * callback, sp_RFin. If that probe fails, or the user asks to keep looking, search_device steps
 * the address from adr_start_tb to adr_fin_tb, then moves to the next checked parity, then to the
 * next checked baud rate, reopening the port at each change. s_timer sends each next request one
 * tick later. The fields counter, counter_parity, c_stopbits, address, check_dev and search_cont
 * form the search state that these methods share.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ApplicationBasicSettings;
using System.IO.Ports;
using System.Windows.Threading;
using test19xx.datasets;
using System.Data;

namespace _19xxBaseSet
{
    /// <summary>
    /// Interaction logic for BazeSet.xaml
    /// </summary>
    public partial class BazeSet : Window
    {
        /// <summary>
        /// Question shown when the probe with the configured settings gets no valid reply;
        /// answering Yes starts the range scan in search_device.
        /// </summary>
        const String error_post_dev = "При указанных параметрах обмена и адресе устройство не обнаружено,продолжить поиск во всем диапазоне?";
        /// <summary>
        /// Stays true until BaseSet_Loaded has filled the controls, so the change handlers fired by
        /// InitControls setting ItemsSource, SelectedIndex and Text do not write those values back
        /// into aps.
        /// </summary>
        private bool first_update = true;
        /// <summary>
        /// Holds the chosen device as "t1-t2-t3", taken from a reply or from a results row;
        /// dis_button_Click sets it to null.
        /// </summary>
        public string Device_ID
        {
            get { return device_id; }
            set { device_id = value; }
        }

        /// <summary>
        /// Settings store read at load and written when a control changes or a device is accepted.
        /// </summary>
        AppSet aps = new AppSet();
        BririNor.MineSerialPort sp = new BririNor.MineSerialPort();
        /// <summary>
        /// Address being probed; during the range scan it runs from adr_start_tb up to adr_fin_tb.
        /// </summary>
        byte address = 0;
        /// <summary>
        /// True from start_modbus until the first reply or timeout is handled; search_device uses
        /// it to tell the probe with the configured settings apart from the scan steps.
        /// </summary>
        bool check_dev = false;
        /// <summary>
        /// Index into baudrate_table of the rate in use, kept in step with
        /// baudrate_cb.SelectedIndex.
        /// </summary>
        int counter = 0;
        /// <summary>
        /// Index into parity_table; the value 2 from check_parity_counter means no checked parity
        /// is left.
        /// </summary>
        int counter_parity = 0;
        /// <summary>
        /// Stop-bits value passed to OpenSimple during the scan, set by check_parity_counter: 1 for
        /// None, 0 for Even.
        /// </summary>
        int c_stopbits = 0;
        /// <summary>
        /// Interval of s_timer in milliseconds, the delay before each next request.
        /// </summary>
        int timer_seq = 1;
        /// <summary>
        /// s_timer fires once per probe: its Tick stops it and sends, and sp_RFin restarts it after
        /// handling the reply or timeout.
        /// </summary>
        DispatcherTimer s_timer = null, s_to_timer = null;
        string device_id = null;
        /// <summary>
        /// True while no search is running; search_button_Click uses it to choose between starting
        /// and stopping.
        /// </summary>
        bool start_stop = true;
        /// <summary>
        /// True in range-scan mode, where replies are added to the results table instead of opening
        /// the confirmation dialog.
        /// </summary>
        bool search_cont = false;

        /// <summary>
        /// Column names of the results table sdds.SDT.
        /// </summary>
        static string sdds_name_concate = "Concate", sdds_baud = "Baudrate", sdds_adr = "Address", sdds_parity = "Parity";
        /// <summary>
        /// Rates probed, indexed by counter and matching the checkboxes chbb0 to chbb5 in the same
        /// order.
        /// </summary>
        private static int[] baudrate_table = new int[]{230400, 115200, 57600, 28800, 14400, 9600};
        /// <summary>
        /// Indexed by counter_parity and parity_cb, and matching chbp0 (None) and chbp1 (Even).
        /// </summary>
        private static string[] parity_table = new string[] { "None", "Even" };
        private static int[] stopbits_table = new int[] {1, 2};
        private static int[] databits_table = new int[] {7, 8};
        /// <summary>
        /// When true, closing without a chosen result asks the user to confirm that the program
        /// will close.
        /// </summary>
        bool finish_str = false;
        /// <summary>
        /// Gates every LogData call in the catch blocks.
        /// </summary>
        bool debug_log = false;
        /// <summary>
        /// Set once the user accepts a device or dismisses the window; stop_modbus then closes the
        /// window, and BaseSet_Closing sets DialogResult to true.
        /// </summary>
        bool finish_program = false;
        private SearchDeviceDS sdds;
        BririNor.LogTo logto = new BririNor.LogTo();
        String path_log = "log.txt";


        /// <summary>
        /// Stores fin_str in finish_str; an exception from InitializeComponent is swallowed and
        /// logged only when debug_log is set.
        /// </summary>
        public BazeSet(bool fin_str)
        {
            try
            {
                finish_str = fin_str;
                InitializeComponent();
            }
            catch (Exception e)
            {
                if (debug_log)
                {
                    logto.LogData("Error in init BaseSet init \n" + e.ToString(), path_log);
                }
            }           
        }

        private void BaseSet_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs before first_update is cleared below, so the change handlers it triggers
                // leave aps untouched.
                InitControls();
                s_timer = new DispatcherTimer();
                s_to_timer = new DispatcherTimer();
                s_timer.Tick += new EventHandler(s_timer_Tick);

                // Every finished receive or timeout on the port arrives here, and this handler
                // drives the whole search.
                sp.RFin += new BririNor.Mydelegate(sp_RFin);
                sp.SearchD = true;
                first_update = false;
                start_stop = true;
                search_cont = false;
                // Results data set bound to the grid; search_button_Click clears it and sp_RFin
                // adds rows to it.
                sdds = (SearchDeviceDS)this.FindResource("searchDeviceDS");
            }
            catch (Exception err)
            {
                if (debug_log)
                {
                    logto.LogData("Error in init BaseSet_Loaded \n" + err.ToString(), path_log);
                }
            }
        }

        private void CheckInitData()
        {
        }

        /// <summary>
        /// Fills the combo boxes from the serial port names and the static tables, selecting the
        /// values saved in aps.
        /// </summary>
        private void InitControls()
        {
            try
            {
                String tst_s = "", tst_a = "";

                if (aps != null)
                {
                    //------инициализация выборки СОМ портов-----
                    string[] port_names = SerialPort.GetPortNames();
                    System.Collections.ArrayList list = new System.Collections.ArrayList();
                    if (port_names.Length > 0)
                    {
                        list.AddRange(port_names);
                        // Sorted so that the port list and the index searched below follow name
                        // order.
                        list.Sort();
                        comport_cb.ItemsSource = list;
                        comport_cb.SelectedIndex = 0;
                        tst_a = aps.Com;

                        // Selects the entry equal to aps.Com; the else branch keeps index 0 until
                        // a match is found, so an unknown saved port leaves the first sorted port
                        // selected.
                        for (int i = 0; i < list.Count; i++)
                        {
                            tst_s = list[i].ToString();
                            if (tst_s == tst_a)
                            {
                                comport_cb.SelectedIndex = i;
                                break;
                            }
                            else
                            {
                                comport_cb.SelectedIndex = 0;
                            }
                        }
                        //------инициализация выборки Baudrate-----
                        list = new System.Collections.ArrayList();
                        list.AddRange(baudrate_table);
                        baudrate_cb.ItemsSource = list;
                        tst_a = aps.Baudrate.ToString();
                        // Same matching for the baud rate; counter follows the index, so a saved
                        // rate of 9600 gives index 5, and an unknown rate gives 0 (230400).
                        for (int i = 0; i < list.Count; i++)
                        {
                            tst_s = list[i].ToString();
                            if (tst_s == tst_a)
                            {
                                baudrate_cb.SelectedIndex = counter = i;

                                break;
                            }
                            else
                            {
                                counter = baudrate_cb.SelectedIndex = 0;
                            }
                        }
                        //------инициализация выборки адреса-----
                        address_tb.Text = aps.Address.ToString();
                        address = aps.Address;
                        //------инициализация выборки четности-----
                        list = new System.Collections.ArrayList();
                        list.AddRange(parity_table);
                        parity_cb.ItemsSource = list;
                        // aps.Parity is used directly as the index into parity_table.
                        counter_parity = aps.Parity;
                        parity_cb.SelectedIndex = aps.Parity;
                        
                        aps.Interval = 200;
                        aps.Timeout = 250;

                    }
                    else
                    {
                        // With no ports, a placeholder entry is shown and the search and settings
                        // controls are disabled, so no search can start.
                        list.Add("Портов не обнаружено");
                        comport_cb.ItemsSource = list;
                        comport_cb.SelectedIndex = 0;
                        search_button.IsEnabled = false;
                        address_tb.IsEnabled = false;
                        baudrate_cb.IsEnabled = false;
                        parity_cb.IsEnabled = false;
                    }
                }
                else
                {
                    if (debug_log)
                    {
                        logto.LogData("Error in InitControls aps = null", path_log);
                    }
                }

            }
            catch (Exception e)
            {
                if (debug_log)
                {
                    logto.LogData("Error in InitControls \n" + e.ToString(), path_log);
                }
            }
        }

        /// <summary>
        /// Stops the timer and closes the port. With finish_program set, it sets DialogResult to
        /// true. Otherwise, when finish_str is set, Yes sets it to false and No cancels the close.
        /// When neither flag is set, the window closes with no result set.
        /// </summary>
        private void BaseSet_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (s_timer != null)
            {
                s_timer.Stop();
            }
            if (sp != null)
            {
                sp.Close();
            }
            if (finish_program)
            {
                DialogResult = true;
            }
            else
            {
                if (finish_str)
                {
                    MessageBoxResult dr = MessageBox.Show("Программа будет закрыта", "Информационное сообщение", MessageBoxButton.YesNo);
                    if (dr == MessageBoxResult.Yes) DialogResult = false;
                    else
                        e.Cancel = true;
                }               
            }
        }

        private void comport_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!first_update)
            {
                // Stores the name of the chosen port once loading is done.
                aps.Com = comport_cb.Items[comport_cb.SelectedIndex].ToString();
            }


        }

        private void baudrate_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!first_update)
            {
                aps.Baudrate = Convert.ToInt32(baudrate_cb.Items[baudrate_cb.SelectedIndex].ToString());
                // counter follows the selection, so the next search starts at this rate.
                counter = baudrate_cb.SelectedIndex;
            }
        }

        private void address_tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!first_update)
            {
                // Empty text is ignored so that the user can clear the box and retype.
                if (address_tb.Text != "")
                {
                    byte ad = 0;
                    if (Byte.TryParse(address_tb.Text, out ad))
                    {
                        // Zero or a value above 247 is rejected; setting Text to "1" re-enters
                        // this handler, which then stores address 1. Text that is not a byte, such
                        // as "300", takes the same reset below.
                        if (ad == 0 || ad > 247)
                        {
                            MessageBox.Show(@"Некорректное значение адреса устройства, введите число от 1 до 247");
                            address_tb.Text = "1";
                            return;
                        }
                        address = aps.Address = ad;
                    }
                    else
                    {
                        MessageBox.Show(@"Некорректное значение адреса устройства, введите число от 1 до 247");
                        address_tb.Text = "1";
                    }
                }
            }
        }

        private void parity_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!first_update)
            {
                // Stop bits follow parity: 1 for None (index 0) and 0 for Even, the same pairing
                // used in check_parity_counter, sp_RFin and move_to_Click.
                counter_parity = aps.Parity = parity_cb.SelectedIndex;
                if (parity_cb.SelectedIndex == 0)
                {
                    aps.StopBits = 1;
                }
                else
                    aps.StopBits = 0;
            }
        }

        /// <summary>
        /// Validates the inputs, locks the controls, opens the port with the selected settings and
        /// 8 data bits, and sends the first probe directly, without the timer. Returns false on
        /// invalid input, a failed open or a failed send; the last two also call stop_modbus.
        /// </summary>
        private bool start_modbus()
        {
            if (check_data())
            {
                // An open port is closed and polled until IsOpen reports false, before it is
                // reopened with new settings.
                if (sp.IsOpen(aps.Com))
                {
                    sp.Close();
                    while (sp.IsOpen(aps.Com)) ;
                }
                
            }
            else
            {
                //ошибка в формате данных
                return false;
            }
               
            disable_controls();
            
            aps.Com = comport_cb.Items[comport_cb.SelectedIndex].ToString();
            aps.Baudrate = Convert.ToInt32(baudrate_cb.Items[baudrate_cb.SelectedIndex].ToString());
            aps.Parity = parity_cb.SelectedIndex;
            pb.Value = 0;
            if (!sp.OpenSimple(aps.Com, aps.Baudrate, aps.Parity, aps.StopBits, 8))
            {
                MessageBox.Show("Com port не найден");
                stop_modbus();
                return false;
                // ошибка при открытии порта
            }
            // With integer division, 1000 divided by any rate in baudrate_table is 0, so TmT here
            // is 50; for example, 9600 gives 0 + 50.
            sp.TmT = 1000 / baudrate_table[counter] + 50;
            s_timer.Interval = TimeSpan.FromMilliseconds(timer_seq);         
            // Marks this request as the probe with the configured settings; search_device reads
            // and clears the flag.
            check_dev = true;
            if (!sp.WriteMessage(address, 0x04, 0x0000, 0x0003))
            {
                MessageBox.Show("Не удалось отправить сообщение");
                stop_modbus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns to the idle state: controls unlocked, timer stopped, flags reset and port
        /// closed. When finish_program is set, it also closes the window, which is how the
        /// accepted-device path ends.
        /// </summary>
        private void stop_modbus()
        {
            enable_controls();
            s_timer.Stop();
            check_dev = false;
            pb.Value = 0;
            pb.Visibility = Visibility.Collapsed;
            search_cont = false;
            sp.Close();
            if (finish_program)
            {
                this.Close();
            }
            start_stop = true;
            search_button.Content = "Найти уст-во";
        }

        private void search_button_Click(object sender, RoutedEventArgs e)
        {
            // In the idle state it starts a search: it hides and clears earlier results and resets
            // counter to the selected rate before start_modbus uses it. Otherwise it stops the
            // running search.
            if (start_stop)
            {
                if (BaseDG.Visibility != System.Windows.Visibility.Collapsed)
                    BaseDG.Visibility = Visibility.Collapsed;
                if (sdds.SDT.Rows.Count > 0)
                    sdds.SDT.Clear();
                counter = baudrate_cb.SelectedIndex;
                if (config_expender.IsExpanded) config_expender.IsExpanded = false;
                if (start_modbus())
                {
                    search_button.Content = "Остановить поиск";
                    start_stop = false;
                }
            }
            else
            {
                stop_modbus();
                if (sdds.SDT.Rows.Count == 0)
                    BaseDG.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handles one finished receive. TO_error false means a frame arrived, which
        /// ResultFin(address) returns. A reply with function code 3, 4 or 69 in rx[1] counts as a
        /// device; any other reply, or a timeout, moves on via search_device.
        /// </summary>
        private void sp_RFin()
        {
            bool to_do = true;
            if (!sp.TO_error)
            {
                sp.RecFinish = false;
                byte[] rx = sp.ResultFin(address);
                if (rx.Length>2)
                {
                    if (rx[1] == 3 || rx[1] == 4 || rx[1] == 69)
                    {
                        // Each part is a big-endian 16-bit value from two bytes; for example,
                        // rx[3]=1 and rx[4]=2 give 258.
                        string t1 = Convert.ToString(rx[3]*256+rx[4]);
                        string t2 = Convert.ToString(rx[5]*256+rx[6]);
                        string t3 = Convert.ToString(rx[7]*256+rx[8]);
                        device_id = t1 + "-" + t2 + "-" + t3;
                        if (device_id.Length<2)
                            device_id = "";
                        // In the configured-probe mode, the user is asked to accept the device,
                        // keep scanning or cancel.
                        if (!search_cont)
                        {
                            SearchDeviceDialog mbdr = new SearchDeviceDialog("Обнаружено устройство \"" + t1 + "\", модификация \"" + t2 + "\", версия ПО \"" + t3 + "\"\nпо адресу " + address.ToString() + ", при скорости обмена " + sp.PortBaudrate.ToString() + " бод и четности - " + parity_cb.Items[sp.PortParity].ToString() + ".");
                            mbdr.Owner = this;
                            MineDialogResult result = mbdr.MineShowDialog();
                            if (result == MineDialogResult.YES)
                            {
                                search_cont = false;
                                finish_program = true;
                                // These assignments fire the change handlers, which also write
                                // aps; the lines that follow then store the port's actual rate and
                                // parity.
                                baudrate_cb.SelectedIndex = counter;
                                address_tb.Text = address.ToString();
                                aps.Baudrate = sp.PortBaudrate;
                                aps.Com = comport_cb.Items[comport_cb.SelectedIndex].ToString();
                                aps.Address = address;
                                aps.Parity = sp.PortParity;
                                if (aps.Parity == 0)
                                {
                                    aps.StopBits = 1;
                                }
                                else
                                    aps.StopBits = 0;

                                // finish_program is true here, so stop_modbus closes the window;
                                // the return skips the timer restart.
                                stop_modbus();
                                return;
                            }
                            // check_dev is still true, so search_device takes its search_cont
                            // branch and opens the port at the first checked rate and parity and
                            // the start address.
                            if (result == MineDialogResult.NO)
                            {
                                search_cont = true;
                                pb.Visibility = Visibility.Visible;
                                BaseDG.Visibility = Visibility.Visible;
                                to_do = search_device();
                              
                                if (to_do)
                                    s_timer.Start();
                            }
                            if (result == MineDialogResult.CANSEL)
                            {
                                finish_program = false;
                                pb.Visibility = Visibility.Collapsed;
                                BaseDG.Visibility = Visibility.Collapsed;
                                stop_modbus();
                            }
                            // Returns so that the timer, already started in the No branch, is not
                            // started again below.
                            return;
                        }
                        else
                        {
                            // In scan mode, the device is recorded with the rate and parity of the
                            // current step, and the scan moves on.
                            DataRow dr = sdds.SDT.NewRow();
                            dr[sdds_name_concate] = device_id;
                            dr[sdds_baud] = baudrate_table[counter];
                            dr[sdds_parity] = parity_cb.Items[counter_parity];
                            dr[sdds_adr] = address;
                            sdds.SDT.Rows.Add(dr);
                            to_do = search_device();
                        }
                    }
                    else
                        to_do = search_device();
                }
                else
                    to_do = search_device();
            }
            else
            {
                // Timeout: both flags are cleared before the next step is prepared.
                sp.RecFinish = false;
                sp.TO_error = false;
                to_do = search_device();
            }
            // The timer is started only when search_device has prepared a next probe.
            if (to_do)
                s_timer.Start();
        }

        /// <summary>
        /// Prepares the next probe and returns true if s_timer should send it. Returns false when
        /// the scan is finished, the user declines, or the port fails to open. Step order: the
        /// address first, then parity, then rate.
        /// </summary>
        private bool search_device()
        {
            if (check_dev)
            {
                check_dev = false;
                if (!search_cont)
                {
                    MessageBoxResult mbr = MessageBox.Show(error_post_dev, "Ошибка", MessageBoxButton.YesNo);                 
                    if (mbr == MessageBoxResult.Yes)
                    {
                        // The range scan sets TmT to 0, replacing the value set in start_modbus.
                        sp.TmT = 0;
                        search_cont = true;
                        if (pb.Visibility != System.Windows.Visibility.Visible)
                            pb.Visibility = Visibility.Visible;
                        if (BaseDG.Visibility != System.Windows.Visibility.Visible)
                            BaseDG.Visibility = Visibility.Visible;
                        sp.Close();
                        while (sp.IsOpen(aps.Com)) ;
                        // Starts at the first checked rate and parity; check_parity_counter also
                        // sets c_stopbits.
                        counter = check_baud_counter(0);
                        counter_parity = check_parity_counter(0);
                        // The start address was already checked by check_data in start_modbus.
                        address = Convert.ToByte(adr_start_tb.Text);
                        if (!sp.OpenSimple(aps.Com, baudrate_table[counter], counter_parity, c_stopbits, aps.DataBits))
                        {
                            MessageBox.Show("Com port not found");
                            return false;
                            // ошибка при открытии порта
                        }
                    }
                    else
                    {
                        stop_modbus();
                        return false;
                    }
                }
                else
                {
                    // Same setup as above, reached when the user chose No in the device dialog, so
                    // no question is asked.
                    sp.TmT = 0;
                    if (pb.Visibility != System.Windows.Visibility.Visible)
                        pb.Visibility = Visibility.Visible;
                    if (BaseDG.Visibility != System.Windows.Visibility.Visible)
                        BaseDG.Visibility = Visibility.Visible;
                    sp.Close();
                    while (sp.IsOpen(aps.Com)) ;
                    counter = check_baud_counter(0);
                    counter_parity = check_parity_counter(0);
                    address = Convert.ToByte(adr_start_tb.Text);
                    if (!sp.OpenSimple(aps.Com, baudrate_table[counter], counter_parity, c_stopbits, aps.DataBits))
                    {
                        MessageBox.Show("Com port not found");
                        return false;
                        // ошибка при открытии порта
                    }
                }

                
            }
            else
            {
                // At the end address, the pass moves to the next parity. For example, with
                // addresses 1–2, both parities and rates 0 and 5 checked, the order is 230400 None
                // 1,2; Even 1,2; then 9600 None 1,2; Even 1,2.
                if (address == Convert.ToByte(adr_fin_tb.Text))
                {
                    sp.Close();
                    while (sp.IsOpen(aps.Com)) ;
                    counter_parity = check_parity_counter(counter_parity+1);
                    // Counts the last address of the pass; the else branch below counts each other
                    // address, so the total matches pb.Maximum.
                    pb.Value++;
                    // A value of 2 means no checked parity is left at this rate.
                    if (counter_parity == 2)
                    {
                        counter_parity = check_parity_counter(0);
                        counter = check_baud_counter(counter + 1);
                        // get_max_baud is one past the highest checked index, and
                        // check_baud_counter returns 6 when none is left, so this holds while a
                        // checked rate remains.
                        if (counter < get_max_baud())
                        {
                            address = Convert.ToByte(adr_start_tb.Text);
                            if (!sp.OpenSimple(aps.Com, baudrate_table[counter], counter_parity, c_stopbits, aps.DataBits))
                            {
                                MessageBox.Show("Com port not found");
                                return false;
                                // ошибка при открытии порта
                            }
                        }
                        else
                        {
                            if (sdds.SDT.Rows.Count == 0)
                            {
                                // Setting the index fires baudrate_cb_SelectionChanged, which
                                // stores 230400 in aps.
                                baudrate_cb.SelectedIndex = counter = 0;
                                MessageBox.Show("Устройство не обнаружено, проверьте подключение");
                                stop_modbus();
                            }
                            else
                            {
                                MessageBox.Show("Выберите устройство");
                                stop_modbus();
                            }
                            
                            return false;
                        }
                    }
                    else
                    {
                        address = Convert.ToByte(adr_start_tb.Text);
                        if (!sp.OpenSimple(aps.Com, baudrate_table[counter], counter_parity, c_stopbits, aps.DataBits))
                        {
                            MessageBox.Show("Com port not found");
                            return false;
                            // ошибка при открытии порта
                        }
                    }
                }
                else
                {
                    // Next address at the same rate and parity.
                    pb.Value++;
                    address++;
                }
                    
            }
            return true;
        }

        /// <summary>
        /// Returns the first parity index from cnt onward whose checkbox is checked, setting
        /// c_stopbits; returns 2 when none is left. For example, with only chbp1 checked and cnt 0,
        /// it returns 1 with c_stopbits 0.
        /// </summary>
        private int check_parity_counter(int cnt)
        {
            switch (cnt)
            {
                case 0: 
                    if (chbp0.IsChecked == true)
                    {
                        c_stopbits = stopbits_table[0];
                        return cnt;
                    }
                    break;
                case 1: 
                    if (chbp1.IsChecked == true)
                    {
                        c_stopbits = 0;
                        return cnt;
                    }
                    break;
                case 2: 
                    return cnt;// значит все проверено
            }
            // The loop runs to i = 2, where case 2 ends the search for a checked parity.
            for (int i = cnt; i <= parity_table.Length; i++)
            {
                cnt = i;

                switch (cnt)
                {
                    case 0: if (chbp0.IsChecked == true)
                            {
                                c_stopbits = stopbits_table[0];
                                return cnt;
                            }
                        break;
                    case 1: if (chbp1.IsChecked == true)
                            {
                                c_stopbits = 0;
                                return cnt;
                            }
                        break;
                    case 2: return cnt;
                }
            }
            return cnt;
        }

        // значения 0- для первого бода и прочие и так до 6
        //возвращает значение по true на чек боксе
        private int check_baud_counter(int cnt)
        {
            // Returns the first index from cnt onward, within 0–5, whose chbb checkbox is checked,
            // or 6 when none remains; for example, with chbb1 and chbb4 checked, cnt 2 gives 4 and
            // cnt 5 gives 6.
            switch (cnt)
            {
                case 0:
                    if (chbb0.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 1:
                    if (chbb1.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 2:
                    if (chbb2.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 3:
                    if (chbb3.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 4:
                    if (chbb4.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 5:
                    if (chbb5.IsChecked == true)
                    {
                        return cnt;
                    }
                    break;
                case 6:
                    return cnt;// пока ищем тока до 9600
            }
            // At i = 6 the default case returns 6.
            for (int i = cnt; i <= baudrate_table.Length; i++)
            {
                cnt = i;

                switch (cnt)
                {
                    case 0: if (chbb0.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    case 1: if (chbb1.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    case 2: if (chbb2.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    case 3: if (chbb3.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    case 4: if (chbb4.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    case 5: if (chbb5.IsChecked == true)
                        {
                            return cnt;
                        }
                        break;
                    default:
                        return cnt;// пока ищем тока до 9600

                }
            }
            return cnt;// пока ищем тока до 9600
        }

        /// <summary>
        /// Returns one past the highest checked rate index: with chbb3 the highest, it returns 4;
        /// with none checked, it returns 6.
        /// </summary>
        private int get_max_baud()
        {
            if (chbb5.IsChecked == true)
                return 6;
            else
                if (chbb4.IsChecked == true)
                    return 5;
                else
                    if (chbb3.IsChecked == true)
                        return 4;
                    else
                        if (chbb2.IsChecked == true)
                            return 3;
                        else
                            if (chbb1.IsChecked == true)
                                return 2;
                            else
                                if (chbb0.IsChecked == true)
                                    return 1;
            return 6;
        }

        private void s_timer_Tick(object sender, EventArgs e)
        {
            // Stopped first so that only one request goes out per probe; sp_RFin restarts the
            // timer after the reply or timeout.
            s_timer.Stop();
            if (!sp.WriteMessage(address, 0x04, 0x0000, 0x0003))
            {
                //ошибка при отправке сообщения
                MessageBox.Show("Не удалось отправить сообщение");
            }
        }

        /// <summary>
        /// Checks the parity and baud checkboxes that match the combo selections, with chbb0 for
        /// any other baud index; it only sets boxes and never clears them.
        /// </summary>
        private void set_chb()
        {
            switch (parity_cb.SelectedIndex)
            {
                case 0: chbp0.IsChecked = true; break;
                case 1: chbp1.IsChecked = true; break;
            }
            switch(baudrate_cb.SelectedIndex)
            {
                case 0: chbb0.IsChecked = true; break;
                case 1: chbb1.IsChecked = true; break;
                case 2: chbb2.IsChecked = true; break;
                case 3: chbb3.IsChecked = true; break;
                case 4: chbb4.IsChecked = true; break;
                case 5: chbb5.IsChecked = true; break;
                default: chbb0.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Validates the address, the scan range and the checkbox choices, showing a message and
        /// returning false on the first failure. As a side effect, it parses address_tb into
        /// address and sets pb.Maximum.
        /// </summary>
        private bool check_data()
        {
            Byte maxAdr = 247;
            int parlen = 0;
            int baudlen = 0;
            if(!Byte.TryParse(address_tb.Text, out address))
            {
                MessageBox.Show("Неправильный формат Адреса, введите число от 1 до "+maxAdr);
                return false;
            }
            Byte add_loc = 0;
            if(!Byte.TryParse(adr_start_tb.Text, out add_loc))
            {
                MessageBox.Show("Неправильный формат начального адреса для поиска, введите число от 1 до конечного адреса для поиска");
                return false;
            }
            if (add_loc == 0)
            {
                MessageBox.Show("Неправильный формат начального адреса для поиска, введите число от 1 до конечного адреса для поиска");
                return false;
                
            }
            if(!Byte.TryParse(adr_fin_tb.Text, out add_loc))
            {
                MessageBox.Show("Неправильный формат конечного адреса для поиска, введите число от начального адреса для поиска до "+maxAdr);
                return false;
            }
            // The end address must not be below the start address.
            if (add_loc < Convert.ToByte(adr_start_tb.Text))
            {
                MessageBox.Show("Неправильный формат конечного адреса для поиска, введите число от начального адреса для поиска до " + maxAdr);
                return false;
            }
            if (add_loc > maxAdr)
            {
                MessageBox.Show("Неправильный формат конечного адреса для поиска, введите число от начального адреса для поиска до " + maxAdr);
                return false;
            }

            if (chbp0.IsChecked == false && chbp1.IsChecked == false)
            {
                MessageBox.Show("Не выбрана Четность для полного поиска");
                return false;
            }
            if (chbp0.IsChecked == true)
                parlen++;
            if (chbp1.IsChecked == true)
                parlen++;
            if (chbb0.IsChecked == false && chbb1.IsChecked == false
                && chbb2.IsChecked == false && chbb3.IsChecked == false
                && chbb4.IsChecked == false && chbb5.IsChecked == false)
            {
                MessageBox.Show("Не выбрана Скорость обмена для полного поиска");
                return false;
            }
            if (chbb0.IsChecked == true)
                baudlen++;
            if (chbb1.IsChecked == true)
                baudlen++;
            if (chbb2.IsChecked == true)
                baudlen++;
            if (chbb3.IsChecked == true)
                baudlen++;
            if (chbb4.IsChecked == true)
                baudlen++;
            if (chbb5.IsChecked == true)
                baudlen++;
            // TryParse accepts "0", so zero is rejected here.
            if (address == 0)
            {
                MessageBox.Show(@"Неправильный формат Адреса, введите число от 1 до 247");
                return false;
            }
            // One step per address per parity per rate; for example, addresses 1–10 with 2
            // parities and 3 rates give 10 × 2 × 3 = 60.
            pb.Maximum = ((System.Convert.ToInt16(adr_fin_tb.Text) - System.Convert.ToInt16(adr_start_tb.Text) + 1) * parlen * baudlen);
            return true;
        }

        /// <summary>
        /// Locks every search input while a search runs, so that change handlers cannot move aps or
        /// counter in the middle of a scan.
        /// </summary>
        private void disable_controls()
        {
            comport_cb.IsEnabled = false;
            baudrate_cb.IsEnabled = false;
            parity_cb.IsEnabled = false;
            address_tb.IsEnabled = false;
            chbb0.IsEnabled = false;
            chbb1.IsEnabled = false;
            chbb2.IsEnabled = false;
            chbb3.IsEnabled = false;
            chbb4.IsEnabled = false;
            chbb5.IsEnabled = false;
            chbp0.IsEnabled = false;
            chbp1.IsEnabled = false;
            adr_start_tb.IsEnabled = false;
            adr_fin_tb.IsEnabled = false;
        }

        private void enable_controls()
        {
            comport_cb.IsEnabled = true;
            baudrate_cb.IsEnabled = true;
            parity_cb.IsEnabled = true;
            address_tb.IsEnabled = true;
            chbb0.IsEnabled = true;
            chbb1.IsEnabled = true;
            chbb2.IsEnabled = true;
            chbb3.IsEnabled = true;
            chbb4.IsEnabled = true;
            chbb5.IsEnabled = true;
            chbp0.IsEnabled = true;
            chbp1.IsEnabled = true;
            adr_start_tb.IsEnabled = true;
            adr_fin_tb.IsEnabled = true;
        }

        /// <summary>
        /// Closes without a device: device_id becomes null and BaseSet_Closing sets DialogResult to
        /// true.
        /// </summary>
        private void dis_button_Click(object sender, RoutedEventArgs e)
        {
            finish_program = true;
            device_id = null;
            this.Close();
        }

        private void move_to_Click(object sender, RoutedEventArgs e)
        {
            // Takes the settings from the selected results row; the port comes from the combo box
            // because rows do not store it.
            if (BaseDG.SelectedIndex != -1)
            {
                DataRowView dr = (DataRowView)BaseDG.SelectedItem;
                device_id = dr.Row[sdds_name_concate].ToString();
                aps.Baudrate = Convert.ToInt32(dr.Row[sdds_baud].ToString());
                aps.Com = comport_cb.Items[comport_cb.SelectedIndex].ToString();
                aps.Address = Convert.ToByte(dr.Row[sdds_adr].ToString());
                // The parity column holds parity_cb item text, so "Even" maps to index 1 with stop
                // bits 0.
                if (dr.Row[sdds_parity].ToString() == "Even")
                {
                    aps.Parity = 1;
                    aps.StopBits = 0;
                }
                else
                {
                    aps.Parity = 0;
                    aps.StopBits = 1;
                }
                // stop_modbus runs before finish_program is set, so it does not close the window;
                // Close below does that, and Closing then sets DialogResult to true.
                stop_modbus();
                finish_program = true;
                Close();
            }
        }
    }
}
