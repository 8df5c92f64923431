// Part of the stand-in market-data server (see QuoteServer.cs): the encoder of its LZW streams.
using System.Collections.Generic;
using System.IO;

namespace QuoteServer
{
    /// <summary>
    /// LZW encoder for one stream, in the form the add-in's LZWInputStream decodes: 12-bit codes,
    /// two in three bytes, literals 0-255, one new entry from 256 for each code after the first,
    /// the table frozen at 4096 entries. Each Write ends with the current string's code, so a frame
    /// never waits for the next one, except for the half byte an odd code shares with its successor.
    /// </summary>
    public class LzwWriter
    {
        private readonly Dictionary<int, int> table = new Dictionary<int, int>();
        private int nextCode = 256;
        private int lastCode = -1;
        private bool entryPending;
        private int heldCode = -1;

        public byte[] Write(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            int current = -1;
            foreach (byte c in data)
            {
                if (current < 0)
                {
                    if (entryPending)
                        AddEntry(lastCode, c);
                    entryPending = false;
                    current = c;
                    continue;
                }
                int code;
                if (table.TryGetValue((current << 8) | c, out code))
                {
                    current = code;
                    continue;
                }
                Emit(current, output);
                AddEntry(current, c);
                current = c;
            }
            if (current >= 0)
            {
                Emit(current, output);
                lastCode = current;
                entryPending = true;
            }
            return output.ToArray();
        }

        private void AddEntry(int prefix, byte suffix)
        {
            if (nextCode < 4096)
                table[(prefix << 8) | suffix] = nextCode++;
        }

        private void Emit(int code, MemoryStream output)
        {
            if (heldCode < 0)
            {
                output.WriteByte((byte)(code >> 4));
                heldCode = code;
            }
            else
            {
                output.WriteByte((byte)(((heldCode & 0xf) << 4) | (code >> 8)));
                output.WriteByte((byte)(code & 0xff));
                heldCode = -1;
            }
        }
    }
}
