namespace TaxIM.Dto
{
    /// <summary>
    /// One part of a file being sent.
    /// </summary>
    public class ReadFileObject
    {
        public ReadFileObject(byte[] buffer)
        {
            Buffer = buffer;
        }

        public byte[] Buffer
        {
            get;
            private set;
        }
    }
}
