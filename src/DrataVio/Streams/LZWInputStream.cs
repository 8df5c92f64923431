using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DrataVio.Streams
{
    /// <summary>
    /// Table entry: the string of code prefix followed by byte suffix.
    /// </summary>
    public class Element
    {
        public int prefix;
        public int suffix;

        public Element(int i, int j)
        {
            prefix = 0;
            suffix = 0;
            prefix = i;
            suffix = j;
        }
    }
    /// <summary>
    /// LZW decoder with 12-bit codes and a 4096-entry table. Codes 0–255 are literal bytes and new
    /// entries start at 256. Once the table is full it stops growing.
    /// </summary>
    public class LZWInputStream
    {
        private int codeUsed;
        private int[] s;
        private int size;
        private Element[] h;
        private int leftOver;
        private bool bitsLeftOver;
        private int pcode;
        private bool start;
        private bool end;
        private PipedOutputStream outbuf;
        private PipedInputStream inbuf;
        private bool _analyze;
        System.IO.Stream inputStream = null;
        public LZWInputStream(System.IO.Stream inputstream, bool flag)
        {
            inputStream = null;
            codeUsed = 256;
            pcode = -1;
            start = true;
            end = false;
            outbuf = null;
            inbuf = null;
            _analyze = false;
            inputStream = inputstream;
            inbuf = new PipedInputStream();
            outbuf = new PipedOutputStream(inbuf);
            s = new int[4096];
            h = new Element[4096];
            _analyze = flag;
        }

        /// <summary>
        /// Walks the prefix chain collecting suffixes in reverse, then writes them forward. E.g.
        /// 257=(256,'c') and 256=('a','b') give s = c,b,a and write "abc". Afterwards s[size] holds
        /// the string's first byte.
        /// </summary>
        private void output(int i)
        {
            size = -1;
            while (i >= 256)
            {
                s[++size] = h[i].suffix;
                i = h[i].prefix;
            }
            s[++size] = i;
            for (int j = size; j >= 0; j--)
                outbuf.write(s[j]);
        }

        /// <summary>
        /// Two codes are packed into three bytes: 0x12 0x34 0x56 gives 0x123, then 0x456. The low
        /// nibble of the middle byte is carried over.
        /// </summary>
        private int getCode()
        {
            int i = inputStream.ReadByte();
            if (i == -1)
            {
                end = true;
                return -1;
            }
            int j = 0;
            if (bitsLeftOver)
            {
                j = (leftOver << 8) + i;
            }
            else
            {
                int k = inputStream.ReadByte();
                j = (i << 4) + (k >> 4);
                leftOver = k & 0xf;
            }
            bitsLeftOver = !bitsLeftOver;
            return j;
        }

        /// <summary>
        /// Decodes until at least i bytes are buffered or input ends. The first code must be a
        /// literal; empty input gives no bytes.
        /// </summary>
        private void decompress(int i)
        {
            if (start)
            {
                pcode = getCode();
                if (pcode >= 256)
                    throw new System.IO.InvalidDataException("Invalid LZW code: " + pcode);
                s[0] = pcode;
                if (pcode >= 0)
                    outbuf.write(s[0]);
                size = 0;
                start = false;
            }
            if (pcode >= 0)
            {
                // s[size] still holds the first byte of the last string written, which a code for
                // the entry being made needs, also when it is the first code of a later call.
                bool flag;
                do
                {
                    int j = getCode();
                    if (j < 0)
                        break;
                    if (j < codeUsed)
                    {
                        output(j);
                        if (codeUsed < 4096)
                            h[codeUsed++] = new Element(pcode, s[size]);
                    }
                    else
                    {
                        // A code not yet in the table is valid only as the next free one; its
                        // first byte equals the previous string's first byte.
                        if (j != codeUsed || codeUsed >= 4096)
                            throw new System.IO.InvalidDataException("Invalid LZW code: " + j);
                        h[codeUsed++] = new Element(pcode, s[size]);
                        output(j);
                    }
                    pcode = j;
                    // Stops once enough output is buffered or the input is exhausted.
                    flag = inbuf.available() < i && !end;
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

        private int readEnd(byte[] abyte0, int i, int j)
        {
            if (inbuf.available() > 0)
                return inbuf.read(abyte0, i, j);
            else
                return -1;
        }

        public int read(byte[] abyte0, int i, int j)
        {
            int k = 0;
            if (end)
                return readEnd(abyte0, i, j);
            if (!end && inbuf.available() > 0)
            {
                return inbuf.read(abyte0, i, j);
            }
            else
            {
                // Each refill decodes at least 128 bytes (or j if smaller); the call may return
                // fewer than j bytes.
                k = j >= 128 ? 128 : j;
                decompress(k);
                if (end || inbuf.available() < 1)
                    if (end)
                        return readEnd(abyte0, i, j);
                    else
                        return -1;
                return inbuf.read(abyte0, i, j);
            }
        }

        public int read(byte[] abyte0)
        {
            return read(abyte0, 0, abyte0.Length);
        }

        /// <summary>
        /// Only the underlying stream is closed; the pipes are left as they are.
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
