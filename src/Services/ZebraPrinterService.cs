using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace Peldevik.RfidProgrammer.Services
{
    /// <summary>
    /// These are plain holders with no validation, so any string may be null.
    /// </summary>
    internal sealed class ZebraPrinterInformation
    {
        public string Identity { get; set; }
        public string TagType { get; set; }
        public string RfidStatus { get; set; }
    }

    internal sealed class ZebraCalibrationResult
    {
        public string ProgramPosition { get; set; }
        public string Antenna { get; set; }
        public string ReadPower { get; set; }
        public string WritePower { get; set; }
        public string RfidStatus { get; set; }
    }

    /// <summary>
    /// Success is set on its own and is not derived from RfidStatus or RawResponse here.
    /// </summary>
    internal sealed class ZebraTagResult
    {
        public string Epc { get; set; }
        public string Tid { get; set; }
        public string RawResponse { get; set; }
        public string RfidStatus { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>
    /// No check here ties Epc to the 24-hex-digit catalogue format or keeps the sizes above zero.
    /// Unset decimals stay zero.
    /// </summary>
    internal sealed class ZebraPrintRequest
    {
        public string Epc { get; set; }
        public string DisplayNumber { get; set; }
        public string BarcodeValue { get; set; }
        public string FooterText { get; set; }
        public string CustomLogoPath { get; set; }
        public decimal WidthMillimeters { get; set; }
        public decimal HeightMillimeters { get; set; }
    }
}
