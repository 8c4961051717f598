// Stand-in for a 19xx measuring instrument: a plain Modbus RTU slave on a serial port, so that
// the configurator can be tried and tested without the real device. It is not the instrument's
// firmware: it keeps 256 holding, input and facility registers in memory and nothing else.
// Start: dotnet run --project stubs/device -- <port> <address> <name-mod-version>
using System;
using System.IO.Ports;

class Device
{
    const int registers = 256;

    static void Main(string[] args)
    {
        byte address = byte.Parse(args[1]);
        ushort[] input = new ushort[registers], holding = new ushort[registers], facility = new ushort[registers];
        string[] id = args[2].Split('-');
        for (int i = 0; i < 3; i++)
        {
            input[i] = ushort.Parse(id[i]);
        }
        SerialPort port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One);
        port.Open();
        Console.WriteLine("19xx stand-in " + args[2] + " at address " + address + " on " + args[0]);
        byte[] frame = new byte[256];
        while (true)
        {
            // a frame ends with a pause in the stream
            port.ReadTimeout = SerialPort.InfiniteTimeout;
            int count = 0;
            frame[count++] = (byte)port.ReadByte();
            port.ReadTimeout = 20;
            try
            {
                while (count < frame.Length)
                {
                    frame[count] = (byte)port.ReadByte();
                    count++;
                }
            }
            catch (TimeoutException)
            {
            }
            if (count < 4 || frame[0] != address || Crc(frame, count - 2) != (frame[count - 2] | frame[count - 1] << 8))
            {
                continue;
            }
            byte[] reply = Answer(frame, count, input, holding, facility);
            ushort crc = Crc(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            port.Write(reply, 0, reply.Length);
        }
    }

    // the reply with room for its CRC
    static byte[] Answer(byte[] frame, int count, ushort[] input, ushort[] holding, ushort[] facility)
    {
        byte function = frame[1];
        ushort[] memory = function == 0x04 ? input : function == 0x03 || function == 0x10 ? holding : function == 0x45 || function == 0x65 ? facility : null;
        if (memory == null || count < 8)
        {
            return Exception(frame, 1);
        }
        int start = frame[2] << 8 | frame[3], number = frame[4] << 8 | frame[5];
        // Only the end of the range is checked. A Modbus slave also answers exception 3 to a read
        // of 0 or more than 125 registers, but this stub serves such reads.
        if (start + number > registers)
        {
            return Exception(frame, 2);
        }
        if (function == 0x10 || function == 0x65)
        {
            for (int i = 0; i < number && 7 + i * 2 + 1 < count - 2; i++)
            {
                memory[start + i] = (ushort)(frame[7 + i * 2] << 8 | frame[8 + i * 2]);
            }
            byte[] written = new byte[8];
            Array.Copy(frame, written, 6);
            return written;
        }
        byte[] reply = new byte[5 + number * 2];
        reply[0] = frame[0];
        reply[1] = function;
        reply[2] = (byte)(number * 2);
        for (int i = 0; i < number; i++)
        {
            reply[3 + i * 2] = (byte)(memory[start + i] >> 8);
            reply[4 + i * 2] = (byte)memory[start + i];
        }
        return reply;
    }

    static byte[] Exception(byte[] frame, byte code)
    {
        return new byte[] { frame[0], (byte)(frame[1] | 0x80), code, 0, 0 };
    }

    static ushort Crc(byte[] data, int length)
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
