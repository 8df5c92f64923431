using System.Collections.Generic;

namespace DrataVio.Streams
{
    /// <summary>
    /// Reading end of a byte pipe: a FIFO filled by its PipedOutputStream. Writer and reader share
    /// one thread, so nothing blocks; an empty pipe reads as nothing.
    /// </summary>
    public class PipedInputStream
    {
        internal readonly Queue<byte> buffer = new Queue<byte>();

        public int available()
        {
            return buffer.Count;
        }

        public int read()
        {
            return buffer.Count > 0 ? buffer.Dequeue() : -1;
        }

        /// <summary>
        /// Copies up to len buffered bytes into b at off and returns how many it copied.
        /// </summary>
        public int read(byte[] b, int off, int len)
        {
            int count = 0;
            while (count < len && buffer.Count > 0)
                b[off + count++] = buffer.Dequeue();
            return count;
        }
    }
}
