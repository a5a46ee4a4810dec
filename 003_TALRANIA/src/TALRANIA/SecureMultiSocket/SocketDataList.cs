using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TALRANIA.SecureMultiSocket
{
    /// <summary>
    /// One whole frame waiting to be written, with the sequence number it was queued under.
    /// </summary>
    public class SocketData
    {
        public SocketData(byte[] data, short sequence)
        {
            Data = new Collection<byte>(data);
            Sequence = sequence;
        }

        public Collection<byte> Data { get; }

        public short Sequence { get; }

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

        public void Add(byte[] data, short sequence)
        {
            _items.Add(new SocketData(data, sequence));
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
