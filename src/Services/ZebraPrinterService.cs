using System.Drawing.Imaging;
using System.Drawing.Printing;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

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

    /// <summary>
    /// Talks to a Zebra RFID printer over raw TCP in ZPL and Set-Get-Do. Every call opens its own
    /// connection and closes it when done, because the dialog may keep one instance for a whole
    /// batch or roll while the printer is switched off or reconnected in between.
    /// </summary>
    internal sealed class ZebraRfidPrinterService
    {
        private const int ConnectSeconds = 5;
        private const int AnswerSeconds = 20;
        // A calibration feeds and probes several labels before the printer answers again.
        private const int CalibrationSeconds = 90;
        private const string LogoResource = "Peldevik.RfidProgrammer.Assets.PeldevikLogo.png";
        // Reads the EPC bank (96 bits) into field 1 and the TID bank (96 bits) into field 2, then
        // sends both back as "EPC:…" and "TID:…" lines. The printer answers ^HV only once the RFID
        // operations of the label are done, so these lines also mark the end of the label.
        private const string ReadTagFields = "^FN1^RFR,H,0,12,E^FS^FN2^RFR,H,0,12,2^FS^FH^HV1,24,EPC:,_0D_0A^FS^FH^HV2,24,TID:,_0D_0A^FS";
        private readonly string _host;
        private readonly int _port;

        public ZebraRfidPrinterService(string host, int port)
        {
            _host = (host ?? string.Empty).Trim();
            _port = port;
        }

        public async Task<ZebraPrinterInformation> TestConnectionAsync(CancellationToken token)
        {
            using (var client = await ConnectAsync(token))
            {
                return new ZebraPrinterInformation
                {
                    Identity = await IdentifyAsync(client, token),
                    TagType = await GetVariableAsync(client, "rfid.tag.type", AnswerSeconds, token),
                    RfidStatus = await GetVariableAsync(client, "rfid.error.response", AnswerSeconds, token)
                };
            }
        }

        public async Task<ZebraCalibrationResult> CalibrateAsync(CancellationToken token)
        {
            using (var client = await ConnectAsync(token))
            {
                // "do" sends no answer; the printer handles its input in order, so the first
                // getvar is answered only once the calibration has finished.
                await SendAsync(client, "! U1 do \"rfid.tag.calibrate\" \"run\"\r\n", token);
                return new ZebraCalibrationResult
                {
                    ProgramPosition = await GetVariableAsync(client, "rfid.position.program", CalibrationSeconds, token),
                    Antenna = await GetVariableAsync(client, "rfid.reader_1.antenna_port", AnswerSeconds, token),
                    ReadPower = await GetVariableAsync(client, "rfid.reader_1.power.read", AnswerSeconds, token),
                    WritePower = await GetVariableAsync(client, "rfid.reader_1.power.write", AnswerSeconds, token),
                    RfidStatus = await GetVariableAsync(client, "rfid.error.response", AnswerSeconds, token)
                };
            }
        }

        public async Task<ZebraTagResult> EncodeVerifyAndPrintAsync(ZebraPrintRequest request, CancellationToken token)
        {
            using (var client = await ConnectAsync(token))
            {
                string identity = await IdentifyAsync(client, token);
                int dotsPerMillimeter;
                string[] parts = identity.Split(',');
                if (parts.Length < 3 || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dotsPerMillimeter) || dotsPerMillimeter <= 0)
                {
                    throw new InvalidDataException(UiText.F("Réponse d’identification inattendue de l’imprimante : {0}", identity));
                }
                var result = await PrintAndReadAsync(client, BuildLabel(request, dotsPerMillimeter), token);
                result.Success = !string.IsNullOrEmpty(result.Epc) && string.Equals(result.Epc, request.Epc, StringComparison.OrdinalIgnoreCase);
                return result;
            }
        }

        /// <summary>
        /// Nothing is written and nothing printed: the empty format only reads the tag at the
        /// antenna and feeds one label.
        /// </summary>
        public async Task<ZebraTagResult> ReadAndAdvanceAsync(CancellationToken token)
        {
            using (var client = await ConnectAsync(token))
            {
                var result = await PrintAndReadAsync(client, "^XA" + ReadTagFields + "^XZ", token);
                result.Success = !string.IsNullOrEmpty(result.Epc);
                return result;
            }
        }

        private async Task<ZebraTagResult> PrintAndReadAsync(TcpClient client, string format, CancellationToken token)
        {
            string answer = await ExchangeAsync(client, format, text => Regex.IsMatch(text, @"TID:[^\n]*\n"), AnswerSeconds, token);
            // The status is asked only after the ^HV lines: before them it may still describe the
            // previous label.
            return new ZebraTagResult
            {
                Epc = Regex.Match(answer, @"EPC:([0-9A-Fa-f]*)").Groups[1].Value.ToUpperInvariant(),
                Tid = Regex.Match(answer, @"TID:([0-9A-Fa-f]*)").Groups[1].Value.ToUpperInvariant(),
                RawResponse = answer.Trim(),
                RfidStatus = await GetVariableAsync(client, "rfid.error.response", AnswerSeconds, token)
            };
        }

        /// <summary>
        /// One format: logo top left, number large on the right, barcode under the logo and footer
        /// centred at the bottom. No ^RS position is sent, so the calibrated one stays in force.
        /// </summary>
        private static string BuildLabel(ZebraPrintRequest request, int dotsPerMillimeter)
        {
            int width = (int)Math.Round(request.WidthMillimeters * dotsPerMillimeter);
            int height = (int)Math.Round(request.HeightMillimeters * dotsPerMillimeter);
            int margin = 2 * dotsPerMillimeter;
            int half = width / 2;
            int numberHeight = height * 2 / 5;
            int footerHeight = height / 8;
            string barcode = string.IsNullOrEmpty(request.BarcodeValue) ? request.DisplayNumber : request.BarcodeValue;
            var zpl = new StringBuilder("^XA^CI28");
            zpl.AppendFormat(CultureInfo.InvariantCulture, "^PW{0}^LL{1}", width, height);
            zpl.Append("^RFW,H^FD").Append(request.Epc).Append("^FS").Append(ReadTagFields);
            zpl.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{0}", margin).Append(Logo(request.CustomLogoPath, half - 2 * margin, numberHeight)).Append("^FS");
            zpl.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^A0N,{2},{2}^FB{3},1,0,C^FH^FD{4}^FS", half, margin, numberHeight, half - margin, Escape(request.DisplayNumber));
            zpl.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^BY{2}^BCN,{3},N,N,N^FH^FD{4}^FS", margin, margin * 3 / 2 + numberHeight, Math.Max(1, dotsPerMillimeter / 4), height / 4, Escape(barcode));
            zpl.AppendFormat(CultureInfo.InvariantCulture, "^FO0,{0}^A0N,{1},{1}^FB{2},1,0,C^FH^FD{3}^FS", height - margin - footerHeight, footerHeight, width, Escape(request.FooterText));
            return zpl.Append("^XZ").ToString();
        }

        /// <summary>
        /// The logo scaled to fit the area with its proportions kept, as a ^GFA monochrome bitmap:
        /// dark pixels print and transparent ones stay blank.
        /// </summary>
        private static string Logo(string customLogoPath, int areaWidth, int areaHeight)
        {
            Stream stream = string.IsNullOrWhiteSpace(customLogoPath)
                ? Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoResource)
                : File.OpenRead(customLogoPath);
            if (stream == null) return string.Empty;
            using (stream)
            using (var image = Image.FromStream(stream))
            {
                double scale = Math.Min(areaWidth / (double)image.Width, areaHeight / (double)image.Height);
                int width = Math.Max(1, (int)(image.Width * scale));
                int height = Math.Max(1, (int)(image.Height * scale));
                using (var bitmap = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(image, 0, 0, width, height);
                    }
                    int rowBytes = (width + 7) / 8;
                    var hex = new StringBuilder(rowBytes * height * 2);
                    for (int y = 0; y < height; y++)
                    {
                        for (int x0 = 0; x0 < width; x0 += 8)
                        {
                            int bits = 0;
                            for (int x = x0; x < x0 + 8 && x < width; x++)
                            {
                                if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f) bits |= 0x80 >> (x - x0);
                            }
                            hex.Append(bits.ToString("X2", CultureInfo.InvariantCulture));
                        }
                    }
                    return string.Format(CultureInfo.InvariantCulture, "^GFA,{0},{0},{1},{2}", rowBytes * height, rowBytes, hex);
                }
            }
        }

        /// <summary>
        /// ^ and ~ would start a command inside the data, so with ^FH they, and the _ escape
        /// character itself, go as hex: "a^b" becomes "a_5Eb".
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty).Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");
        }

        private async Task<string> IdentifyAsync(TcpClient client, CancellationToken token)
        {
            string answer = await ExchangeAsync(client, "~HI", text => text.IndexOf('\u0003') >= 0, AnswerSeconds, token);
            int start = answer.IndexOf('\u0002') + 1;
            return answer.Substring(start, answer.IndexOf('\u0003') - start).Trim();
        }

        /// <summary>
        /// Answers come as one quoted value with no line end, e.g. "gen2", so the second quote ends
        /// the answer.
        /// </summary>
        private async Task<string> GetVariableAsync(TcpClient client, string name, int seconds, CancellationToken token)
        {
            string answer = await ExchangeAsync(client, "! U1 getvar \"" + name + "\"\r\n", text => text.Split('"').Length > 2, seconds, token);
            return answer.Split('"')[1].Trim();
        }

        private Task SendAsync(TcpClient client, string command, CancellationToken token)
        {
            return ExchangeAsync(client, command, text => true, AnswerSeconds, token);
        }

        private async Task<TcpClient> ConnectAsync(CancellationToken token)
        {
            var client = new TcpClient();
            try
            {
                await WithTimeoutAsync(client, ConnectSeconds, token, async cancel => { await client.ConnectAsync(_host, _port); return true; });
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        private Task<string> ExchangeAsync(TcpClient client, string command, Func<string, bool> complete, int seconds, CancellationToken token)
        {
            return WithTimeoutAsync(client, seconds, token, async cancel =>
            {
                var stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(command);
                await stream.WriteAsync(data, 0, data.Length, cancel);
                var answer = new StringBuilder();
                var buffer = new byte[4096];
                while (!complete(answer.ToString()))
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel);
                    if (read == 0) throw new IOException(UiText.T("L’imprimante a fermé la connexion."));
                    answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
                return answer.ToString();
            });
        }

        /// <summary>
        /// Sockets on .NET Framework ignore the token once a connect or read has started, so the
        /// token or the timeout closes the client, which ends the pending call. Any failure then
        /// leaves as one exception naming the printer; the caller's own cancellation stays an
        /// OperationCanceledException.
        /// </summary>
        private async Task<T> WithTimeoutAsync<T>(TcpClient client, int seconds, CancellationToken token, Func<CancellationToken, Task<T>> work)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (timeout.Token.Register(client.Close))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
                try
                {
                    return await work(timeout.Token);
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException(UiText.F("L’imprimante {0}:{1} n’a pas répondu dans les {2} secondes.", _host, _port, seconds));
                }
                catch (Exception error)
                {
                    throw new IOException(UiText.F("Communication impossible avec l’imprimante {0}:{1} : {2}", _host, _port, error.Message), error);
                }
            }
        }
    }
}
