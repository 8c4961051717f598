/*
 * Writes text, numbers and bytes to files and reads a short byte prefix back; each method opens,
 * uses and closes its own file, so calls share no state.
 */
using System;
using System.IO;
using System.Text;

namespace BririNor
{
    class LogTo
    {
        public void LogData(String data, String path)
        {
            // Create a file to write to.
            FileInfo fiLogFile = new FileInfo(path);
            if (fiLogFile.Exists)
            {
                long size = fiLogFile.Length;
                // Caps the log at 16384*4 = 65536 bytes: a larger file is deleted, so the append
                // below starts it fresh.
                if (size > (16384*4))
                {
                    fiLogFile.Delete();
                }
            }

            // Write failures are swallowed, so the line is silently lost.
            try
            {
                using StreamWriter swLogFile = File.AppendText(path);
                swLogFile.WriteLine(data);
                swLogFile.Close();
            }
            catch
            {
                return;
            }
        }

public bool LogValue(String[] mstr, String[] mstv, String path)
        {//сохраняет в файл текст в заданом формате
            FileInfo fiLogFile = new FileInfo(path);
            fiLogFile.Delete();
            int adds = mstr.Length;
            int valsz = mstv.Length;
            // Mismatched lengths return false; otherwise each pair becomes one UTF-16 line, with
            // name and value joined by three spaces.
            if (valsz == adds)
            {
                string[] mst = new string[valsz];
                for (int i = 0; i < valsz; i++)
                {
                    mst[i] = mstr[i] + "   " + mstv[i];
                }
                File.AppendAllLines(path, mst, Encoding.Unicode);
            }
            else { return false; }
            return true;
        }


        /// <summary>
        /// Overwrites data.log in the current working directory.
        /// </summary>
        public void LogData(float data)
        {
            // Create a file to write to.
            using StreamWriter swLogFile = File.CreateText("data.log");
            swLogFile.Write(data);
            swLogFile.Close();
        }

        public bool LogData(byte[] data, String path)
        {
            // Buffers of two bytes or fewer are refused; FileMode.Create replaces any existing
            // file.
            if (data.Length > 2)
            {

                // Create a file to write to.
                try
                {
                    using FileStream fsLogFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    fsLogFile.Flush();
                    fsLogFile.Write(data, 0, data.Length);
                    fsLogFile.Close();
                }
                catch { return false; }
                return true;
            }
            else
            {
                return false;
            }
        }

        public  byte[] ReadData(string path)
        {
            using FileStream fsLogFile = File.OpenRead(path);
            Byte[] buff = new byte[16];
            // Reads until 16 bytes arrive or the file ends, then trims the array to the count
            // read: a 10-byte file gives 10 bytes, a 100-byte file its first 16.
            Array.Resize(ref buff, fsLogFile.ReadAtLeast(buff, buff.Length, false));
            fsLogFile.Close();
            return buff;
        }
    }
}
