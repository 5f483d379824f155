/*
 * Prints a monochrome label on a networked ZPL printer and can encode an RFID tag and read its
 * identifiers back. GetIPAddress resolves a Windows printer name to the host stored in the
 * registry for its port. Print converts millimetre offsets to dots and packs the bitmap at one bit
 * per pixel, then base64-encodes it with a CRC-16 check value. It builds one ZPL job that stores
 * the graphic, places it, adds any RFID commands, prints the copies and deletes the graphic.
 * SendZplCommand opens a new TCP connection for each job and checks printer status first;
 * ParseResponseData turns the reply into TID/EPC pairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorsaLin
{
    /// <exclude/>
    [ComVisible(false)]
    public class ZebraPrinter
    {
        // Получить IP принтера
        public static string GetIPAddress(string name)
        {
            // The spooler key is looked up first under the installed printers and then under the
            // migration key; portName is read as a multi-string, and only its first port is used.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\{0}\\DsSpooler\\", name));
            if (key == null)
                key = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\PrinterMigrationEx\\{0}\\DsSpooler\\", name));
            if (key != null && key.GetValue("portName") != null)
            {
                string portname = (key.GetValue("portName") as string[])[0];
                // Three port-monitor keys are tried in turn, and the first one that exists is used
                // even if it holds no address value.
                key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\ControlSet001\\Control\\Print\\Monitors\\ZDesigner Port Monitor\\Ports\\{0}\\", portname));
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\{0}\\", portname));
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\SATOV6 Advanced Port Monitor\\Ports\\{0}\\", portname));
                if (key != null)
                {
                    // A non-empty IPAddress is returned first, otherwise HostName; with neither
                    // value, or with no key found, the result is null.
                    if (key.GetValueNames().Contains("IPAddress") && key.GetValue("IPAddress").ToString().Length > 0)
                    {
                        return key.GetValue("IPAddress").ToString();
                    }
                    if (key.GetValueNames().Contains("HostName"))
                    {
                        return key.GetValue("HostName").ToString();
                    }
                }
            }
            return null;
        }

        private static readonly char[] lineseparator = { '\r', '\n' };

        public delegate void DebugMessageEvent(string message);
        /// <summary>
        /// Optional static sink for the command text and the printer reply; when it is null, no
        /// debug output is produced.
        /// </summary>
        public static DebugMessageEvent DebugMessageHandler;

        private static string TemporaryDirectory { get { return Path.GetTempPath() + "PrintLabel"; } }

        /// <summary>
        /// Печать с помощью ZPL а.
        /// </summary>
        /// <param name="address">IP адрес принтера.</param>
        /// <param name="port">Порт принтера.</param>
        /// <param name="count">Количество</param>
        /// <param name="label">Печатаемый лэйбл</param>
        /// <param name="resolution">Разрешение принтера</param>
        /// <param name="width">Ширина лэйбла</param>
        /// <param name="height">Высота лэйбла</param>
        /// <param name="leftfield">Смещение левого поля</param>
        /// <param name="topfield">Смещение верхнего поля</param>
        /// <param name="epc">EPC которое надо записать.</param>
        /// <param name="tidserialize">Режим по записи TID.</param>
        /// <param name="returnepc">Вернуть EPC.</param>
        /// <param name="returntid">Вернуть TID.</param>
        public static (string tid, string epc)[] Print(string address, int port, int count, Bitmap label, int resolution, int width, int height, int leftfield, int topfield, string epc, bool tidserialize, bool returnepc, bool returntid)
        {
            Socket connect = null;
            try
            {
                // Converts printer dots per inch to dots per millimetre: 203 maps to 8, 300 or 304
                // to 12, 600 or 609 to 24, and 152 or any other value to 6.
                int imageResolution = 6;
                if (resolution == 152)
                    imageResolution = 6;
                else if (resolution == 203)
                    imageResolution = 8;
                else if (resolution == 300 || resolution == 304)
                    imageResolution = 12;
                else if (resolution == 600 || resolution == 609)
                    imageResolution = 24;
                // Offsets and width become dots; for example, a 58 mm label at 203 dpi gives
                // ^PW464.
                leftfield *= imageResolution;
                topfield *= imageResolution;
                width *= imageResolution;
                // Each bitmap row is padded to whole bytes, as in BitmapTo1Bpp: a 465-pixel-wide
                // label needs 59 bytes per row, and 100 rows give 5900 total bytes for ~DG.
                int bytesPerRow = (label.Width + 7) / 8;
                int totalBytes = label.Height * bytesPerRow;
                string bit1infobase64 = Convert.ToBase64String(BitmapTo1Bpp(label));
                // The CRC is taken over the base64 text, not the raw bits, and is sent after it as
                // four upper-case hex digits.
                ushort crc16 = CalculateCrc16(Encoding.ASCII.GetBytes(bit1infobase64));
                // The first job sets RFID options and the second sets print width and media
                // settings. ~DG then stores the graphic as SSGFX000.GRF in printer memory, and the
                // last job, left open here, places it at the field origin with ^XG.
                string zpl = string.Format("^XA^RS8,,,1,N,,,^RR1^XZ\r\n" +
                    "                                                 ^XA^SZ2^JMA^MCY^PMN^PW{0}~JSN^JZY^LH0,0^LRN^XZ\r\n" +
                    "                                                 ~DGR:SSGFX000.GRF,{1},{2},:B64:{3}:{4}\r\n" +
                    "                                                 ^XA^FO{5},{6}^XGR:SSGFX000.GRF,1,1^FS", width, totalBytes, bytesPerRow, bit1infobase64, crc16.ToString("X4"), leftfield, topfield);
                if (!string.IsNullOrEmpty(epc))
                {
                    // With tidserialize the EPC is written through the ^RU serialization sequence
                    // ending in ^FD#F; otherwise a single ^RFW writes the EPC hex.
                    if (tidserialize)
                        zpl += $"^RU^RFW,H,1,2,1^FD3400^FS^RFW,H,2,8,1^FD{epc}^FS^RFW,H^FD#F^FS";
                    else
                        zpl += $"^RFW,H,,,A^FD{epc}^FS";
                    // ^RFR reads tag memory into a numbered field, and ^HV sends that field back
                    // to the host with an EPC: or TID: prefix, which is the text ParseResponseData
                    // matches.
                    if (returnepc)
                        zpl += "^RFR,H,2,12,1^FN2^FS^FH^HV2,,EPC:,_0D_0A,L^FS";
                    if (returntid)
                        zpl += "^RFR,H,0,12,2^FN1^FS^FH^HV1,,TID:,,L^FS";
                }
                // ^PQ sets the number of copies, and the trailing ^ID job removes the stored
                // graphic from printer memory.
                zpl += $"^PQ{count},,,Y^XZ^XA^IDR:SSGFX000.GRF^XZ";
                // A reply is read only when EPC or TID was requested; otherwise an empty array is
                // returned.
                if (returnepc | returntid)
                    return ParseResponseData(SendZplCommand(address, port, zpl, true));
                else
                {
                    SendZplCommand(address, port, zpl, false);
                    return new (string tid, string epc)[0];
                }
            }
            finally
            {
                if (connect != null)
                    connect.Close();
            }
        }

        /// <summary>
        /// Connects with five-second connect and receive timeouts and checks status with ~HS before
        /// sending the command as ASCII. When getresponse is true, it collects reply text until the
        /// printer stops sending.
        /// </summary>
        public static string SendZplCommand(string address, int port, string command, bool getresponse)
        {
            Socket connect = null;
            try
            {
                connect = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                connect.ReceiveTimeout = 5000;
                // The connect attempt is waited on for five seconds; on timeout the socket is
                // closed and Winsock error 10060, connection timed out, is raised.
                if (!connect.BeginConnect(new IPEndPoint(IPAddress.Parse(address), port), null, null).AsyncWaitHandle.WaitOne(5000, false))
                {
                    connect.Close();
                    throw new SocketException(10060);
                }
                // ~HS returns status strings framed by STX and ETX control characters, which are
                // removed before the reply is split into lines.
                string status = SendCommand(connect, "~HS").Replace("\x03", "").Replace("\x02", "");
                // Проверяем на ошибки.
                if (status.Length == 0)
                    throw new Exception("Принтер не отвечает");
                var reply = status.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // A 1 in the second comma-separated field of the first status line aborts with an
                // out-of-paper error before anything is sent; a reply with fewer fields or lines
                // throws IndexOutOfRangeException.
                if (reply[0].Split(',')[1] == "1")
                    throw new Exception("Закончилась бумага");
                var reply2 = reply[1].Split(',');
                if (reply2[2] == "1")
                    throw new Exception("Поднята головка");
                if (reply2[3] == "1")
                    throw new Exception("Закончилась красящая лента");
                if (DebugMessageHandler != null)
                    DebugMessageHandler("Printer command: " + command.Replace("\r\n", "").Replace(" ", ""));
                byte[] zpl = Encoding.ASCII.GetBytes(command);
                connect.Send(zpl, zpl.Length, SocketFlags.None);
                if (getresponse)
                {
                    int count = 0;
                    StringBuilder receive = new StringBuilder();
                    byte[] buffer = new byte[32767];
                    do
                    {
                        try
                        {
                            // count is reset before each Receive, so a receive timeout caught as
                            // SocketException ends the loop just as a closed connection returning
                            // 0 does.
                            count = 0;
                            count = connect.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                            if (count > 0)
                                receive.Append(Encoding.UTF8.GetString(buffer, 0, count));
                        }
                        catch (SocketException) { }
                    }
                    while (count > 0);
                    if (DebugMessageHandler != null)
                        DebugMessageHandler("Printer responce: " + receive.ToString());
                    return receive.ToString();
                }
                return string.Empty;
            }
            finally
            {
                if (connect != null)
                    connect.Close();
            }
        }

        /// <summary>
        /// Sends one command and returns the result of a single Receive, at most 32767 bytes
        /// decoded as UTF-8, bounded by the socket's receive timeout.
        /// </summary>
        private static string SendCommand(Socket connect, string command)
        {
            byte[] sendcommand = Encoding.ASCII.GetBytes(command);
            connect.Send(sendcommand, sendcommand.Length, SocketFlags.None);
            byte[] buffer = new byte[32767];
            int count = connect.Receive(buffer, 0, buffer.Length, SocketFlags.None);
            return Encoding.UTF8.GetString(buffer, 0, count);
        }

        private static (string tid, string epc)[] ParseResponseData(string response)
        {
            // A TID: is exactly 24 hex digits, and an EPC: is 4 to 32 hex digits ended by a carriage
            // return or line feed. A match is TID then EPC, EPC then TID as the job asks for them,
            // or either one alone; each match yields one pair, and a reply without matches gives
            // an empty array.
            var pattern = new Regex("TID:(?<TID>[0-9A-F]{24})EPC:(?<EPC>[0-9A-F]{4,32})[\r\n]|EPC:(?<EPC>[0-9A-F]{4,32})[\r\n]+(TID:(?<TID>[0-9A-F]{24}))?|TID:(?<TID>[0-9A-F]{24})");
            var returndata = new List<(string tid, string epc)>();
            foreach (Match match in pattern.Matches(response))
            {
                returndata.Add((match.Groups["TID"].Value, match.Groups["EPC"].Value));
            }
            return returndata.ToArray();
        }

        /// <summary>
        /// Packs the image at one bit per pixel, most significant bit first, with rows padded to
        /// whole bytes; a pixel whose brightness is below 0.5 becomes a 1 bit, a printed dot.
        /// </summary>
        private static byte[] BitmapTo1Bpp(Bitmap img)
        {
            int w = img.Width;
            int h = img.Height;
            Bitmap img2 = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            BitmapData data = img2.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] scan = new byte[(w + 7) / 8];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        if (x % 8 == 0)
                            scan[x / 8] = 0;
                        if (img.GetPixel(x, y).GetBrightness() < 0.5)
                            scan[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                    ms.Write(scan, 0, scan.Length);
                }
                img2.UnlockBits(data);
                img2.Dispose();
                return ms.ToArray();
            }
        }

        // Алгоритм вычисления контрольной суммы
        // англ. CRC - Cyclic redundancy check 
        private static ushort CalculateCrc16(byte[] data)
        {
            // CRC-16 with polynomial 0x1021 and a starting value of zero; each byte is fed in from
            // its high bit, and there is no final XOR.
            ushort crc = 0x0000;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }

    }
}
