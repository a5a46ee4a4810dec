using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TALRANIA.SecureMultiSocket
{
    /// <summary>
    /// One whole frame waiting to be written.
    /// </summary>
    public class SocketData
    {
        public SocketData(byte[] data)
        {
            Data = new Collection<byte>(data);
        }

        public Collection<byte> Data { get; }

        public byte[] GetDataBytes()
        {
            byte[] bytes = new byte[Data.Count];
            Data.CopyTo(bytes, 0);
            return bytes;
        }
    }

    /// <summary>
    /// First-in first-out list of whole frames that a socket sends from.
    /// </summary>
    public class SocketDataList
    {
        private readonly List<SocketData> _items = new List<SocketData>();

        public int Count { get { return _items.Count; } }

        public SocketData this[int index] { get { return _items[index]; } }

        public int TotalBytesCount { get; private set; }

        /// <summary>
        /// Queues a frame; the sequence number it was built under is not kept.
        /// </summary>
        public void Add(byte[] data, short sequence)
        {
            _items.Add(new SocketData(data));
            TotalBytesCount += data.Length;
        }

        public void RemoveAt(int index)
        {
            TotalBytesCount -= _items[index].Data.Count;
            _items.RemoveAt(index);
        }

        public void Clear()
        {
            _items.Clear();
            TotalBytesCount = 0;
        }
    }
}
