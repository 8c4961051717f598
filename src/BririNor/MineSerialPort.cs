/*
 * Runs one Modbus RTU exchange at a time over a SerialPort. A WriteMessage overload gives send the
 * address, function, body and expected reply length. send adds the CRC, writes the frame, stores
 * request, answer_length and wait_ms for the BackgroundWorker and starts it. The worker polls the
 * port until the reply is complete or the wait runs out, then returns the exact reply or a
 * two-byte marker. The completion handler stores that in answer for ResultFin and then sets
 * TO_error and RecFinish.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace BririNor
{
    public delegate void Mydelegate();

    /// <summary>
    /// Modbus RTU (ведущий) на одном последовательном порту: запрос, ожидание ответа в фоне,
    /// по окончании обмена - событие RFin в потоке, отправившем запрос
    /// </summary>
    public class MineSerialPort
    {
        /// <summary>
        /// Indexed by OpenSimple's parity argument: 0 gives None and 1 gives Even; any other index
        /// throws, and OpenSimple then returns false.
        /// </summary>
        private static Parity[] parity_table = new Parity[] { Parity.None, Parity.Even };
        /// <summary>
        /// Indexes 0 and 1 give 7 and 8 data bits; OpenSimple takes any larger databits value as
        /// the bit count itself.
        /// </summary>
        private static int[] databits_table = new int[] { 7, 8 };
        /// <summary>
        /// Each is the first byte of a two-byte answer given in place of a reply; that length of 2
        /// makes TO_error true.
        /// </summary>
        private const int time_out = 100, crc_error = 101;
        // время, за которое прибор начинает ответ после приема запроса, мс
        private const int answer_time = 100;

        public event Mydelegate RFin;
        public int TmT = 0;
        public bool SearchD = false;
        public bool RecFinish = false;
        public bool TO_error = false;
        public string NeededMessage = "";

        private SerialPort port = new SerialPort();
        private BackgroundWorker bgw = new BackgroundWorker();
        private byte[] request;
        private byte[] answer = new byte[] { time_out, 0 };
        private int answer_length;
        private long wait_ms;

        public MineSerialPort()
        {
            bgw.WorkerSupportsCancellation = true;
            bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
        }

        public int PortBaudrate
        {
            get { return port.BaudRate; }
        }

        public int PortParity
        {
            get { return port.Parity == Parity.Even ? 1 : 0; }
        }

        public bool OpenSimple(string com, int baudrate, int parity, int stopbits, int databits)
        {
            try
            {
                // Closing first lets a reopen take new settings; any failure, such as a bad port
                // name or an out-of-range index, returns false.
                Close();
                port.PortName = com;
                port.BaudRate = baudrate;
                port.Parity = parity_table[parity];
                port.StopBits = stopbits == 1 ? StopBits.Two : StopBits.One;
                port.DataBits = databits < databits_table.Length ? databits_table[databits] : databits;
                port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsOpen(string com)
        {
            return port.IsOpen && port.PortName == com;
        }

        public void Close()
        {
            if (bgw.IsBusy)
            {
                // Cancel is requested before the port closes, so a read that fails on the closed
                // port counts as a cancel in bgw_DoWork, and RFin is not raised.
                bgw.CancelAsync();
            }
            port.Close();
        }

        public void ClearPort()
        {
            if (port.IsOpen)
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
            }
        }

        public bool WriteMessage(byte address, byte function, ushort start, ushort count)
        {
            // Start and count go high byte first. The reply expected is address, function, byte
            // count, count*2 data bytes and CRC, so reading 3 registers expects 11 bytes.
            return send(address, function, new byte[] { (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count }, 5 + count * 2);
        }

        public bool WriteMessage(byte address, byte function, byte[] body)
        {
            return send(address, function, body, 8);
        }

        public bool WriteMessage(byte address, byte[] body)
        {
            return WriteMessage(address, 0x10, body);
        }

        public byte[] ResultFin(byte address)
        {
            // The address is not used: this returns the array from the last completed exchange.
            return answer;
        }

        private bool send(byte address, byte function, byte[] body, int reply_length)
        {
            if (bgw.IsBusy)
            {
                NeededMessage = "bgw busy";
                return false;
            }
            if (!port.IsOpen)
            {
                NeededMessage = "port closed";
                return false;
            }
            byte[] frame = new byte[body.Length + 4];
            frame[0] = address;
            frame[1] = function;
            Array.Copy(body, 0, frame, 2, body.Length);
            // The CRC covers all bytes before its two slots and goes low byte first, as Modbus RTU
            // sends it.
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            try
            {
                port.DiscardInBuffer();
                port.Write(frame, 0, frame.Length);
            }
            catch (Exception ex)
            {
                NeededMessage = ex.Message;
                return false;
            }
            request = frame;
            answer_length = reply_length;
            // 11 бит на символ: старт, 8 бит данных, четность или второй стоп, стоп
            wait_ms = (frame.Length + reply_length) * 11 * 1000L / port.BaudRate + answer_time + TmT;
            NeededMessage = "";
            RecFinish = false;
            bgw.RunWorkerAsync();
            return true;
        }

        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] buf = new byte[256];
            int count = 0, needed = answer_length;
            // The clock starts with the worker, so the wait also covers sending the request. It is
            // checked only while no bytes are waiting, so a reply that keeps trickling in is read
            // past wait_ms.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                while (count < needed)
                {
                    if (bgw.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    if (port.BytesToRead > 0)
                    {
                        count += port.Read(buf, count, Math.Min(port.BytesToRead, buf.Length - count));
                        // Bit 0x80 in the function byte marks a Modbus exception reply, which is 5
                        // bytes long: address, function, code and CRC.
                        if (count >= 2 && (buf[1] & 0x80) != 0)
                        {
                            needed = 5;
                        }
                    }
                    else if (sw.ElapsedMilliseconds > wait_ms)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception)
            {
                // A read that fails during a cancel ends as cancelled; any other failure gives the
                // timeout marker.
                if (bgw.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                count = 0;
            }
            // A short reply and a reply from another address both give the timeout marker; count
            // is tested first, so buf[0] is read only after bytes have arrived.
            if (count < needed || buf[0] != request[0])
            {
                e.Result = new byte[] { time_out, 0 };
            }
            else if (Crc16(buf, needed - 2) != (buf[needed - 2] | buf[needed - 1] << 8))
            {
                e.Result = new byte[] { crc_error, 0 };
            }
            else
            {
                byte[] frame = new byte[needed];
                Array.Copy(buf, frame, needed);
                e.Result = frame;
            }
        }

        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            answer = (byte[])e.Result;
            // A marker's length of 2, or an exception function byte such as 0x83, sets the flag.
            TO_error = answer.Length <= 2 || (answer[1] & 0x80) != 0;
            RecFinish = true;
            if (RFin != null)
            {
                RFin();
            }
        }

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
