using System.IO;

namespace CyvoRo.Utils.Serialization
{
    public static class ReaderFactoryCache<T>
    {
        public static IStructReaderWriter<T> CreateStructReader(Stream stream)
        {
            return new StreamStructWriter(stream);
        }

        /// <summary>
        /// Writes each value as its marshaled bytes.
        /// </summary>
        private sealed class StreamStructWriter : IStructReaderWriter<T>
        {
            private Stream stream;

            public StreamStructWriter(Stream stream)
            {
                this.stream = stream;
            }

            public void Write(T value)
            {
                byte[] data = ArrayCodec<T>.ToBytes(value);
                this.stream.Write(data, 0, data.Length);
            }
        }
    }
}
