using System;

namespace TALRANIA.SecureMultiSocket {
    /// <summary>
    /// Growable little-endian byte buffer for building frames. The Dle variants write the value 16
    /// twice.
    /// </summary>
    internal class BinaryFrame {
        internal byte[] _stream; // dynamic stream/heap
        int _count; // number of chars in buffer
        int _size; // allocated size of buffer
        const int MAXBUFFER = 32768;

        public BinaryFrame() {
            _size = 64; // start out with 64 chars
            _stream = new byte[_size];
        }

        public void Clear() {
            // Clear also shrinks the buffer back to 64 bytes, so buffer space from large frames is
            // not kept.
            _size = 64;
            _count = 0;
            Array.Resize(ref _stream, _size);
        }

        public void PutByte(byte dataValue) {
            // Once more than MAXBUFFER bytes are stored, further writes are silently dropped with
            // no error.
            if (_count > MAXBUFFER) return;
            // Keeps at least 3 free slots so a doubled 16 always fits. For example, size 64 with
            // count 61 grows to 96.
            if (_count + 3 >= _size) {
                _size += 32;
                Array.Resize(ref _stream, _size);
            }
            _stream[_count++] = dataValue;
        }

        public void PutByteDle(byte dataValue) {
            if (_count > MAXBUFFER) return;
            if (_count + 3 >= _size) {
                _size += 32;
                Array.Resize(ref _stream, _size);
            }
            // Only 16 is doubled, so the encoded length grows by one byte per 16 in the data.
            // PutWordDle(0x1010) writes four bytes.
            if (dataValue == 16) _stream[_count++] = dataValue;    //  double for repeated DLE
            _stream[_count++] = dataValue;
        }

        public void PutWord(Int16 dataValue) {
            PutByte((byte)dataValue);           //  low order byte
            PutByte((byte)(dataValue >> 8));      //  high order byte
        }

        public void PutWordDle(Int16 dataValue) {
            PutByteDle((byte)dataValue);           //  low order byte
            PutByteDle((byte)(dataValue >> 8));      //  high order byte
        }

        public void PutInt(Int32 dataValue) {
            PutByte((byte)dataValue);           //  low order byte
            PutByte((byte)(dataValue >> 8));
            PutByte((byte)(dataValue >> 16));
            PutByte((byte)(dataValue >> 24));   //  high order byte
        }

        public void PutIntDle(Int32 dataValue) {
            PutByteDle((byte)dataValue);           //  low order byte
            PutByteDle((byte)(dataValue >> 8));
            PutByteDle((byte)(dataValue >> 16));
            PutByteDle((byte)(dataValue >> 24));   //  high order byte
        }

        public void PutInt64Dle(Int64 dataValue) {
            PutByteDle((byte)((dataValue >> 0) & 0xFF));           //  low order byte
            PutByteDle((byte)((dataValue >> 8) & 0xFF));
            PutByteDle((byte)((dataValue >> 16) & 0xFF));
            PutByteDle((byte)((dataValue >> 24) & 0xFF));
            PutByteDle((byte)((dataValue >> 32) & 0xFF));
            PutByteDle((byte)((dataValue >> 40) & 0xFF));
            PutByteDle((byte)((dataValue >> 48) & 0xFF));
            PutByteDle((byte)((dataValue >> 56) & 0xFF));   //  high order byte
        }

        // returns the length of the byte stream
        public int Count {
            get { return _count; }
        }

        // returns a copy of the data in the BinaryFrame as a byte[]
        // for further manipulation of the data in a binary way
        public byte[] GetByteStream() {
            byte[] _byteStream = new Byte[_count];
            Array.Copy(_stream, _byteStream, _count);
            return _byteStream;
        }

        // returns an array of up to the length specified.  The param count actually
        // holds the length of the stream to copy
        public byte[] GetByteStream(int offset, int count) {
            // Count is clamped to the bytes available. With Count 10, offset 4 and count 20, six
            // bytes come back. An offset past Count makes the length negative and the allocation
            // throws.
            if ((offset + count) > _count) count = _count - offset;
            byte[] _byteStream = new Byte[count];
            Array.Copy(_stream, offset, _byteStream, 0, count);
            return _byteStream;
        }
    }
}
