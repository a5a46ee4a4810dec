/*
 * Answers service discovery over UDP multicast, then lets the owner send datagrams to the client
 * it found. FindMe binds a UDP socket to the given port, joins a fixed multicast group, and blocks
 * reading request datagrams. Each request whose service ID matches gets a DataReply echoing its
 * trial numbers, sent to the sender's own address and port. FindMe returns true after answering a
 * matching request whose trialCounter equals trialTotal, leaving ClientEndPoint and ClientPort set
 * for SendData, which uses the same socket. DataRequest and DataReply share one 17-byte layout:
 * three fixed leading bytes, three 32-bit integers low byte first, and two fixed trailing bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TALRANIA.SecureMultiSocket
{
	public class UdpServer: IDisposable
	{
		public UdpServer()
		{
		}
		/// <summary>
		/// Set on each FindMe call and used to ignore requests for other services.
		/// </summary>
		public int currentServiceID;

		/// <summary>
		/// Overwritten by each ReceiveFrom with the sender's endpoint; SendData later sends to it.
		/// </summary>
		EndPoint ClientEndPoint = new IPEndPoint(0, 0);
		public int ClientPort = 0;
		// The local port for multicast
		public int multicastPort = 90;
		// the multicast group
		IPAddress multicastGroup = IPAddress.Parse("239.255.255.19");
		// Debug flag for UDP transactions
		bool udpDebug = false;
		/// <summary>
		/// Reused for every receive; only bytes 3 to 14 are decoded.
		/// </summary>
		public byte[] ClientRequestBuffer = new byte[100];
		/// <summary>
		/// Holds the 17-byte serialized reply between serializing and sending.
		/// </summary>
		public byte[] ServerReplyBuffer = new byte[100];  // this holds the server reply code string

		#region FindServer - blocks until a server answers
		// a blocking call which returns to the caller when a server is found
		Socket _UdpSocket;
		/// <summary>
		/// The socket is created on the first call and reused afterwards, so a later call with a
		/// different portNumber keeps the first binding.
		/// </summary>
		public bool FindMe(int serviceID, int portNumber)
		{
			currentServiceID = serviceID;
			EndPoint replyEndPoint = null;
			EndPoint multicastEndPoint = new IPEndPoint(IPAddress.Any, portNumber);
			try
			{
				if (_UdpSocket == null)
				{
					Socket newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					try
					{
						// If binding or joining the group fails, the new socket is closed and the
						// error goes to the outer handlers; the expected exception types give
						// false, and any other is rethrown.
						newSocket.Bind(multicastEndPoint);
						newSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastGroup));
					}
					catch
					{
						newSocket.Close();
						throw;
					}
					_UdpSocket = newSocket;
				}
			}
			catch (System.Security.SecurityException ex)
			{
				System.Diagnostics.Debug.WriteLine("RecvMulticast Error SS:" + ex.ToString());
				return false;
			}
			catch (ArgumentNullException ex)
			{
				System.Diagnostics.Debug.WriteLine("RecvMulticast Error AN:" + ex.ToString());
				return false;
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				System.Diagnostics.Debug.WriteLine("RecvMulticast Error SE:" + ex.ToString());
				return false;
			}
			catch (System.ObjectDisposedException ex)
			{
				System.Diagnostics.Debug.WriteLine("RecvMulticast Error OD:" + ex.ToString());
				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("RecvMulticast Error GE:" + ex.ToString());
				throw;
			}

			bool containsLoop = true;
			while (containsLoop)												// loop until enough requests received
			{
				try
				{
					// A timeout raises SocketException, which only restarts the loop, so the 5 s
					// limit wakes the receive without ending the search; only
					// ObjectDisposedException ends it with false.
					_UdpSocket.ReceiveTimeout = 5000;
					_UdpSocket.ReceiveFrom(ClientRequestBuffer, 0, 100, SocketFlags.None, ref ClientEndPoint);
				}
				catch (System.ArgumentOutOfRangeException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error AO: " + ex.Message);
					continue;
				}
				catch (ArgumentNullException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error AN: " + ex.Message);
					continue;
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error SE: " + ex.Message);
					continue;
				}
				catch (System.ObjectDisposedException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error OD: " + ex.Message);
					return false;
				}
				catch
				{
					throw;
				}

				DataRequest newRequest = new DataRequest(ClientRequestBuffer);
				// Requests for other services are skipped without a reply.
				if (newRequest.serviceID != currentServiceID) continue;
				ClientPort = ((IPEndPoint)ClientEndPoint).Port;

				DataReply newReply = new DataReply();
				newReply.serviceID = currentServiceID;
				newReply.trialCounter = newRequest.trialCounter;
				newReply.trialTotal = newRequest.trialTotal;

				int len = newReply.SerializeToPacket(ServerReplyBuffer);
				// The reply goes back to the requester's source address and port, not to the
				// multicast group.
				replyEndPoint = new IPEndPoint(((IPEndPoint)ClientEndPoint).Address, ClientPort);

				try
				{
					// Send failures are ignored; the trial check below still decides whether to
					// keep waiting.
					_UdpSocket.SendTo(ServerReplyBuffer, len, SocketFlags.None, replyEndPoint);
				}
				catch (System.ArgumentOutOfRangeException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error AO: " + ex.Message);
				}
				catch (System.ArgumentNullException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error AN: " + ex.Message);
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error SE: " + ex.Message);
				}
				catch (System.ObjectDisposedException ex)
				{
					if (udpDebug) System.Diagnostics.Debug.WriteLine("RecvMulticast Error OD: " + ex.Message);
				}
				catch
				{
					throw;
				}

				// For a request with trialCounter 2 and trialTotal 3 the loop answers and waits; a
				// request with 3 of 3 is answered and ends the search.
				if (newRequest.trialCounter != newRequest.trialTotal) continue;
				break;
			}
			return true;
		}
		#endregion

		public void SendData(byte[] dataToSend)
		{
			// FindMe must have succeeded first, since the socket and the client address come from
			// it.
			EndPoint replyEndPoint = new IPEndPoint(((IPEndPoint)ClientEndPoint).Address, ClientPort);
			try
			{
				_UdpSocket.SendTo(dataToSend, dataToSend.Length, SocketFlags.None, replyEndPoint);
			}
			catch (System.ArgumentOutOfRangeException ex)
			{
				if (udpDebug) System.Diagnostics.Debug.WriteLine("UDP Error AO: " + ex.Message);
			}
			catch (System.ArgumentException ex)
			{
				if (udpDebug) System.Diagnostics.Debug.WriteLine("UDP Error AA: " + ex.Message);
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				if (udpDebug) System.Diagnostics.Debug.WriteLine("UDP Error SE: " + ex.Message);
			}
			catch (System.ObjectDisposedException ex)
			{
				if (udpDebug) System.Diagnostics.Debug.WriteLine("UDP Error OD: " + ex.Message);
			}
			catch
			{
				throw;
			}
		}

		#region IDisposable Members
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (_UdpSocket != null) _UdpSocket.Close();
		}

		#endregion
	}

	// A Datagram Network Service Identifier

	class DataRequest
	{
		public int serviceID;
		public int trialCounter;
		public int trialTotal;

		#region Serialize methods

		// format the service name into a buffer
		public int SerializeToPacket(byte[] packet)
		{
			// The packet must be at least 17 bytes long. Each integer is written low byte first:
			// serviceID 0x01020304 becomes bytes 3 to 6 = 04 03 02 01. The return value is the
			// packet length.
			packet[0] = 0x16;
			packet[1] = 0x10;
			packet[2] = 0x09;
			packet[3] = (byte)serviceID;
			packet[4] = (byte)(serviceID >> 8);
			packet[5] = (byte)(serviceID >> 16);
			packet[6] = (byte)(serviceID >> 24);
			packet[7] = (byte)trialCounter;
			packet[8] = (byte)(trialCounter >> 8);
			packet[9] = (byte)(trialCounter >> 16);
			packet[10] = (byte)(trialCounter >> 24);
			packet[11] = (byte)trialTotal;
			packet[12] = (byte)(trialTotal >> 8);
			packet[13] = (byte)(trialTotal >> 16);
			packet[14] = (byte)(trialTotal >> 24);
			packet[15] = 0x10;
			packet[16] = 0x03;
			return 17;
		}
		#endregion
		public DataRequest()
		{
		}

		#region Deserialize Constructor

		/// <summary>
		/// Reverses SerializeToPacket from bytes 3 to 14, so the source must be at least 15 bytes
		/// long; the fixed marker bytes are not checked. Bytes 3 to 6 of 05 01 00 00 give serviceID
		/// 5 + 256 = 261.
		/// </summary>
		public DataRequest(byte[] source)
		{
			serviceID = source[3];
			serviceID += source[4] << 8;
			serviceID += source[5] << 16;
			serviceID += source[6] << 24;
			trialCounter = source[7];
			trialCounter += source[8] << 8;
			trialCounter += source[9] << 16;
			trialCounter += source[10] << 24;
			trialTotal = source[11];
			trialTotal += source[12] << 8;
			trialTotal += source[13] << 16;
			trialTotal += source[14] << 24;
		}

		#endregion

	}

	// A Datagram Network Service Reply
	class DataReply
	{
		public int serviceID;
		public int trialCounter;
		public int trialTotal;

		#region SerializeToPacket()

		// format the service name into a buffer
		public int SerializeToPacket(byte[] packet)
		{
			// Same layout and byte order as DataRequest.SerializeToPacket, so a reply decodes with
			// either constructor.
			packet[0] = 0x16;
			packet[1] = 0x10;
			packet[2] = 0x09;
			packet[3] = (byte)serviceID;
			packet[4] = (byte)(serviceID >> 8);
			packet[5] = (byte)(serviceID >> 16);
			packet[6] = (byte)(serviceID >> 24);
			packet[7] = (byte)trialCounter;
			packet[8] = (byte)(trialCounter >> 8);
			packet[9] = (byte)(trialCounter >> 16);
			packet[10] = (byte)(trialCounter >> 24);
			packet[11] = (byte)trialTotal;
			packet[12] = (byte)(trialTotal >> 8);
			packet[13] = (byte)(trialTotal >> 16);
			packet[14] = (byte)(trialTotal >> 24);
			packet[15] = 0x10;
			packet[16] = 0x03;
			return 17;
		}
		#endregion
		public DataReply()
		{
		}

		#region DeserializeFromPacket() Constructor
		/// <summary>
		/// Decodes the reply fields in the same low-byte-first order; the fixed marker bytes are
		/// not checked.
		/// </summary>
		public DataReply(byte[] source)
		{
			serviceID = source[3];
			serviceID += source[4] << 8;
			serviceID += source[5] << 16;
			serviceID += source[6] << 24;
			trialCounter = source[7];
			trialCounter += source[8] << 8;
			trialCounter += source[9] << 16;
			trialCounter += source[10] << 24;
			trialTotal = source[11];
			trialTotal += source[12] << 8;
			trialTotal += source[13] << 16;
			trialTotal += source[14] << 24;
		}
		#endregion
	}
}
