// Stand-in for the USB desktop UHF RFID reader, so the programmer and its tests run without the
// device. It answers the reader's binary protocol on stdin/stdout, behind socat as a pty:
//   socat PTY,link=/dev/ttyUSB0,raw,echo=0 EXEC:"mono ReaderStandIn.exe /path/tags.txt"
// The tags in its field are a text file, one tag a line: EPC TID access-password, in hex,
// separated by whitespace. The file is read before each command and rewritten after a write,
// so tags can be placed and removed while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReaderStandIn
{
    internal sealed class Tag
    {
        public byte[] Epc;
        public byte[] Tid;
        public byte[] Password;
    }

    internal static class Program
    {
        private const byte Address = 0x01;
        private const byte NoTag = 0xFB;
        private const byte TagFailed = 0xFA;

        private static void Main(string[] args)
        {
            string tagsPath = args[0];
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            while (true)
            {
                // Request: Len, Adr, Cmd, Data, CRC low, CRC high; Len counts the bytes after it.
                int length = input.ReadByte();
                if (length < 0) return;
                var frame = new byte[length + 1];
                frame[0] = (byte)length;
                for (int read = 1; read <= length; )
                {
                    int count = input.Read(frame, read, length + 1 - read);
                    if (count <= 0) return;
                    read += count;
                }
                // A real reader ignores a frame with a bad CRC or for another address, so no answer.
                if (length < 4 || Crc(frame, length - 1) != (frame[length - 1] | frame[length] << 8)) continue;
                if (frame[1] != 0xFF && frame[1] != Address) continue;
                byte command = frame[2];
                byte[] data = frame.Skip(3).Take(length - 4).ToArray();
                List<Tag> tags = File.ReadAllLines(tagsPath)
                    .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(parts => parts.Length >= 3)
                    .Select(parts => new Tag { Epc = Bytes(parts[0]), Tid = Bytes(parts[1]), Password = Bytes(parts[2]) })
                    .ToList();
                byte[] response;
                try
                {
                    response = Answer(command, data, tags, tagsPath);
                }
                catch (IndexOutOfRangeException)
                {
                    response = Reply(command, 0xFD);  // data too short for the command
                }
                output.Write(response, 0, response.Length);
                output.Flush();
            }
        }

        private static byte[] Answer(byte command, byte[] data, List<Tag> tags, string tagsPath)
        {
            switch (command)
            {
                case 0x21:
                    // Version 2.5, type, protocols, max/min frequency, 30 dBm, scan time 1 s.
                    return Reply(command, 0x00, 2, 5, 0x09, 0x03, 0x3E, 0x00, 30, 10);
                case 0x01:
                    if (tags.Count == 0) return Reply(command, NoTag);
                    // Data: tag count, then per tag EPC length and EPC. A frame holds 255 bytes at
                    // most, so many tags take several frames, sent back to back: status 0x03
                    // while more follow, 0x01 on the last.
                    var frames = new List<byte>();
                    var body = new List<byte> { 0 };
                    foreach (Tag tag in tags)
                    {
                        if (body.Count + 1 + tag.Epc.Length > 250)
                        {
                            frames.AddRange(Reply(command, 0x03, body.ToArray()));
                            body = new List<byte> { 0 };
                        }
                        body[0]++;
                        body.Add((byte)tag.Epc.Length);
                        body.AddRange(tag.Epc);
                    }
                    return frames.Concat(Reply(command, 0x01, body.ToArray())).ToArray();
                case 0x02:
                {
                    // EPC length in words, EPC, bank, word pointer, word count, password, mask.
                    int epcBytes = data[0] * 2;
                    byte[] epc = data.Skip(1).Take(epcBytes).ToArray();
                    byte bank = data[1 + epcBytes];
                    int start = data[2 + epcBytes] * 2;
                    int count = data[3 + epcBytes] * 2;
                    Tag tag = tags.FirstOrDefault(item => item.Epc.SequenceEqual(epc));
                    if (tag == null) return Reply(command, NoTag);
                    byte[] memory = bank == 1 ? EpcBank(tag.Epc) : bank == 2 ? tag.Tid : new byte[0];
                    // 0xFC carries the tag's own error code; 0x03 is "memory overrun".
                    if (start + count > memory.Length) return Reply(command, 0xFC, 0x03);
                    return Reply(command, 0x00, memory.Skip(start).Take(count).ToArray());
                }
                case 0x04:
                {
                    // New EPC length in words, password, new EPC. Only a single tag can be written.
                    byte[] password = data.Skip(1).Take(4).ToArray();
                    byte[] epc = data.Skip(5).Take(data[0] * 2).ToArray();
                    if (epc.Length != data[0] * 2) return Reply(command, 0xFD);
                    if (tags.Count == 0) return Reply(command, NoTag);
                    if (tags.Count > 1 || !tags[0].Password.SequenceEqual(password))
                        return Reply(command, TagFailed);
                    tags[0].Epc = epc;
                    File.WriteAllLines(tagsPath, tags.Select(tag => Hex(tag.Epc) + " " + Hex(tag.Tid) + " " + Hex(tag.Password)));
                    return Reply(command, 0x00);
                }
                default:
                    return Reply(command, 0xFE);  // unknown command
            }
        }

        // EPC bank: word 0 is the stored CRC (left 0 here), word 1 the PC, whose top five bits
        // are the EPC length in words (0x3000 for 96 bits), then the EPC.
        private static byte[] EpcBank(byte[] epc)
        {
            return new byte[] { 0, 0, (byte)(epc.Length / 2 << 3), 0 }.Concat(epc).ToArray();
        }

        // Response: Len, Adr, reCmd, Status, Data, CRC low, CRC high.
        private static byte[] Reply(byte command, byte status, params byte[] data)
        {
            var frame = new byte[data.Length + 6];
            frame[0] = (byte)(frame.Length - 1);
            frame[1] = Address;
            frame[2] = command;
            frame[3] = status;
            data.CopyTo(frame, 4);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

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
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
