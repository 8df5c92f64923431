/*
 * Decodes an LZW stream of 12-bit codes, packed two per three bytes, into bytes that callers pull
 * through read. Codes 0–255 are literal bytes, and new dictionary entries take codes from 256 up
 * to 4095, after which the table stops growing. read asks decompress for more output only when the
 * pipe is empty. decompress pulls codes through getCode, expands them with output into outbuf, and
 * read hands the bytes back from inbuf, which the constructor links to outbuf. The stack, table,
 * previousCode and bit-carry fields persist across calls, so each refill resumes where the last
 * one stopped.
 */
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DrataVio.Streams
{
    /// <summary>
    /// Dictionary entry: the code of the string it extends and the byte appended to it.
    /// </summary>
    public class Element
    {
        public int prefix;
        public int suffix;

        public Element(int prefix, int suffix)
        {
            this.prefix = prefix;
            this.suffix = suffix;
        }
    }
    public class LZWInputStream
    {
        /// <summary>
        /// Next free dictionary code. It starts at 256 because 0–255 are literals, and it never
        /// exceeds 4096.
        /// </summary>
        private int codeUsed;
        /// <summary>
        /// Holds one expanded string in reverse order. Each entry's prefix is a lower code than its
        /// own, so a chain is shorter than 4096.
        /// </summary>
        private int[] stack;
        private int size;
        private Element[] table;
        /// <summary>
        /// leftOver keeps the low nibble of a code's second byte, and bitsLeftOver says the next
        /// code starts with it.
        /// </summary>
        private int leftOver;
        private bool bitsLeftOver;
        private int previousCode;
        /// <summary>
        /// start stays true until the first code is read; end becomes true only when getCode finds
        /// no byte.
        /// </summary>
        private bool start;
        private bool end;
        private PipedOutputStream outbuf;
        private PipedInputStream inbuf;
        private bool _analyze;
        System.IO.Stream inputStream = null;
        public LZWInputStream(System.IO.Stream inputstream, bool analyze)
        {
            codeUsed = 256;
            previousCode = -1;
            start = true;
            end = false;
            inputStream = inputstream;
            inbuf = new PipedInputStream();
            outbuf = new PipedOutputStream(inbuf);
            stack = new int[4096];
            table = new Element[4096];
            _analyze = analyze;
        }

        /// <summary>
        /// Walks the prefix chain collecting suffixes in reverse, then writes them forward. E.g.
        /// 257=(256,'c') and 256=('a','b') give stack = c,b,a and write "abc". Afterwards
        /// stack[size] holds the string's first byte.
        /// </summary>
        private void output(int code)
        {
            size = -1;
            while (code >= 256)
            {
                stack[++size] = table[code].suffix;
                code = table[code].prefix;
            }
            stack[++size] = code;
            for (int j = size; j >= 0; j--)
                outbuf.write(stack[j]);
        }

        /// <summary>
        /// Reads the next 12-bit code. Bytes 0x12 0x34 0x56 give 0x123 on the first call, keeping
        /// nibble 4, and 0x456 on the second call, which reads one byte. Returns -1 and sets end
        /// when no byte is left where a code starts.
        /// </summary>
        private int getCode()
        {
            int first = inputStream.ReadByte();
            if (first == -1)
            {
                end = true;
                return -1;
            }
            int code = 0;
            if (bitsLeftOver)
            {
                code = (leftOver << 8) + first;
            }
            else
            {
                int second = inputStream.ReadByte();
                code = (first << 4) + (second >> 4);
                leftOver = second & 0xf;
            }
            bitsLeftOver = !bitsLeftOver;
            return code;
        }

        /// <summary>
        /// Decodes until at least wanted bytes are buffered or input ends. The first code must be a
        /// literal; empty input gives no bytes.
        /// </summary>
        private void decompress(int wanted)
        {
            if (start)
            {
                previousCode = getCode();
                if (previousCode >= 256)
                    throw new System.IO.InvalidDataException("Invalid LZW code: " + previousCode);
                stack[0] = previousCode;
                if (previousCode >= 0)
                    outbuf.write(stack[0]);
                size = 0;
                start = false;
            }
            if (previousCode >= 0)
            {
                // stack[size] still holds the first byte of the last string written, which a code
                // for the entry being made needs, also when it is the first code of a later call.
                bool flag;
                do
                {
                    int code = getCode();
                    if (code < 0)
                        break;
                    // For a known code the string is emitted first, so stack[size] is its first
                    // byte and the new entry is the previous string plus that byte.
                    if (code < codeUsed)
                    {
                        output(code);
                        if (codeUsed < 4096)
                            table[codeUsed++] = new Element(previousCode, stack[size]);
                    }
                    else
                    {
                        // Only the code about to be created may be unknown. Its string is the
                        // previous string plus its own first byte, which stack[size] still holds
                        // from the last output, so the entry is added before output reads it.
                        if (code != codeUsed || codeUsed >= 4096)
                            throw new System.IO.InvalidDataException("Invalid LZW code: " + code);
                        table[codeUsed++] = new Element(previousCode, stack[size]);
                        output(code);
                    }
                    previousCode = code;
                    // Stops once wanted bytes are buffered or input has ended.
                    flag = inbuf.available() < wanted && !end;
                } while (flag);
            }
        }

        private int readEnd()
        {
            if (inbuf.available() < 1)
                return -1;
            else
                return inbuf.read();
        }

        /// <summary>
        /// Returns one byte or -1, and decodes only when the buffer is empty.
        /// </summary>
        public int read()
        {
            if (end)
                return readEnd();
            else if (inbuf.available() < 1)
            {
                decompress(1);
                if (end || inbuf.available() < 1)
                    if (end)
                        return readEnd();
                    else
                        return -1;
            }
            return inbuf.read();
        }

        private int readEnd(byte[] buffer, int offset, int length)
        {
            if (inbuf.available() > 0)
                return inbuf.read(buffer, offset, length);
            else
                return -1;
        }

        /// <summary>
        /// Returns up to length bytes from what is already buffered and refills only when the
        /// buffer is empty; returns -1 once nothing is left.
        /// </summary>
        public int read(byte[] buffer, int offset, int length)
        {
            if (end)
                return readEnd(buffer, offset, length);
            if (!end && inbuf.available() > 0)
            {
                return inbuf.read(buffer, offset, length);
            }
            else
            {
                // Each refill decodes at least 128 bytes (or length if smaller); the call may
                // return fewer than length bytes.
                decompress(length >= 128 ? 128 : length);
                if (end || inbuf.available() < 1)
                    if (end)
                        return readEnd(buffer, offset, length);
                    else
                        return -1;
                return inbuf.read(buffer, offset, length);
            }
        }

        public int read(byte[] buffer)
        {
            return read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Closes only the source stream; the pipe objects are not touched.
        /// </summary>
        public void close()
        {
            inputStream.Close();
        }

        private static byte[] GetBytes(string str)
        {
            return System.Text.Encoding.UTF8.GetBytes(str);
        }
    }
}
