/*
 * Prints labels by filling a ZPL template file and sending the text to the printer through
 * PrintLabel.SendZplCommand, returning the printer's replies. The caller's key and value arrays
 * become a case-insensitive dictionary whose values are hex-encoded UTF-8. Each {key} placeholder
 * in the template is replaced from that dictionary, and unknown placeholders are left as they are.
 * The EPC comes from a GS1 barcode as SGTIN-96: once for the whole run when TID serialization is
 * used, or freshly for each label otherwise. Failures are reported as COMException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaLin
{
    public class PrintZplTemplate : ExternalComponent, IPrintZplTemplate
    {
        private string TemporaryDirectory
        {
            get
            {
                return System.IO.Path.GetTempPath() + "PrintLabel";
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public PrintZplTemplate()
        {
            if (!System.IO.Directory.Exists(TemporaryDirectory))
            {
                System.IO.Directory.CreateDirectory(TemporaryDirectory);
            }

            // The handler is static and shared across components, and it is set before
            // CreateGS1Standard is called below.
            GS1Standard.CompanyPrefixHandler = Common.GetCompanyPrefix;
        }

        /// <summary>
        /// Получение списка установленных принтеров
        /// </summary>
        /// <returns></returns>
        public string[] GetPrintersList()
        {
            return PrinterProperties.GetInstalledPrinters();
        }

        /// <summary>
        /// Получение перечня возможных размеров этикетки
        /// </summary>
        /// <param name="printername"></param>
        /// <returns></returns>
        public string[] GetLabelSizes(string printername)
        {
            return PrinterProperties.GetPaperSizes(printername).Select(paper => paper.PaperName).ToArray();
        }

        /// <summary>
        /// Печать ярлыка на товар
        /// </summary>
        /// <param name="printername">Печатающее устройство</param>
        /// <param name="template">Шаблон ярлыка в формате ZPL</param>
        /// <param name="barcode">Штриход в формате GS1-128</param>
        /// <param name="keys">Ключи параметров в шаблоне для замены</param>
        /// <param name="values">Значения параметров в шаблоне для замены</param>
        /// <param name="count">Количество печатей этикетов</param>
        /// <param name="tidserialize">Использовать сериализацию по TID. 0- нет, 1- да </param>
        /// <returns>Ответ от шаблонного принтера</returns>
        public string PrintGoodLabel(string printername, string template, string barcode, string[] keys, string[] values, int count, int tidserialize)
        {
            // Fails fast, before the template is read, when TID serialization is requested on a
            // printer that does not support it.
            if (tidserialize == 1 && !RfidPrintersHelper.ChipSerializationSupport(printername))
            {
                throw new COMException("Данный принтер не поддерживает сериализацию по чипу (Read Unique RFID Chip Serialization)");
            }
            string templatefilename = template;

            // A bare file name is looked up next to the executing assembly, while a name that
            // includes a directory is used as given.
            if (string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(templatefilename)))
            {
                templatefilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), template);
            }

            if (!System.IO.File.Exists(templatefilename))
            {
                throw new COMException("Файл шаблона " + template + " не найден");
            }

            string templatetext = System.IO.File.ReadAllText(templatefilename);

            // A template that contains only whitespace is treated as empty.
            if (string.IsNullOrWhiteSpace(templatetext))
            {
                throw new COMException("Файл шаблона " + template + " пустой");
            }

            if (keys.Length != values.Length)
            {
                throw new COMException("Количество параметров должно быть равным количеству значений");
            }

            // Заполнение словаря параметров из входящих массивов кодом для кодирования в hex8
            var parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            for (int i = 0; i < keys.Length; i++)
            {
                // Each value becomes its UTF-8 bytes as uppercase hex, with an underscore before
                // each byte. For example, "AB" gives "_41_42" and "Я" gives "_D0_AF".
                string valuestring = "_" + String.Join("_", System.Text.Encoding.UTF8.GetBytes(values[i])
                        .Select(b => b.ToString("X2")));
                // Add throws ArgumentException on a duplicate key, including keys that differ only
                // in case.
                parameters.Add(keys[i], valuestring);
            }

            PrintLabel printlabel = new PrintLabel();

            // Регулярное выражение для выделения параметров шаблона
            Regex regex = new Regex(@"\{(?<key>[^}]+)\}");

            GS1Standard gs1barcode = GS1Standard.CreateGS1Standard(barcode, EncodingSchemes.Sgtin96);

            if (tidserialize == 1 && RfidPrintersHelper.ChipSerializationSupport(printername))
            {
                // These entries are written after the caller's pairs, so they override any caller
                // keys named epc or count. The template receives the count, and only one command
                // is sent.
                parameters["epc"] = gs1barcode.Epc;
                parameters["count"] = count.ToString();

                string specificzpl = regex.Replace(templatetext, m =>
                            parameters.ContainsKey(m.Groups["key"].Value)
                            ? parameters[m.Groups["key"].Value]
                            : m.Value);

                // An empty or whitespace-only reply is treated as a failure.
                string commandresult = printlabel.SendZplCommand(printername, specificzpl);
                if (string.IsNullOrWhiteSpace(commandresult))
                {
                    throw new COMException("Не были получены данные от принтера. Возможно порт заблокирован или не выполненна печать");
                }

                return commandresult;
            }
            else
            {
                StringBuilder sbResult = new StringBuilder();

                // Sends one command per label, so a count of 0 sends nothing and returns an empty
                // string. On this path {count} stays unreplaced unless the caller supplied that
                // key.
                for (int i = 0; i < count; i++)
                {
                    string epc = EpcSerializer.SerializeByUnixTime(gs1barcode.Epc);

                    // Overwrites the previous label's EPC in the shared dictionary before the
                    // template is filled again.
                    parameters["epc"] = epc;

                    string specificzpl = regex.Replace(templatetext, m =>
                                parameters.ContainsKey(m.Groups["key"].Value)
                                ? parameters[m.Groups["key"].Value]
                                : m.Value);

                    string commandresult = printlabel.SendZplCommand(printername, specificzpl);
                    if (string.IsNullOrWhiteSpace(commandresult))
                    {
                        throw new COMException("Не были получены данные от принтера. Возможно порт заблокирован или не выполненна печать");
                    }
                    // Replies are collected one per line, in print order.
                    sbResult.AppendLine(commandresult);
                }

                return sbResult.ToString();
            }
        }
    }
}
