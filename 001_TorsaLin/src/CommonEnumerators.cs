/*
 * Shared enumerations: EncodingSchemes values are the header byte written at the top of each EPC,
 * and GS1Format chooses which parser a constructor runs.
 */
namespace TorsaLin
{
    using System;
    using System.ComponentModel;

    public enum EncodingSchemes : byte
    {
        Sgtin96 = 48,
        Giai96 = 52
    }

    public enum GS1Format
    {
        Epc,
        Barcode,
        Uri
    }

    public enum CapitalEncodingStandards
    {
        [Description("Стандарт GIAI-96")]
        Giai96 = 0,
        [Description("Не выбран")]
        NotSelected = 1,
    }
}
