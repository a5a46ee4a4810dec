/*
 * Runs one TCP connection, plain or wrapped in an SslStream, as a state machine that only advances
 * when the owner calls Process. Callers queue connect and disconnect signals with Connect and
 * Disconnect and queue outgoing bytes with SendData. Each Process call takes at most one signal
 * and runs the handler for the current state, which connects, authenticates, flushes queued bytes
 * and reads incoming bytes. Results reach the owner through OnReceiveData, OnConnected and
 * OnDisconnected, raised on the thread that calls Process. The client side writes a plain marker
 * before any handshake to say whether SSL follows; the server side wraps an accepted TcpClient and
 * is secured by calling AuthenticateAsServer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Globalization;
using System.IO;

namespace TALRANIA.SecureMultiSocket
{
   /// <summary>
   /// Owns the TcpClient, the stream used for all I/O, the signal queue and the transmit list.
   /// Connecting, sending and receiving all happen inside Process, so nothing moves unless the
   /// owner keeps calling it.
   /// </summary>
   internal class SecureSocket : IDisposable, ISocket
   {
      #region Definitions
      /// <summary>
      /// Static, so it applies to every instance; when true, ExitState writes each state transition
      /// to the debug output.
      /// </summary>
      public static bool TraceSocketState = false;

      public event EventHandler<ReceiveEventArgs> OnReceiveData;
      public event EventHandler<ConnectedEventArgs> OnConnected;
      public event EventHandler<DisconnectedEventArgs> OnDisconnected;

      // The current height of both queues
      public int RcvQueueCount
      {
         // Reports the stream length only for a seekable stream; NetworkStream and SslStream
         // cannot seek, so for them this reports 0.
         get
         {
            if (AllStream == null) return 0;
            else return AllStream.CanSeek ? (int)AllStream.Length : 0;
         }
      }

      public int XmtQueueCount
      {
         get
         {
            // Takes the same lock that SendData and SendingData hold while they change the list.
            lock (_TransmitedData)
            {
               return _TransmitedData.TotalBytesCount;
            }
         }
      }

      /// <summary>
      /// Written only by ExitState; Process uses it to pick the handler to run.
      /// </summary>
      private EnumSocketState _SocketState;  // the only device state variable

      /// <summary>
      /// Filled by Connect, Disconnect and the address constructor; Process removes one signal per
      /// call.
      /// </summary>
      private Queue<EnumSocketSignal> _QueSignal = new Queue<EnumSocketSignal>();
      /// <summary>
      /// Outgoing messages in order, each tagged with a sequence number; SendingData removes
      /// entries from the front only after a write succeeds.
      /// </summary>
      protected  SocketDataList _TransmitedData = new SocketDataList();
      /// <summary>
      /// Passed to Socket.Disconnect, so a socket closed by DisconnectSocket is not reused;
      /// ConnectSocket builds a new TcpClient instead.
      /// </summary>
      protected const bool ReuseSocketOnDisconnect = false;
      // the server always leaves the socket open

      // for Passive/Server/Station sockets, Remote_Host and Remote_Port are only known on Socket Connect
      // for Active/Client/Net sockets, they're known at Socket Open
      private System.Net.Sockets.TcpClient _TheSocket;

      private NetworkStream _NStream;
      /// <summary>
      /// The stream that every read and write goes through: the NetworkStream set by
      /// WhenSockConnected, or the SslStream once a handshake succeeds; null after a failed
      /// handshake.
      /// </summary>
      private Stream _AllStream;

      protected const int ConstReceivedBufferSize = 32768;
      /// <summary>
      /// Reused for every read; ReceivingData copies each read into a new array before raising the
      /// event.
      /// </summary>
      private Byte[] ReceivedData = new byte[ConstReceivedBufferSize];
      private bool ReceivedDataAvailable = false;

      private object _user_interface;
      private object _linked_object;
      private System.Net.IPAddress _remote_host;
      private int _remote_port;

      public System.Net.IPAddress RemoteHost
      {
         get { return _remote_host; }
         set { _remote_host = value; }
      }

      public int RemotePort
      {
         get { return _remote_port; }
         set { _remote_port = value; }
      }


      private bool _UseSsl = true;
      private SslStream _Ssl = null;
      /// <summary>
      /// Static and loaded once on first use by BuildSslSrv, then shared by all server-side
      /// instances.
      /// </summary>
      private static X509Certificate Certificate = null;
      /// <summary>
      /// Static and loaded on first use by LocalCertificateSelectionCallback.
      /// </summary>
      private static X509Certificate ClientCertificate = null;

      private int _ReconnectCountdown = 2000;
      public int ReconnectCountdown
      {
         get { return _ReconnectCountdown; }
         set { _ReconnectCountdown = value; }
      }

      private int stateConnCtr = 0;

      #endregion Definitions

      // SecureSocket holds a connection to a single remote IP.Port
      // The built in SslStream will not handle a stream destroyed and cloned
      public SecureSocket(string remoteHost, Int32 port, bool useSsl)
      {
         _UseSsl = useSsl;
         // IPAddress.Parse accepts only a literal address, so a host name here throws
         // FormatException.
         _remote_host = System.Net.IPAddress.Parse(remoteHost);
         _remote_port = port;

         InitializeThis();

         // The connect runs on a later Process call, not inside this constructor.
         QueSignal.Enqueue(EnumSocketSignal.SignalConnect);
      }

      // Server using an accepted connection socket
      public SecureSocket(System.Net.Sockets.TcpClient socket, bool useSsl)
      {
         UseSsl = useSsl;
         TheSocket = socket;
         // An accepted socket is already connected, so its stream is taken now and the state
         // starts as Connected; SSL is added only if the owner later calls AuthenticateAsServer.
         if (TheSocket.Connected)
         {
            WhenSockConnected();
            ExitState(EnumSocketState.StateConnected);
         }
         else ExitState(EnumSocketState.StateDisconnected);

         InitializeThis();

         // The remote endpoint comes from the accepted socket itself rather than from caller
         // arguments.
         IPEndPoint remoteEP = (IPEndPoint)socket.Client.RemoteEndPoint;
         _remote_host = remoteEP.Address;
         _remote_port = remoteEP.Port;
      }


      public SecureSocket(bool useSsl)
      {
         UseSsl = useSsl;
         TheSocket = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
         InitializeThis();
         // Default target is the first address that localhost resolves to, on port 10000, until
         // Connect(host, port) replaces it.
         _remote_host = Dns.GetHostEntry("localhost").AddressList[0];
         _remote_port = 10000;
         ExitState(EnumSocketState.StateDisconnected);
      }

      public SecureSocket(bool useSsl, string localHost)
      {
         UseSsl = useSsl;
         TheSocket = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
         // Port 0 lets the operating system choose the local port. ConnectSocket closes this
         // TcpClient and creates a new one, so this binding does not carry over to a connect made
         // through a signal.
         System.Net.IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(localHost), 0);
         TheSocket.Client.Bind(localEP);
         InitializeThis();
         _remote_host = Dns.GetHostEntry("localhost").AddressList[0];
         _remote_port = 10000;
         ExitState(EnumSocketState.StateDisconnected);
      }

      private long myId = 0;
      private void InitializeThis()
      {
         myId = DateTime.Now.ToBinary();
         // Starts the instance with an empty transmit list.
         _TransmitedData.Clear();
      }

      #region IDisposable Members
      public void Dispose()
      {
         Dispose(true);
      }

      //Dispose() calls this method
      protected virtual void Dispose(bool disposing)
      {
         // Disposal only runs DisconnectSocket, which closes the TcpClient and raises
         // OnDisconnected.
         DisconnectSocket();
      }
      #endregion

      #region Implementation of ISocket
      // ==================================


      public EnumSocketState ConnectionState
      {
         get { return SocketState; }
      }

      #endregion


      #region Winsock Virtual Methods
      // ==================================

      // Each derived class defines code to execute upon entry and exit from each state

      protected virtual void StateDisconnected(EnumSocketSignal signal)
      {
         // A socket that is already live, such as an accepted one, is promoted to Connected
         // without reconnecting; otherwise only a connect signal starts the blocking
         // ConnectSocket.
         if (CheckConnection())
         {
            ExitState(EnumSocketState.StateConnected);
         }
         else
            if (signal == EnumSocketSignal.SignalConnect)
         {
            ConnectSocket();
         }
      }

      protected virtual void StateConnecting(EnumSocketSignal signal)
      {
         if (signal == EnumSocketSignal.SignalDisconnect) DisconnectSocket();

         // Disconnect only queues a signal, so a lost connection is acted on during a later
         // Process pass.
         if (!CheckConnection()) Disconnect();
      }

      protected virtual void StateConnected(EnumSocketSignal signal)
      {
         showDebug = false;
         // On a lost connection the state drops to Disconnected first; DisconnectSocket then
         // closes the socket and raises OnDisconnected.
         if (!CheckConnection())
         {
            ExitState(EnumSocketState.StateDisconnected);
            System.Console.WriteLine("Secure Socket : StateConnected : CheckConnection() == false");
            DisconnectSocket();
            if (showDebug)
            {
               System.Console.ForegroundColor = ConsoleColor.Cyan;
               System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + RemoteId.ToString() + " StateConnected EXIT NOT CONNECTED");
               System.Console.ResetColor();
            }
            return;
         }

         // Queued data is written before reading, and a disconnect signal is handled last, so
         // pending bytes get one more write attempt before the socket closes.
         SendingData();

         if (showDebug)
         {
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + RemoteId.ToString() + " StateConnected AFTER SENDING");
            System.Console.ResetColor();
         }

         ReceivingData();

         if (showDebug)
         {
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + RemoteId.ToString() + " StateConnected EXIT");
            System.Console.ResetColor();
         }

         if (signal == EnumSocketSignal.SignalDisconnect)
         {
            DisconnectSocket();
         }
      }

      protected virtual void StateDisconnecting(EnumSocketSignal signal)
      {
         // In this state only a connect signal does anything; any other signal is dropped.
         if (signal == EnumSocketSignal.SignalConnect) ConnectSocket();
      }

      protected virtual void StateAuthenticating(EnumSocketSignal signal)
      {
         if (signal == EnumSocketSignal.SignalConnect)
         {
            ConnectSocket();
         }
         else
            if (signal == EnumSocketSignal.SignalDisconnect)
         {
            DisconnectSocket();
         }

         if (!CheckConnection()) Disconnect();
      }
      // ==================================
      #endregion




      // derive from this function, check status or extend it in base class
      // ==================================
      protected virtual bool CheckConnection()
      {
         // Poll waits up to 5000 microseconds (5 ms). A socket that is readable with no bytes
         // available means the peer has closed it: after a peer closes, Poll returns true and
         // Available is 0, so this returns false.
         if (TheSocket == null || !TheSocket.Connected) return false;
         else
         {
            // Detect if client disconnected
            if (TheSocket.Client.Poll(5000, SelectMode.SelectRead))
            {
               if (!TheSocket.Connected) return false;
               if (TheSocket.Available == 0) return false;
            }

            return true;
         }
      }



      /// <summary>
      /// Caps one batch at 2048 bytes; the buffer has 512 bytes of spare room so a final entry can
      /// overrun the cap.
      /// </summary>
      const int gTransmitBufferMax = 2048;  // mtu of ssl may be 1400 bytes
      byte[] gTransmitBuffer = new byte[gTransmitBufferMax + 512];
      int gTransmitLen = 0;

      // this only transmits the first records in the list, 
      // host application code does not need to change
      protected virtual void SendingData()
      {
         if (AllStream == null) return; // never opened or don't know

         // Returns when the list is empty; otherwise whole entries are sent in list order and are
         // never split.
         if (_TransmitedData.Count == 0) return;  // if there's still one, we don't know if it was completed sent

         int transmitIndex = 0;

         gTransmitLen = 0;
         lock (_TransmitedData)
         {
            // Joins entries from the front until the cap is reached or the list runs out. With a
            // 2560-byte buffer and three 1000-byte entries: the first two are copied (length
            // 2000), and the third no longer fits in the remaining 560 bytes, so the batch ends
            // with transmitIndex 2.
            while (gTransmitLen < gTransmitBufferMax && transmitIndex < _TransmitedData.Count)
            {
               byte[] stuffl = _TransmitedData[transmitIndex].GetDataBytes();
               int stufflen = _TransmitedData[transmitIndex].Data.Count;
               // A single entry larger than the buffer grows the buffer to its size plus one, so a
               // batch always holds at least one entry.
               if (gTransmitLen == 0 && stufflen >= gTransmitBuffer.Length) Array.Resize(ref gTransmitBuffer, stufflen + 1);
               if (stufflen < gTransmitBuffer.Length - gTransmitLen)
               {
                  Array.Copy(stuffl, 0, gTransmitBuffer, gTransmitLen, stufflen);
                  gTransmitLen += _TransmitedData[transmitIndex].Data.Count;
               }
               else if (gTransmitLen > 0) break;
               transmitIndex++;
            }
         }

         if (gTransmitLen > 0)
         {
            // Up to five write attempts with a 10 ms timeout each; any exception retries. If all
            // five fail, the entries stay queued for the next Process pass.
            for (int i = 0; i < 5; i++)
            {
               try
               {
                  AllStream.WriteTimeout = 10;
                  AllStream.Write(gTransmitBuffer, 0, gTransmitLen);
                  lock (_TransmitedData)
                  {
                     // Removes exactly the entries sent in this batch from the front; SendData
                     // only appends, so entries added during the write are kept.
                     for (int k = 0; (k < transmitIndex) && (_TransmitedData.Count > 0); k++) _TransmitedData.RemoveAt(0);
                  }
               }
               catch (System.ArgumentNullException) { continue; }
               catch (System.ArgumentOutOfRangeException) { continue; }
               catch (System.ArgumentException) { continue; }
               catch (System.IO.IOException) { continue; }
               catch (System.NotSupportedException) { continue; }
               catch (System.ObjectDisposedException) { continue; }
               catch
               {
                  continue;
               }

               break;
            }
         }
      }
      /// <summary>
      /// Reads at most one buffer of data per Process pass, and only when a non-blocking check says
      /// bytes are waiting.
      /// </summary>
      protected virtual void ReceivingData()
      {
         if (showDebug)
         {
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("SecureSocket to " + RemoteId.ToString() + " still alive.");
            if (AllStream == null) System.Console.WriteLine("AllStream is null");
            System.Console.ResetColor();
         }

         if (AllStream == null) return;

         ReceivedDataAvailable = false;
         // The check used depends on the stream type: stream length for seekable streams,
         // DataAvailable for a plain NetworkStream, and the socket's raw byte count for SslStream,
         // which has no availability property.
         if (AllStream.CanSeek)
         {
            try
            {
               ReceivedDataAvailable = AllStream.Length > 0;
               if (showDebug) System.Console.WriteLine("Stream CanSeek ReceivedDataAvailable = " + ReceivedDataAvailable.ToString());
            }
            catch (System.NotSupportedException) { }
            catch (System.ObjectDisposedException) { }
            catch
            {
            }
         }
         else
            if (AllStream is NetworkStream)
         {
            NetworkStream ns = AllStream as NetworkStream;
            try
            {
               ReceivedDataAvailable = ns.DataAvailable;
               if (showDebug) System.Console.WriteLine("NetworkStream ReceivedDataAvailable = " + ReceivedDataAvailable.ToString());
            }
            catch (System.ObjectDisposedException) { }
            catch (System.IO.IOException) { }
            catch (System.Net.Sockets.SocketException) { }
            catch
            {
            }
         }
         else
            if (AllStream is SslStream)
         {
            try
            {
               // Counts bytes still waiting in the socket, not data the SslStream may already hold
               // after decrypting.
               ReceivedDataAvailable = TheSocket.Available > 0;
               if (showDebug) System.Console.WriteLine("SslStream ReceivedDataAvailable = " + ReceivedDataAvailable.ToString() );
            }
            catch (System.Net.Sockets.SocketException) { }
            catch (System.ObjectDisposedException) { }
            catch
            {
            }
         }
         else
         {
            // Nothing is read from any other stream type.
            return;
         }

         if (ReceivedDataAvailable)
         {
            int rxLen = 0;
            try
            {
               // Reads up to 32768 bytes with a 1 ms timeout. Any exception leaves rxLen at 0, so
               // no event is raised.
               AllStream.ReadTimeout = 1;
               rxLen = AllStream.Read(ReceivedData, 0, ConstReceivedBufferSize);
            }
            catch (System.ArgumentNullException) { }
            catch (System.ArgumentOutOfRangeException) { }
            catch (System.ArgumentException) { }
            catch (System.IO.IOException) { }
            catch (System.NotSupportedException) { }
            catch (System.ObjectDisposedException) { }
            catch { }
            if (rxLen > 0)
            {
               // Copies exactly the bytes read into a new array, so each handler gets its own data
               // and the shared buffer can be reused.
               byte[] tmpRxdata = new byte[rxLen];
               Array.Copy(ReceivedData, tmpRxdata, rxLen);
               InvokeOnReceivedData(new ReceiveEventArgs(tmpRxdata));
            }
         }
      }



      // This only runs if secure socket CLIENT
      private static byte[] NORMstr = UTF8Encoding.UTF8.GetBytes("NORM");
      private static byte[] SSLstr = UTF8Encoding.UTF8.GetBytes("SSL");
      bool showDebug = false;
      // blocking
      // ==================================
      protected virtual void ConnectSocket()
      {
         // Socket State advanced to EnumSocketState.StateConnecting or
         // EnumSocketState.StateDisconnected

         // create a new stream to make sure a previous runtime TcpClient object is discarded
         try { if (TheSocket != null) TheSocket.Close();  } catch { }
         // A closed TcpClient cannot connect again, so each attempt starts with a new one.
         TheSocket = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
         DateTime open = DateTime.Now;

         try
         {
            // The state is set to Connecting before the blocking Connect, so Connect() and
            // Connect(host, port) refuse new requests while it runs.
            ExitState(EnumSocketState.StateConnecting);
            TheSocket.ReceiveTimeout = 10;
            TheSocket.SendTimeout = 10;
            // Blocks the calling Process thread until the TCP connection succeeds or fails.
            TheSocket.Connect(_remote_host, _remote_port);

            AuthenticateSocket();
            // If authentication failed, AuthenticateSocket has already called DisconnectSocket, so
            // OnConnected is not raised.
            if (SocketState != EnumSocketState.StateConnected) return;
            ExitState(EnumSocketState.StateConnected);
            InvokeOnConnected();
         }
         catch (System.ArgumentNullException)
         {
            // Every failure in this method leaves the state at Disconnected, where a later connect
            // signal can try again.
            ExitState(EnumSocketState.StateDisconnected);
         }
         catch (System.ArgumentOutOfRangeException)
         {
            ExitState(EnumSocketState.StateDisconnected);
         }
         catch (System.Net.Sockets.SocketException)
         {
            ExitState(EnumSocketState.StateDisconnected);
            TimeSpan howLong = DateTime.Now - open;
         }
         catch (System.ObjectDisposedException)
         {
            ExitState(EnumSocketState.StateDisconnected);
         }
         catch
         {
            ExitState(EnumSocketState.StateDisconnected);
         }
      }

      protected virtual void AuthenticateSocket()
      {
         // Order matters: WhenSockConnected must set the plain stream first, because BuildSsl
         // writes its marker on that stream and replaces AllStream only when a handshake succeeds.
         ExitState(EnumSocketState.StateAuthenticating);

         WhenSockConnected();

         if (BuildSsl(TheSocket))
         {
            ExitState(EnumSocketState.StateConnected);
         }
         else
         {
            DisconnectSocket();
         }
      }



      // client side closing the socket
      protected virtual void DisconnectSocket()
      {
         try
         {
            // When the socket already reports itself disconnected, the method raises the event,
            // closes and returns early, so the call at the end does not raise the event a second
            // time.
            if (TheSocket.Client != null && !TheSocket.Client.Connected)
            {
               ExitState(EnumSocketState.StateDisconnected);
               InvokeOnDisconnected();
               TheSocket.Close();
               return; // nothing to do
            }

            ExitState(EnumSocketState.StateDisconnecting);

            if (TheSocket.Client != null)
            {
               // Shuts down both directions before disconnecting and closing.
               TheSocket.Client.Shutdown(SocketShutdown.Both);
               TheSocket.Client.Disconnect(ReuseSocketOnDisconnect);
            }
            TheSocket.Close();
            ExitState(EnumSocketState.StateDisconnected);
         }
         catch (System.Net.Sockets.SocketException)
         {
            // Every exception restores Connected, so the next Process pass runs StateConnected,
            // and its CheckConnection decides again.
            ExitState(EnumSocketState.StateConnected);
         }
         catch (System.ObjectDisposedException)
         {
            ExitState(EnumSocketState.StateConnected);
         }
         catch (System.PlatformNotSupportedException)
         {
            ExitState(EnumSocketState.StateConnected);
         }
         catch
         {
            ExitState(EnumSocketState.StateConnected);
         }

         // Reached after a full shutdown and after any exception, so OnDisconnected is raised in
         // both cases.
         InvokeOnDisconnected();
      }
      // ==================================




      // ==================================
      protected EnumSocketState SocketState
      {
         get { return _SocketState; }
      }


      /// <summary>
      /// The only place the state changes; it keeps the previous state so the trace can show the
      /// transition as old -&gt; new.
      /// </summary>
      protected void ExitState(EnumSocketState newState)
      {
         EnumSocketState tempState = _SocketState;
         _SocketState = newState;

         string forRemoteId = "";
         forRemoteId = " @ " + RemoteId;

         if (TraceSocketState)
         {
            System.Diagnostics.Debug.WriteLine(
               DateTime.Now.ToString("HH:mm:ss") + forRemoteId +
               ' ' + tempState + " -> " + _SocketState);
         }

      }

      internal Queue<EnumSocketSignal> QueSignal { get { return _QueSignal; } }
      protected System.Net.Sockets.TcpClient TheSocket { get { return _TheSocket; } set { _TheSocket = value; } }
      protected NetworkStream NStream { get { return _NStream; } set { _NStream = value; } }
      protected Stream AllStream { get { return _AllStream; } set { _AllStream = value; } }
      protected bool UseSsl { get { return _UseSsl; } set { _UseSsl = value; } }
      protected SslStream Ssl { get { return _Ssl; } set { _Ssl = value; } }

      protected void WhenSockConnected()
      {
         try
         {
            // Lingering is off, so closing the socket returns at once instead of waiting for
            // unsent data.
            LingerOption lo = new LingerOption(false, 0);
            TheSocket.LingerState = lo;
            // On any exception AllStream keeps its previous value.
            AllStream = TheSocket.GetStream();
         }
         catch { }
      }
      // ==================================

      protected static bool ValidateServerCertificateCallback(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
      {
         // Accepts the server certificate only when there are no policy errors, so an untrusted
         // chain, a missing certificate or a name mismatch ends the handshake.
         return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
      }
      protected static X509Certificate LocalCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
      {
         // Reads client.cer from the working directory once and offers it for every handshake,
         // whatever issuers the server lists.
         if (ClientCertificate == null) ClientCertificate = X509Certificate.CreateFromCertFile("client.cer");
         return ClientCertificate;
      }
      protected bool BuildSslSrv(System.Net.Sockets.TcpClient tcpClient)
      {
         // Without SSL the plain stream set by WhenSockConnected remains the I/O stream.
         if (!UseSsl) return true;

         string certPath = "online.pfx";
         // The certificate file is read from the working directory once, on the first call from
         // any instance.
         if (Certificate == null)
         {
            // certificate file must be set "always copy"
            byte[] myByteArray = System.IO.File.ReadAllBytes(certPath);
            Certificate = new X509Certificate2();
            X509Certificate2 cert = (X509Certificate2)Certificate;
            cert.Import(myByteArray, "<pfx-password>", X509KeyStorageFlags.DefaultKeySet);
         }
         try
         {
            ExitState(EnumSocketState.StateAuthenticating);

            // The inner NetworkStream is left open when this SslStream closes, so the Close in the
            // failure path does not close the TCP stream.
            Ssl = new SslStream(tcpClient.GetStream(), true);
            // No client certificate is required, and certificate revocation is checked.
            Ssl.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls, true);
            AllStream = Ssl;
            ExitState(EnumSocketState.StateConnected);
            return true;
         }
         catch (System.ArgumentNullException) { }
         catch (System.ArgumentException) { }
         catch (System.Security.Authentication.AuthenticationException) { }
         catch (System.ObjectDisposedException) { }
         catch (System.InvalidOperationException) { }
         catch (System.PlatformNotSupportedException) { }
         catch { }

         // On any failure AllStream is set to null, so SendingData and ReceivingData do nothing;
         // the state stays Authenticating.
         if (Ssl != null) Ssl.Close();
         AllStream = null;
         return false;
      }



      protected bool BuildSsl(System.Net.Sockets.TcpClient tcpClient)
      {
         // Without SSL, the peer is told to expect plain data. Write errors are ignored and the
         // method returns true in every case.
         if (!UseSsl)
         {
            try
            {
               NetworkStream ns = tcpClient.GetStream();
               ns.Write(NORMstr, 0, NORMstr.Length);
            }
            catch
            {
            }

            return true;
         }

         try
         {
            NetworkStream ns = tcpClient.GetStream();
            ns.Write(SSLstr, 0, SSLstr.Length);
         }
         catch { }

         // Blocks the calling Process thread for 500 ms between the marker and the start of the
         // handshake.
         Thread.Sleep(500);

         // Second, initialize the SslStream at the client
         try
         {
            // Unlike the server side, closing this SslStream also closes the inner NetworkStream.
            // The two callbacks validate the server certificate and supply the client certificate.
            Ssl = new SslStream(tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificateCallback), new LocalCertificateSelectionCallback(LocalCertificateSelectionCallback));
            Ssl.ReadTimeout = 1000;
            Ssl.WriteTimeout = 1000;
            // The remote IP text is used as the target host, so the server certificate must match
            // that text or validation reports a name mismatch.
            Ssl.AuthenticateAsClient(RemoteHost.ToString());
            AllStream = Ssl;
            return true;
         }
         catch (System.Security.Authentication.AuthenticationException) { }
         catch (System.ArgumentNullException) { }
         catch (System.ArgumentException) { }
         catch (System.InvalidOperationException) { }
         catch
         { throw; }

         AllStream = null;
         return false;
      }

      /// <summary>
      /// Gives "address:port" from the live endpoint while connected, the stored host and port in
      /// parentheses otherwise, and an empty string if the socket is disposed or fails.
      /// </summary>
      public string RemoteId
      {
         get
         {
            try
            {
               IPEndPoint remoteEP = null;
               if (TheSocket.Client != null && TheSocket.Client.Connected) remoteEP = (IPEndPoint)TheSocket.Client.RemoteEndPoint;
               if (remoteEP != null)
               {
                  return remoteEP.Address + ":" + remoteEP.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
               }
               else
               {
                  return "(" + _remote_host.ToString() + ":" + _remote_port.ToString() + ")";
               }
            }
            catch (System.Net.Sockets.SocketException)
            {
               return "";
            }
            catch (System.ObjectDisposedException)
            {
               return "";
            }
            catch
            {
               throw;
            }
         }
      }

      public System.Net.IPAddress Localhost
      {
         get
         {
            try
            {
               return ((System.Net.IPEndPoint)TheSocket.Client.LocalEndPoint).Address;
            }
            catch (System.Net.Sockets.SocketException)
            {
               return null;
            }
            catch (System.ObjectDisposedException)
            {
               return null;
            }
            catch
            {
               throw;
            }
         }
         set
         {
            System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)TheSocket.Client.LocalEndPoint;
            localEP.Address = value;
         }
      }

      public int LocalPort
      {
         get
         {
            try
            {
               System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)TheSocket.Client.LocalEndPoint;
               return localEP.Port;
            }
            catch (System.Net.Sockets.SocketException)
            {
               return 0;
            }
            catch (System.ObjectDisposedException)
            {
               return 0;
            }
            catch
            {
               throw;
            }
         }
         set
         {
            System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)TheSocket.Client.LocalEndPoint;
            localEP.Port = value;
         }
      }

      public virtual string LocalId
      {
         get
         {
            try
            {
               System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)TheSocket.Client.LocalEndPoint;
               // The port is formatted with the invariant culture, so the text does not depend on
               // locale.
               return localEP.Address.ToString() + ":" + localEP.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (System.Net.Sockets.SocketException)
            {
               return "";
            }
            catch (System.ObjectDisposedException)
            {
               return "";
            }
            catch
            {
               throw;
            }
         }
      }

      private void InvokeOnReceivedData(ReceiveEventArgs e)
      {
         // Handlers run synchronously on the thread that called Process, so a slow handler delays
         // the next send and receive.
         if (OnReceiveData != null) OnReceiveData(this, e);
      }

      private void InvokeOnConnected() { if (OnConnected != null) OnConnected(this, new ConnectedEventArgs(this)); }
      private void InvokeOnDisconnected() { if (OnDisconnected != null) OnDisconnected(this, new DisconnectedEventArgs(this)); }

      public object UserInterface
      {
         get { return _user_interface; }
         set { _user_interface = value; }
      }

      public object LinkedObject
      {
         get { return _linked_object; }
         set { _linked_object = value; }
      }

      public bool Connected { get { return SocketState == EnumSocketState.StateConnected; } }

      /// <summary>
      /// Always reports false, because sending happens inside Process rather than in the
      /// background.
      /// </summary>
      public bool Sending { get { return false; } }

      public virtual bool Connect(string host, int port)
      {
         // Connect is refused while connected or connecting, but is accepted in the
         // Authenticating, Disconnecting and Disconnected states.
         if (_SocketState == EnumSocketState.StateConnected) return false;
         if (_SocketState == EnumSocketState.StateConnecting) return false;

         // Must be a literal IP address; IPAddress.Parse throws on a host name.
         _remote_host = System.Net.IPAddress.Parse(host);
         _remote_port = port;
         QueSignal.Enqueue(EnumSocketSignal.SignalConnect);
         return true;
      }

      public virtual bool Connect()
      {
         if (_SocketState == EnumSocketState.StateConnected) return false;
         if (_SocketState == EnumSocketState.StateConnecting) return false;

         QueSignal.Enqueue(EnumSocketSignal.SignalConnect);
         return true;
      }

      // ==================================
      public virtual bool Disconnect()
      {
         // Returns false if the socket is already disconnected or disconnecting; otherwise the
         // disconnect happens on a later Process pass.
         if (_SocketState == EnumSocketState.StateDisconnected) return false;
         if (_SocketState == EnumSocketState.StateDisconnecting) return false;

         QueSignal.Enqueue(EnumSocketSignal.SignalDisconnect);

         return true;
      }
      // ==================================

      short _SendSequenceNumber = 0;

      /// <summary>
      /// Only queues the bytes; they are sent by a later Process pass while the state is Connected.
      /// </summary>
      public virtual void SendData(byte[] transmitedData)
      {
         lock (_TransmitedData)
         {
            _TransmitedData.Add(transmitedData, _SendSequenceNumber++);
         }
      }

      public virtual void Process()
      {
         EnumSocketSignal signal = EnumSocketSignal.SignalNone;
         // One signal is consumed per call even when the current state ignores it; a connect
         // signal that arrives while Connected, for example, is lost.
         if (QueSignal.Count > 0) signal = QueSignal.Dequeue();

         switch (_SocketState)
         {
            case EnumSocketState.StateDisconnected:
               StateDisconnected(signal);
               break;

            case EnumSocketState.StateConnecting:
               StateConnecting(signal);
               break;

            case EnumSocketState.StateAuthenticating:
               StateAuthenticating(signal);
               break;

            case EnumSocketState.StateConnected:
               StateConnected(signal);
               break;

            case EnumSocketState.StateDisconnecting:
               StateDisconnecting(signal);
               break;
         }
      }

      public virtual bool AuthenticateAsServer()
      {
         // Must be called on an accepted socket to add SSL; Process never calls it.
         if (BuildSslSrv(TheSocket)) return true; else return false;
      }

   }

   #region ReceiveEventArgs class
   public class ReceiveEventArgs : EventArgs
   {
      Collection<byte> _ReceivedData;
      public Collection<byte> ReceivedData { get { return _ReceivedData; } }

      // Constructor taking the data read as a parameter.
      public ReceiveEventArgs(byte[] rxdata)
      {
         // The Collection wraps the array instead of copying it; ReceivingData passes a new array
         // each time, so events never share storage.
         _ReceivedData = new Collection<byte>(rxdata);
      }

      public ReceiveEventArgs(Collection<byte> receivedData)
      {
         _ReceivedData = receivedData;
      }
   }
   #endregion ReceiveEventArgs class
}
