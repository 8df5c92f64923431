namespace DrataVio.Streams
{
    /// <summary>
    /// Writing end of a byte pipe: each byte written is appended to its PipedInputStream.
    /// </summary>
    public class PipedOutputStream
    {
        private readonly PipedInputStream sink;

        public PipedOutputStream(PipedInputStream sink)
        {
            this.sink = sink;
        }

        public void write(int b)
        {
            sink.buffer.Enqueue((byte)b);
        }
    }
}
