namespace CyvoRo.Utils.Serialization
{
    public interface IStructReaderWriter<T>
    {
        /// <summary>
        /// Writes the value at the current position of the stream.
        /// </summary>
        void Write(T value);
    }
}
