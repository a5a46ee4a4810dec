/*
 * Turns received protocol frames into event argument objects, each built once from a BinaryFrame
 * (or from raw arrays) when it is created. The application data, ACK and NAK arguments keep the
 * frame's byte stream and hand it out as a Collection<byte>. The IDN arguments decode a
 * little-endian 64-bit value plus optional key, channel status and authentication blocks at fixed
 * offsets. The ESC arguments decode an IPv4 address and a port.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;

namespace TALRANIA.SecureMultiSocket
{
	/// <summary>
	/// Event Args.
	/// </summary>
    //  受信データ

    internal class AppDataEventArgs : EventArgs
    {
       private byte[] _header;

       private byte[] _data;

       /// <summary>
       /// GetByteStream is called on both frames, so neither frame may be null; the data stream is
       /// read before the header stream.
       /// </summary>
       public AppDataEventArgs(BinaryFrame header, BinaryFrame data)
		 {
          this._data = data.GetByteStream();
          this._header = header.GetByteStream();
		 }
       public AppDataEventArgs(byte[] header, byte[] data)
       {
          this._data = data;
          this._header = header;
       }
       /// <summary>
       /// Each get wraps the stored array in a new Collection. A null array, which the byte[]
       /// constructor accepts, makes the Collection constructor throw ArgumentNullException.
       /// </summary>
       public Collection<byte> Header {
          get {
             return new Collection<byte>(_header);
          }
       }
       public Collection<byte> Data {
          get {
             return new Collection<byte>(_data);
          }
       }
    }

    internal class AckDataEventArgs : EventArgs
    {
       private byte[] _ackdata;

       public AckDataEventArgs(BinaryFrame ack)
       {
          this._ackdata = ack.GetByteStream();
       }
       public Collection<byte> AckData {
          get {
             return new Collection<byte>(_ackdata);
          }
       }
    }


    internal class NakDataEventArgs : EventArgs
    {
       private byte[] _nakdata;

       public NakDataEventArgs(BinaryFrame nak)
       {
          this._nakdata = nak.GetByteStream();
       }
       public Collection<byte> NakData {
          get {
             return new Collection<byte>(_nakdata);
          }
       }
    }


    internal class IdnDataEventArgs : EventArgs
    {
       private long _idndata;
       private byte[] key = null;
       private byte[] channelStat = null;
       private byte[] authentication = null;
       public IdnDataEventArgs(BinaryFrame idn)
       {
          byte[] stream = idn.GetByteStream();
          // Copying into a zeroed 8-byte buffer pads a short or null stream with zeros, so the
          // decode below never reads past the input; a 2-byte stream 01 02 yields 0x0201 = 513.
          byte[] buff = new byte[8];
          if (stream != null) {
             Array.Copy(stream, buff, Math.Min(stream.Length, buff.Length));
          }
          // Assembles the value little-endian, with byte i shifted left by 8*i bits. The
          // 0xff000000 mask keeps byte 3 positive after the int shift has gone negative: 0x80
          // there adds 0x80000000, not a negative number.
          _idndata = (long)(((int)buff[0] & 0x00ff));
          _idndata = _idndata + (long)(((int)buff[1] << 8) & 0x0000ff00);
          _idndata = _idndata + (long)(((int)buff[2] << 16) & 0x00ff0000);
          _idndata = _idndata + (long)(((int)buff[3] << 24) & 0xff000000);
          _idndata = _idndata + ((long)buff[4] << 32);
          _idndata = _idndata + ((long)buff[5] << 40);
          _idndata = _idndata + ((long)buff[6] << 48);
          _idndata = _idndata + ((long)buff[7] << 56);

          // Optional blocks follow the 8-byte id at fixed offsets: key at 8..135, channel status
          // at 136..151 and authentication at 152..167. A block is read only when the frame holds
          // it whole; otherwise its property stays null. A 140-byte frame gives a key but a null
          // status and a null authentication.
          if (idn.Count >= (8+128)) {
             key = idn.GetByteStream(8, 128);
          }
          if (idn.Count >= (8+128+16)) {
             channelStat = idn.GetByteStream(136, 16);
          }
          if (idn.Count >= (8+128+16+16)) {
             authentication = idn.GetByteStream(152, 16);
          }
       }
       public long IdnData
       {
          get {
             return _idndata;
          }
       }

       public byte[] KeyData
       {
          get {
             return key;
          }
       }

       public byte[] ChannelStatus
       {
          get {
             return channelStat;
          }
       }

       public byte[] Authentication
       {
          get {
             return authentication;
          }
       }
    }


    internal class EscDataEventArgs : EventArgs
    {
       private IPAddress _IpData;
       private int       _PortData;

       public EscDataEventArgs(BinaryFrame idn)
       {
          byte[] stream = idn.GetByteStream();
          byte[] buff = new byte[10];
          if (stream != null) {
             Array.Copy(stream, buff, Math.Min(stream.Length, buff.Length));
          }

          byte[] ipbuff = new byte[4];
          int    ipport = 0;

          // The four address octets sit at the even offsets 0, 2, 4 and 6, and the odd bytes 1, 3,
          // 5 and 7 are not used. The port is little-endian in bytes 8 and 9, so 0x50 0x1F gives
          // 0x1F50 = 8016.
          ipbuff[0] = buff[0];
          ipbuff[1] = buff[2];
          ipbuff[2] = buff[4];
          ipbuff[3] = buff[6];
          ipport = (int)(buff[8] + (buff[9] << 8));

          _IpData   = new IPAddress(ipbuff);
          _PortData = ipport;
       }

       public IPAddress IPData
       {
          get {
             return _IpData;
          }
       }

       public int PortData
       {
          get {
             return _PortData;
          }
       }
    }
}
