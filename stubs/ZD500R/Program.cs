/*
 * Stand-in for a device: the network Zebra ZD500R RFID printer, installed on this machine as a
 * Windows printer. At start it writes to the registry what installing that printer leaves there
 * (driver name, TCP/IP port and its address), so that the components find it through their own
 * lookups. Then it listens on 127.0.0.1:9100: it answers ~HS with a ready host status, saves each
 * job as a numbered file in the folder given as the first argument, and answers the job's ^HV
 * commands with the tag memory that its ^RFR commands read: a TID made up for the job, or what its
 * ^RFW commands wrote into the EPC bank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZD500R
{
    class Program
    {
        const string STX = "\x02";
        const string ETX = "\x03\r\n";
        // Paper out, pause, head up and ribbon out flags all clear.
        static readonly string HostStatus = STX + "030,0,0,0406,000,0,0,0,000,0,0,0" + ETX + STX + "001,0,0,0,1,2,6,0,00000000,1,000" + ETX + STX + "1234,0" + ETX;
        static readonly Random Random = new Random();

        static void Main(string[] args)
        {
            var jobFolder = args.Length > 0 ? args[0] : "/tmp/ZD500R-jobs";
            Directory.CreateDirectory(jobFolder);
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\ZD500R\\DsSpooler"))
            {
                key.SetValue("driverName", "ZDesigner ZD500R-203dpi ZPL");
                key.SetValue("portName", new[] { "IP_127.0.0.1" }, RegistryValueKind.MultiString);
            }
            using (var key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\IP_127.0.0.1"))
            {
                key.SetValue("IPAddress", "127.0.0.1");
            }
            var listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            Console.WriteLine("ZD500R listening on 127.0.0.1:9100, jobs in " + jobFolder);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client, jobFolder);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            }
        }

        static void Serve(TcpClient client, string jobFolder)
        {
            var stream = client.GetStream();
            client.ReceiveTimeout = 500;
            var job = new StringBuilder();
            var buffer = new byte[65536];
            while (true)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // Nothing for half a second: the job is complete.
                    break;
                }
                if (count == 0)
                {
                    break;
                }
                job.Append(Encoding.ASCII.GetString(buffer, 0, count));
                for (var at = job.ToString().IndexOf("~HS"); at >= 0; at = job.ToString().IndexOf("~HS"))
                {
                    job.Remove(at, 3);
                    Write(stream, HostStatus);
                }
            }
            var zpl = job.ToString();
            if (zpl.Trim().Length == 0)
            {
                return;
            }
            var number = Directory.GetFiles(jobFolder, "job*.zpl").Length + 1;
            // Written aside and then renamed, so that a reader never sees half a job.
            var path = Path.Combine(jobFolder, "job" + number.ToString("D4") + ".zpl");
            File.WriteAllText(path + ".part", zpl);
            File.Move(path + ".part", path);
            Write(stream, AnswerHostVerifications(zpl));
        }

        /// <summary>
        /// Writes the job's tag data into the EPC bank, reads the ^RFR fields and answers each ^HV
        /// in field-number order: its prefix, the field data and its terminator.
        /// </summary>
        static string AnswerHostVerifications(string zpl)
        {
            var tid = "E2801170200" + string.Concat(Enumerable.Range(0, 13).Select(i => Random.Next(16).ToString("X")));
            var epcBank = new byte[64];
            foreach (Match write in Regex.Matches(zpl, @"\^RFW,H(?:,(?<block>\d*))?[^\^]*\^FD(?<data>[0-9A-Fa-f]*)\^FS"))
            {
                // The EPC bank's EPC starts at word 2, after the CRC and the PC word.
                var block = write.Groups["block"].Value.Length > 0 ? int.Parse(write.Groups["block"].Value) : 2;
                var data = write.Groups["data"].Value;
                for (var i = 0; i + 1 < data.Length; i += 2)
                {
                    epcBank[block * 2 + i / 2] = Convert.ToByte(data.Substring(i, 2), 16);
                }
            }
            var fields = new Dictionary<int, string>();
            foreach (Match read in Regex.Matches(zpl, @"\^RFR,H,(?<block>\d*),(?<bytes>\d*),(?<bank>[^\^]*)\^FN(?<field>\d+)"))
            {
                var block = read.Groups["block"].Value.Length > 0 ? int.Parse(read.Groups["block"].Value) : 0;
                var bytes = read.Groups["bytes"].Value.Length > 0 ? int.Parse(read.Groups["bytes"].Value) : 12;
                fields[int.Parse(read.Groups["field"].Value)] = read.Groups["bank"].Value == "2"
                    ? tid.Substring(block * 4, Math.Min(bytes * 2, tid.Length - block * 4))
                    : string.Concat(epcBank.Skip(block * 2).Take(bytes).Select(b => b.ToString("X2")));
            }
            var answers = new SortedDictionary<int, string>();
            foreach (Match verify in Regex.Matches(zpl, @"(?<hex>\^FH)?\^HV(?<field>\d+),[^,\^]*,(?<prefix>[^,\^]*),(?<terminator>[^,\^]*)"))
            {
                var field = int.Parse(verify.Groups["field"].Value);
                var answer = verify.Groups["prefix"].Value + (fields.ContainsKey(field) ? fields[field] : string.Empty) + verify.Groups["terminator"].Value;
                answers[field] = verify.Groups["hex"].Success ? Regex.Replace(answer, "_([0-9A-Fa-f]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString()) : answer;
            }
            return string.Concat(answers.Values);
        }

        static void Write(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
