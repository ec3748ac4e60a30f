using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace Peldevik.RfidProgrammer.Services
{
    internal sealed class ReaderInformation
    {
        public string Firmware { get; set; }
        public int PowerDbm { get; set; }
        public int Address { get; set; }
    }

    /// <summary>
    /// Hex text in upper case. Pc or Tid is null when the reader could not read it.
    /// </summary>
    internal sealed class TagRead
    {
        public string Epc { get; set; }
        public string Pc { get; set; }
        public string Tid { get; set; }
    }

    internal sealed class InventoryResult
    {
        public IReadOnlyList<TagRead> Tags { get; set; }
        public IReadOnlyList<string> Epcs { get; set; }
    }

    /// <summary>
    /// Drives the desktop UHF reader over its serial port (57 600 baud, 8N1) in the reader's binary
    /// protocol. A request is Len, Adr, Cmd, Data; an answer is Len, Adr, reCmd, Status, Data; both
    /// end with a CRC-16 of all bytes before it, low byte first. Calls come one at a time.
    /// </summary>
    internal sealed class DesktopReaderService : IDisposable
    {
        private const byte AnyReader = 0xFF;
        private SerialPort _port;
        private byte _address = AnyReader;

        public bool IsConnected { get { return _port != null; } }

        public ReaderInformation Connect(string portName)
        {
            Disconnect();
            // A reader answers Get Reader Information at once, so a port with nothing behind it
            // is given up after one second.
            _port = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One) { ReadTimeout = 1000, WriteTimeout = 1000 };
            _address = AnyReader;
            try
            {
                _port.Open();
                byte[] frame = Send(0x21, new byte[0]);
                if (frame[3] != 0x00) throw new IOException(UiText.F("Échec de la lecture des informations du lecteur (statut 0x{0:X2}).", frame[3]));
                // Data: version major and minor, type, protocols, max and min frequency, power,
                // scan time. An inventory may take the whole scan time (in 100 ms) before the
                // reader answers, so later reads wait that long and a little more.
                _address = frame[1];
                _port.ReadTimeout = frame[11] * 100 + 1000;
                return new ReaderInformation { Firmware = frame[4] + "." + frame[5], PowerDbm = frame[10], Address = frame[1] };
            }
            catch (TimeoutException ex)
            {
                Disconnect();
                throw new TimeoutException(UiText.F("Aucun lecteur ne répond sur {0}.", portName), ex);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        public void Disconnect()
        {
            // The field is cleared first so the service reads as disconnected even if closing a
            // port whose device was unplugged throws.
            SerialPort port = _port;
            _port = null;
            if (port != null) port.Dispose();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// announceErrors only decides, in MainForm, whether a failure is shown in a dialog; the
        /// reader is driven the same way either way.
        /// </summary>
        public InventoryResult Inventory(bool announceErrors)
        {
            var epcs = new List<byte[]>();
            byte[] frame = Send(0x01, new byte[0]);
            while (frame[3] != 0xFB)
            {
                // 0x01 done, 0x02 time-out, 0x03 more frames follow, 0x04 buffer full: all carry
                // tags. 0xFB means no tag, which is an empty result, not an error.
                if (frame[3] < 0x01 || frame[3] > 0x04) throw new IOException(UiText.F("Échec de l’inventaire (statut 0x{0:X2}).", frame[3]));
                // Data: tag count, then per tag its EPC length in bytes and the EPC.
                for (int tag = 0, index = 5; tag < frame[4]; tag++, index += 1 + frame[index])
                    epcs.Add(frame.Skip(index + 1).Take(frame[index]).ToArray());
                if (frame[3] != 0x03) break;
                frame = Receive(0x01);
            }
            // PC is word 1 of the EPC bank and TID the first 6 words of the TID bank.
            List<TagRead> tags = epcs.Select(epc => new TagRead { Epc = Hex(epc), Pc = Hex(ReadWords(epc, 1, 1, 1)), Tid = Hex(ReadWords(epc, 2, 0, 6)) }).ToList();
            return new InventoryResult { Tags = tags, Epcs = tags.Select(tag => tag.Epc).ToList() };
        }

        /// <summary>
        /// The reader writes the one tag in its field and sets its PC to the new EPC length.
        /// </summary>
        public void WriteEpc(string password, string epc)
        {
            byte[] newEpc = Bytes(epc);
            byte[] data = new[] { (byte)(newEpc.Length / 2) }.Concat(Bytes(password)).Concat(newEpc).ToArray();
            byte[] frame = Send(0x04, data);
            if (frame[3] != 0x00) throw new IOException(UiText.F("Échec de l’écriture de l’EPC (statut 0x{0:X2}).", frame[3]));
        }

        /// <summary>
        /// Null when the tag refuses or misses the read, so the tag stays in the inventory with
        /// that field blank.
        /// </summary>
        private byte[] ReadWords(byte[] epc, byte bank, byte pointer, byte count)
        {
            // EPC length in words, EPC, bank, word pointer, word count, access password 0 (these
            // banks are readable without one), mask address and length 0 (no mask).
            byte[] data = new[] { (byte)(epc.Length / 2) }.Concat(epc).Concat(new byte[] { bank, pointer, count, 0, 0, 0, 0, 0, 0 }).ToArray();
            byte[] frame = Send(0x02, data);
            return frame[3] == 0x00 ? frame.Skip(4).Take(frame.Length - 6).ToArray() : null;
        }

        private byte[] Send(byte command, byte[] data)
        {
            var frame = new byte[data.Length + 5];
            frame[0] = (byte)(frame.Length - 1);
            frame[1] = _address;
            frame[2] = command;
            data.CopyTo(frame, 3);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            // Bytes of an answer that came too late would otherwise be taken for this one's.
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);
            return Receive(command);
        }

        private byte[] Receive(byte command)
        {
            var length = new byte[1];
            Fill(length, 0);
            var frame = new byte[length[0] + 1];
            frame[0] = length[0];
            Fill(frame, 1);
            if (frame.Length < 6 || frame[2] != command || Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                throw new InvalidDataException(UiText.T("Réponse invalide du lecteur."));
            return frame;
        }

        // A serial read may return fewer bytes than asked for, hence the loop.
        private void Fill(byte[] buffer, int offset)
        {
            try
            {
                while (offset < buffer.Length)
                    offset += _port.Read(buffer, offset, buffer.Length - offset);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException(UiText.T("Le lecteur ne répond pas."), ex);
            }
        }

        // CRC-16: preset 0xFFFF, reflected polynomial 0x8408, no final xor.
        private static int Crc(byte[] bytes, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return crc;
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        private static string Hex(byte[] bytes)
        {
            return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
