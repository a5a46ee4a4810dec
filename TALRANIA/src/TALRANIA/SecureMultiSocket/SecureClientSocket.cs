/*
 * Manages a client-side group of AppSocket connections, kept in an unsecured list and an SSL list,
 * and presents them as one IMultiSocket. The constructor creates and starts background threads:
 * two always, and a third for UDP. They repeatedly pump each list's sockets and, once Connect has
 * been called, reconnect dropped ones after a countdown. Outgoing data goes through the first
 * socket of the preferred list, tagged with a channel number and a shared packet counter. Incoming
 * packets are dispatched by channel to per-channel events and acknowledged by echoing their
 * header. Identity exchange in ss_OnIdn builds each socket's mask and raises OnConnected, a
 * channel-255 packet supplies the UDP port for ProcessUdp, and Dispose stops the threads before
 * disconnecting and disposing every socket.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security;
using TALRANIA.SocketScreen;
using System.Diagnostics;

namespace TALRANIA.SecureMultiSocket
{
  public class SecureClientSocket : IMultiSocket, IDisposable
  {
    // Thread related variables
    private enum eThreadState { ThreadStopped, ThreadSuspended, ThreadRunning };

    /// <summary>
    /// Pumps the unsecured list through Process (and ProcessPaired); created by create_thread and
    /// started by start_thread from the constructor.
    /// </summary>
    private Thread _ExecutionThread;
    /// <summary>
    /// Pumps the SSL list through ProcessSecured.
    /// </summary>
    private Thread _ExecutionThreadSecured;
    /// <summary>
    /// Created, started, joined and aborted only when _UseUdp is set; otherwise it stays null.
    /// </summary>
    private Thread _ExecutionThreadUdp;
    /// <summary>
    /// Read by all worker threads on each loop pass and written by create_thread, start_thread,
    /// stop_thread and destroy_thread, so changing it steers every worker of this instance at once.
    /// </summary>
    private eThreadState _ThreadState;

    private object _UserInterface;
    private object _LinkedObject;
    private Int64 _connection_id;
    private IPAddress _remotehost;
    private int _remoteport;
    /// <summary>
    /// Fixed at construction; it gates every step of the UDP thread's life, so changing it
    /// afterwards would unbalance create, start, join and abort.
    /// </summary>
    private bool _UseUdp = false;

    /// <summary>
    /// Static, so it holds the threads of every instance; each thread is added on creation and
    /// removed in destroy_thread.
    /// </summary>
    static ArrayList ThreadList = new ArrayList();

    // Thread methods

    private void execute_thread()
    {
      // Exceptions from Process are swallowed below, so only a Stopped state ends this loop.
      bool keep_thread = true;
      int fuenf = 0;
      while (keep_thread)
      {
        switch (_ThreadState)
        {
          case eThreadState.ThreadStopped:
            keep_thread = false;
            break;

          case eThreadState.ThreadSuspended:
            break;

          case eThreadState.ThreadRunning:
            {
              try
              {
                Process();
                // fuenf counts Running passes; once it exceeds 500 (the 501st pass) it is reset
                // and ProcessPaired runs.
                fuenf++;
                if (fuenf > 500)
                {
                  fuenf = 0;
                  ProcessPaired();
                }
              }
              catch (System.Exception) { }
              break;
            }
        }
        // Sleeps in every state, including Suspended, so the loop never spins without yielding.
        Thread.Sleep(1);
      }
    }

    private void execute_thread_secured()
    {
      run_thread(ProcessSecured);
    }

    private void execute_thread_udp()
    {
      run_thread(ProcessUdp);
    }

    // Runs process the way execute_thread runs Process, until the thread is stopped.
    private void run_thread(Action process)
    {
      // Same loop shape as execute_thread, but with no periodic ProcessPaired call and a loop
      // condition in place of a switch.
      while (_ThreadState != eThreadState.ThreadStopped)
      {
        if (_ThreadState == eThreadState.ThreadRunning)
        {
          try { process(); }
          catch (System.Exception) { }
        }
        Thread.Sleep(1);
      }
    }

    /// <summary>
    /// Called only from InitializeLocals; the null checks mean existing threads are reused and only
    /// missing ones are created and registered in ThreadList.
    /// </summary>
    private void create_thread()
    {
      // Reset thread status
      _ThreadState = eThreadState.ThreadStopped;

      if (_ExecutionThread == null)
      {
        _ExecutionThread = new Thread(execute_thread);
        _ExecutionThread.SetApartmentState(ApartmentState.MTA);
        SecureClientSocket.ThreadList.Add(_ExecutionThread);
      }

      if (_ExecutionThreadSecured == null)
      {
        _ExecutionThreadSecured = new Thread(execute_thread_secured);
        _ExecutionThreadSecured.SetApartmentState(ApartmentState.MTA);
        SecureClientSocket.ThreadList.Add(_ExecutionThreadSecured);
      }

      if (_UseUdp)
      if (_ExecutionThreadUdp == null)
      {
        _ExecutionThreadUdp = new Thread(execute_thread_udp);
        _ExecutionThreadUdp.SetApartmentState(ApartmentState.MTA);
        SecureClientSocket.ThreadList.Add(_ExecutionThreadUdp);
      }
    }

    /// <summary>
    /// Sets Stopped first so any worker still looping ends on its next check, then aborts the
    /// threads. The fields are cleared at the end, so a second call skips the aborts and its
    /// ThreadList removals find nothing to remove.
    /// </summary>
    private void destroy_thread()
    {
      // Reset thread status
      _ThreadState = eThreadState.ThreadStopped;

      // Abort (currently sleeping) thread

      try
      {
        if (_ExecutionThread != null)
        _ExecutionThread.Abort();
        if (_ExecutionThreadSecured != null)
        _ExecutionThreadSecured.Abort();
        if (_UseUdp)
        if (_ExecutionThreadUdp != null)
        _ExecutionThreadUdp.Abort();
      }
      // Deal with exceptions caught ...
      catch (System.Security.SecurityException) {  }
      catch (System.Threading.ThreadStateException) { }
      catch { throw; }

      // ArrayList.Remove with a null or absent item does nothing, so these lines are harmless
      // after the fields have been cleared.
      SecureClientSocket.ThreadList.Remove(_ExecutionThread);
      SecureClientSocket.ThreadList.Remove(_ExecutionThreadSecured);
      if (_UseUdp)
      SecureClientSocket.ThreadList.Remove(_ExecutionThreadUdp);
      _ExecutionThread = null;
      _ExecutionThreadSecured = null;
      _ExecutionThreadUdp = null;
    }

    /// <summary>
    /// Returns at once if already Running, so repeated calls do not try to start threads a second
    /// time.
    /// </summary>
    private void start_thread()
    {
      if (_ThreadState == eThreadState.ThreadRunning)
      {
        return;
      }

      try
      {
        // Set before Start so each worker's first pass already sees Running.
        _ThreadState = eThreadState.ThreadRunning;
        _ExecutionThread.Start();
        _ExecutionThreadSecured.Start();
        if (_UseUdp)
        _ExecutionThreadUdp.Start();
      }
      // Deal with exceptions caught ...
      catch (System.Threading.ThreadStateException) { }
      catch { throw; }
    }

    /// <summary>
    /// Join is called while the state is still Running, so each join waits up to its one-second
    /// limit unless that thread has already ended; the state is set to Stopped only after all joins
    /// return.
    /// </summary>
    private void stop_thread()
    {
      try
      {
        if (_ExecutionThread != null)
        _ExecutionThread.Join(1000);
        if (_ExecutionThreadSecured != null)
        _ExecutionThreadSecured.Join(1000);
        if (_UseUdp)
        if (_ExecutionThreadUdp != null)
        _ExecutionThreadUdp.Join(1000);
      }
      // Deal with exceptions caught ...
      catch (ArgumentOutOfRangeException) { }
      catch (System.Threading.ThreadStateException) { }
      catch { throw; }

      _ThreadState = eThreadState.ThreadStopped;
    }

    //
    // Declare data needed for the class
    //

    bool disposed = false;
    /// <summary>
    /// Unsecured sockets. The public properties, Process, ss_OnConnected, ss_OnDisconnected and
    /// ss_OnIdn read only this list. Guarded by locking the list itself.
    /// </summary>
    List<ISocket> _allconnection = new List<ISocket>();
    /// <summary>
    /// SSL sockets, pumped by ProcessSecured and always connected on port 80. Guarded by locking
    /// the list itself.
    /// </summary>
    List<ISocket> _allconnectionSecured = new List<ISocket>();
    /// <summary>
    /// One counter shared by every send on every channel and both lists. It is incremented after
    /// use, so the first packet carries 0, and under default unchecked arithmetic it wraps from
    /// 32767 to -32768.
    /// </summary>
    short _packet_ctr = 0;
    /// <summary>
    /// Set by Connect and cleared by Disconnect; while true the Process methods reconnect sockets
    /// found disconnected.
    /// </summary>
    bool _reconnect = false;
    bool _use_SSL = false;
    UdpSearcher _udp = new UdpSearcher();
    /// <summary>
    /// Set when a channel-255 packet delivers the UDP port; ProcessUdp does not search for the
    /// server until then.
    /// </summary>
    bool knowServerPort = false;
    /// <summary>
    /// Cleared by ss_OnConnected and by ProcessUdp after prolonged silence, either of which makes
    /// ProcessUdp search for the server again.
    /// </summary>
    bool udpConnected = false;
    bool _trace = false;
    /// <summary>
    /// Counts consecutive empty UDP reads; reset by any non-empty read.
    /// </summary>
    int udpActivityCounter = 0;

    //
    // Declare public interface
    //

    public event EventHandler<ReceiveEventArgs> OnReceiveDataRT;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataMI;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataRtbo;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataIqp;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataAdmin;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataGraph;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataArm;
    public event EventHandler<ReceiveEventArgs> OnReceiveDataAlgo;

    public event EventHandler<NewClientEventArgs> OnNewConnection;
    public event EventHandler<DisconnectedEventArgs> OnConnectionDropped;
    public event EventHandler<ReceiveEventArgs> OnReceiveData;
    public event EventHandler<ConnectedEventArgs> OnConnected;
    public event EventHandler<DisconnectedEventArgs> OnDisconnected;

    /// <summary>
    /// The Send methods differ only in channel number and list preference. Receivers dispatch on
    /// the same numbers in ss_OnNewPacket, so 1 arrives as OnReceiveDataRT, 11 as OnReceiveDataArm,
    /// and so on.
    /// </summary>
    public void SendDataRT(byte[] transmitedData)
    {
      send_via_idlest_secured(transmitedData, 1);
    }

    public void SendDataRtbo(byte[] transmitedData)
    {
      send_via_idlest_secured(transmitedData, 2);
    }

    public void SendDataIqp(byte[] transmitedData)
    {
      send_via_idlest_unsecured(transmitedData, 3);
    }

    public void SendDataMI(byte[] transmitedData)
    {
      send_via_idlest_unsecured(transmitedData, 4);
    }

    public void SendDataAdmin(byte[] transmitedData)
    {
      send_via_idlest_unsecured(transmitedData, 9);
    }

    public void SendDataGraph(byte[] transmitedData)
    {
      send_via_idlest_unsecured(transmitedData, 10);
    }

    public void SendDataUdp(byte[] transmitedData)
    {
      // Not implemented here - we don't use this very often from the client.
    }

    public void SendDataArm(byte[] transmitedData)
    {
      send_via_idlest_secured(transmitedData, 11);
    }

    public void SendDataAlgo(byte[] transmitedData)
    {
      send_via_idlest_secured(transmitedData, 12);
    }

    /// <summary>
    /// Used only by SendData (channel 0). It takes the first unsecured socket and silently drops
    /// the data if that list is empty. The lock is held only while reading the socket, not during
    /// SendData.
    /// </summary>
    private void send_via_idlest(byte[] transmitedData, short channel)
    {
      AppSocket smallest_socket = null;
      if (smallest_socket == null)
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            smallest_socket = (AppSocket)_allconnection[0];
        }
      }

      if (smallest_socket == null) return;

      smallest_socket.SendData(transmitedData, _packet_ctr++, channel);
    }

    /// <summary>
    /// Prefers the first unsecured socket and falls back to the first SSL socket. For example,
    /// SendDataIqp with only an SSL socket present sends on that socket with channel 3. Data is
    /// discarded when both lists are empty.
    /// </summary>
    private void send_via_idlest_unsecured(byte[] transmitedData, short channel)
    {
      AppSocket smallest_socket = null;
      if (smallest_socket == null)
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            smallest_socket = (AppSocket)_allconnection[0];
        }
      }
      if (smallest_socket == null)
      {
        lock (_allconnectionSecured)
        {
          if (_allconnectionSecured.Count > 0)
            smallest_socket = (AppSocket)_allconnectionSecured[0];
        }
      }

      if (smallest_socket == null) return;

      smallest_socket.SendData(transmitedData, _packet_ctr++, channel);
    }

    /// <summary>
    /// Mirror of send_via_idlest_unsecured: prefers the first SSL socket and falls back to the
    /// unsecured list.
    /// </summary>
    private void send_via_idlest_secured(byte[] transmitedData, short channel)
    {
      AppSocket smallest_socket = null;
      if (smallest_socket == null)
      {
        lock (_allconnectionSecured)
        {
          if (_allconnectionSecured.Count > 0)
            smallest_socket = (AppSocket)_allconnectionSecured[0];
        }
      }
      if (smallest_socket == null)
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            smallest_socket = (AppSocket)_allconnection[0];
        }
      }

      if (smallest_socket == null) return;

      smallest_socket.SendData(transmitedData, _packet_ctr++, channel);
    }

    /// <summary>
    /// Each of these helpers raises its event only when a handler is attached; the handler runs on
    /// whichever thread raised the underlying socket event.
    /// </summary>
    void InvokeOnReceiveDataRt(ReceiveEventArgs ea)
    {
      if (OnReceiveDataRT != null)
        OnReceiveDataRT(this, ea);
    }

    void InvokeOnReceiveDataRtbo(ReceiveEventArgs ea)
    {
      if (OnReceiveDataRtbo != null)
        OnReceiveDataRtbo(this, ea);
    }

    void InvokeOnReceiveDataIqp(ReceiveEventArgs ea)
    {
      if (OnReceiveDataIqp != null)
        OnReceiveDataIqp(this, ea);
    }

    void InvokeOnReceiveDataMi(ReceiveEventArgs ea)
    {
      if (OnReceiveDataMI != null)
        OnReceiveDataMI(this, ea);
    }

    void InvokeOnReceiveDataAdmin(ReceiveEventArgs ea)
    {
      if (OnReceiveDataAdmin != null)
        OnReceiveDataAdmin(this, ea);
    }

    void InvokeOnReceiveDataGraph(ReceiveEventArgs ea)
    {
      if (OnReceiveDataGraph != null)
        OnReceiveDataGraph(this, ea);
    }

    void InvokeOnReceiveDataArm(ReceiveEventArgs ea)
    {
      if (OnReceiveDataArm != null)
        OnReceiveDataArm(this, ea);
    }

    void InvokeOnReceiveDataAlgo(ReceiveEventArgs ea)
    {
      if (OnReceiveDataAlgo != null)
        OnReceiveDataAlgo(this, ea);
    }

    void InvokeOnReceiveData(ReceiveEventArgs ea)
    {
      if (OnReceiveData != null)
        OnReceiveData(this, ea);
    }

    void InvokeOnConnectionDropped(DisconnectedEventArgs arg)
    {
      if (OnConnectionDropped != null)
        OnConnectionDropped(this, arg);
    }

    void InvokeOnNewConnection(NewClientEventArgs arg)
    {
      if (OnNewConnection != null)
        OnNewConnection(this, arg);
    }

    void InvokeOnConnected(ConnectedEventArgs arg)
    {
      if (OnConnected != null)
        OnConnected(this, arg);
    }

    void InvokeOnDisconnected(DisconnectedEventArgs arg)
    {
      if (OnDisconnected != null)
        OnDisconnected(this, arg);
    }

    /// <summary>
    /// Stores the connection settings and then immediately creates and starts the worker threads,
    /// which run until Dispose.
    /// </summary>
    public SecureClientSocket(Int64 connectionId, System.Net.IPAddress address, int port, bool useSsl, bool useUdp)
    {
      _use_SSL = useSsl;
      _UseUdp = useUdp;
      _connection_id = connectionId;
      _remotehost = address;
      _remoteport = port;
      InitializeLocals();
    }

    /// <summary>
    /// Targets the first address that DNS returns for "localhost" on port 10000; otherwise
    /// identical to the other constructor.
    /// </summary>
    public SecureClientSocket(Int64 connectionId, bool useSsl, bool useUdp)
    {
      _use_SSL = useSsl;
      _UseUdp = useUdp;
      _connection_id = connectionId;
      _remotehost = System.Net.Dns.GetHostEntry("localhost").AddressList[0];
      _remoteport = 10000;
      InitializeLocals();
    }

    /// <summary>
    /// Finalizer path: runs the same thread and socket teardown as Dispose, with disposing false.
    /// </summary>
    ~SecureClientSocket()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is not consulted. The threads are stopped and destroyed on every call,
    /// while the disposed flag guards only the socket teardown and the final OnDisconnected event,
    /// so these run once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      // Close and finalize thread
      stop_thread();
      destroy_thread();

      if (disposed) return;
      disposed = true;

      //
      // Dispose of all children (sockets)
      //

      lock (_allconnection)
      {
        // Copies the list before disconnecting and disposing each socket, then clears the list;
        // the lock is held throughout, so other threads cannot add or drop sockets mid-teardown.
        List<AppSocket> removeme = new List<AppSocket>();
        for (int i = 0; i < _allconnection.Count; i++)
          removeme.Add((AppSocket)_allconnection[i]);
        int x;
        for (x = 0; x < removeme.Count; x++)
        {
          ISocket removeMe = (ISocket)removeme[x];
          removeMe.Disconnect();
          removeMe.Dispose();
        }
        _allconnection.Clear();
      }

      // Do the same for the secured socket(s)
      lock (_allconnectionSecured)
      {
        List<AppSocket> removeme = new List<AppSocket>();
        for (int i = 0; i < _allconnectionSecured.Count; i++)
          removeme.Add((AppSocket)_allconnectionSecured[i]);
        int x;
        for (x = 0; x < removeme.Count; x++)
        {
          ISocket removeMe = (ISocket)removeme[x];
          removeMe.Disconnect();
          removeMe.Dispose();
        }
        _allconnectionSecured.Clear();
      }

      _udp.Dispose();

      // Raised once, after all sockets are gone, with this object as the source.
      if (OnDisconnected != null) OnDisconnected(this, new DisconnectedEventArgs(this));
    }

    /// <summary>
    /// Order matters: create_thread leaves the state Stopped, and start_thread then sets Running
    /// and starts the threads.
    /// </summary>
    private void InitializeLocals()
    {
      create_thread();
      start_thread();
    }

    #region Socket event handlers
    private void ss_OnConnected(object sender, ConnectedEventArgs e)
    {
      AppSocket connector = (AppSocket)sender;
      // Forces ProcessUdp to search for the UDP server again after any new TCP connection.
      udpConnected = false;

      int conCounter = 0;
      ISocket[] allSockets = _allconnection.ToArray();

      for (int i = 0; i < allSockets.Length; i++)
      {
        bool isConnected = false;
        try
        {
          isConnected = allSockets[i].Connected;
        }
        catch (System.NullReferenceException) { }
        catch { throw; }
        if (isConnected)
          conCounter++;
      }

      // Raised for every socket that connects, whatever the connection count; the Connected scan
      // above does not affect the outcome.
      this.InvokeOnNewConnection(new NewClientEventArgs(sender as ISocket));
      udpConnected = false;
    }

    // TCP/IP level connection dropped (softly or hard) - not stream
    private void ss_OnDisconnected(object sender, DisconnectedEventArgs e)
    {
      // scan through all the sockets
      // if at least one is still connected don't fire the OnDisconnect event.
      bool stillConnected = false;
      // Looks only at the unsecured list. The sender is excluded, so another connected socket
      // there suppresses OnDisconnected, while OnConnectionDropped is always raised.
      ISocket[] allSockets = _allconnection.ToArray();

      for (int i = 0; i < allSockets.Length; i++)
      {
        bool isConnected = false;
        try
        {
          isConnected = allSockets[i].Connected;
        }
        catch (System.NullReferenceException) { }
        catch { throw; }
        if (isConnected)
          if (((object)allSockets[i]) != sender)
          {
            stillConnected = true;
            break;
          }
      }

      AppSocket connector = (AppSocket)sender;
      // Clears the authenticated flag that ss_OnIdn sets, so the next authenticated socket can
      // raise OnConnected again.
      connector.UserInterface = false;

      InvokeOnConnectionDropped(new DisconnectedEventArgs(connector));

      // send the disconnect event, ONLY when the last channel has dropped
      if (stillConnected == true)
        return;

      InvokeOnDisconnected(new DisconnectedEventArgs(sender as ISocket));
    }

    // Data in to the lowest level of TCP/IP.
    private void ss_OnReceiveData(object sender, ReceiveEventArgs e)
    {
      InvokeOnReceiveData(e);
    }

    // New data - this triggers out stuff
    private void ss_OnNewPacket(object sender, AppDataEventArgs e)
    {
      // The header is read as little-endian 16-bit values. For example, header bytes 7,0,11,0 give
      // msgid 7 and channel 11, which is raised as OnReceiveDataArm.
      int msgid = e.Header[0] + (e.Header[1] << 8);
      int channel = e.Header[2] + (e.Header[3] << 8);
      TALRANIA.SecureMultiSocket.ReceiveEventArgs rev = new TALRANIA.SecureMultiSocket.ReceiveEventArgs(e.Data);

      switch (channel)
      {
        case 1:
          this.InvokeOnReceiveDataRt(rev);
          break;

        case 2:
          this.InvokeOnReceiveDataRtbo(rev);
          break;

        case 3:
          this.InvokeOnReceiveDataIqp(rev);
          break;

        case 4:
          this.InvokeOnReceiveDataMi(rev);
          break;

        case 9:
          this.InvokeOnReceiveDataAdmin(rev);
          break;

        case 10:
          InvokeOnReceiveDataGraph(rev);
          break;

        case 11:
          this.InvokeOnReceiveDataArm(rev);
          break;

        case 12:
          this.InvokeOnReceiveDataAlgo(rev);
          break;

        // Carries the server's UDP port as a little-endian 32-bit value in the first four data
        // bytes. For example, bytes 0x39,0x30,0,0 give 0x3039 = 12345. This needs at least four
        // data bytes.
        case 255:
          int port = rev.ReceivedData[0];
          port += rev.ReceivedData[1] << 8;
          port += rev.ReceivedData[2] << 16;
          port += rev.ReceivedData[3] << 24;
          _udp.multicastPort = port;
          knowServerPort = true;
          break;

        // Channel 0 from SendData and any unlisted channel end up on the generic OnReceiveData
        // event.
        default:
          this.InvokeOnReceiveData(rev);
          break;
      }

      // Every packet is acknowledged, including channel 255 and unknown channels, by sending a
      // copy of its full header back on the socket it arrived on.
      byte[] reflection = new byte[e.Header.Count];
      e.Header.CopyTo(reflection, 0);

      AppSocket conn = (AppSocket)sender;
      conn.SendAck(reflection);
    }

    private void ss_OnAck(object sender, AckDataEventArgs e)
    {
    }

    private void ss_OnNak(object sender, NakDataEventArgs e)
    {
    }

    // id notification,  magic we get to compare the remote nodes 
    private void ss_OnIdn(object sender, IdnDataEventArgs e)
    {
      AppSocket connector = (AppSocket)sender;

      if (e.Authentication != null)
      {
        _connection_id = e.IdnData;
        byte[] temp = e.Authentication;
        connector.SetMask(SocketScreenBuilder.Build(_connection_id));
        connector.PutMasker(temp, 0);
        connector.SendIdn(_connection_id, temp);
      }

      // This code makes the socket aware of the connection, once the server echoes the id
      // taken from its challenge
      else if (e.IdnData == _connection_id)
      {
        // Make our socket (finally we can trust this connection);
        connector.SetMask(SocketScreenBuilder.Build(_connection_id));

        ISocket sock = sender as ISocket;

        // Exposed to the User (used)
        bool existing = false;
        // Raised on every matching id echo, before the check for an already-authenticated socket.
        if (OnNewConnection != null)
          OnNewConnection(this, new NewClientEventArgs(sock));

        // Scans only the unsecured list, before the current socket's flag is set. OnConnected is
        // therefore raised only when no unsecured socket already carries a true flag, normally for
        // the first socket to authenticate.
        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            AppSocket tester = (AppSocket)_allconnection[i];
            if ((bool)tester.UserInterface == true)
              existing = true;
          }
        }
        connector.UserInterface = true;
        if (existing == true)
          return;

        if (OnConnected != null)
          OnConnected(this, new ConnectedEventArgs(sock));
      }
    }

    /*
    This event should not fire more than once - its a corrective action,  telling us
    we aren't speaking to the right thing so we should reconnect,  or to a different
    machine
    */
    private void ss_OnEsc(object sender, EscDataEventArgs e)
    {
      // Redirects both the socket and the stored host and port. After the disconnect, Process
      // reconnects to the new endpoint if _reconnect is set; ProcessSecured reuses only the new
      // host, with port 80.
      AppSocket socket = sender as AppSocket;
      socket.RemoteHost = e.IPData;
      this._remotehost = e.IPData;
      socket.RemotePort = e.PortData;
      this._remoteport = (int)e.PortData;
      socket.Disconnect();
    }
    #endregion

    //
    // Implementation of ISocket
    //

    // Client methods are also available here
    public int ConnectionCount
    {
      // Counts only unsecured sockets; SSL sockets are not included.
      get
      {
        int retval = 0;
        lock (_allconnection)
        {
          retval = _allconnection.Count;
        }
        return retval;
      }
    }

    public Collection<ISocket> Connections
    {
      get
      {
        Collection<ISocket> retval = null;
        lock (_allconnection)
        {
          // A new Collection wrapping a snapshot of the unsecured list, taken under the lock, so
          // later adds and drops are not reflected.
          retval = new System.Collections.ObjectModel.Collection<ISocket>(_allconnection);
        }
        return retval;
      }
    }

    /// <summary>
    /// Getter reads the first unsecured socket and falls back to loopback. The setter writes only
    /// the stored target used for reconnects, so get and set can disagree.
    /// </summary>
    public IPAddress RemoteHost
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            return _allconnection[0].RemoteHost;
          else
            return IPAddress.Loopback;
        }
      }
      set { _remotehost = value; }
    }

    /// <summary>
    /// Same split as RemoteHost: the getter reports socket 0 or 0, and the setter changes only the
    /// reconnect port.
    /// </summary>
    public int RemotePort
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            return _allconnection[0].RemotePort;
          else
            return 0;
        }
      }
      set { _remoteport = value; }
    }

    public string RemoteId
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            return _allconnection[0].RemoteId;
          else
            return "";
        }
      }
    }

    public IPAddress Localhost
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            return _allconnection[0].Localhost;
          else
            return IPAddress.Loopback;
        }
      }
      set { }
    }

    public int LocalPort
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
          return _allconnection[0].LocalPort;
          else
            return 0;
        }
      }
      set { }
    }

    /// <summary>
    /// Formats the connection id as 16 lowercase hex digits, so 255 gives "00000000000000ff". It
    /// returns "" while the unsecured list is empty.
    /// </summary>
    public string LocalId
    {
      get
      {
        lock (_allconnection)
        {
          if (_allconnection.Count > 0)
            return _connection_id.ToString("x16");
          else
            return "";
        }
      }
    }

    public object UserInterface
    {
      get { return _UserInterface; }
      set { _UserInterface = value; }
    }

    public object LinkedObject
    {
      get
      {
        return _LinkedObject;
      }
      set { _LinkedObject = value; }
    }

    // Connected = true when one socket is connected
    public bool Connected
    {
      get
      {
        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            AppSocket sock = (AppSocket)_allconnection[i];
            if (sock.Connected && sock.IsPaired)
              return true;
          }
        }
        return false;
      }
    }

    // sending remains true until there are now sockets sending
    public bool Sending
    {
      get
      {
        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            ISocket sock = (ISocket)_allconnection[i];
            if (sock.Sending == true)
              return true;
          }
        }
        return false;
      }
    }

    // returns the total number of bytes in the transmit queues
    public int XmtQueueCount
    {
      get
      {
        int Count = 0;

        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            ISocket sock = (ISocket)_allconnection[i];
            Count = Count + sock.XmtQueueCount;
          }
        }

        return Count;
      }
    }

    // returns the total number of bytes in the the receive queues
    public int RcvQueueCount
    {
      get
      {
        int Count = 0;
        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            ISocket sock = (ISocket)_allconnection[i];
            Count = Count + sock.RcvQueueCount;
          }
        }

        return Count;
      }
    }

    public long ConnectionId
    {
      get { return _connection_id; }
    }

    /// <summary>
    /// The setter pushes the value to existing unsecured sockets; AddSocket copies it to sockets
    /// added later.
    /// </summary>
    public bool TraceStatus
    {
      get { return _trace; }
      set
      {
        _trace = value;
        lock (_allconnection)
        {
          for (int i = 0; i < _allconnection.Count; i++)
          {
            AppSocket sock = (AppSocket)_allconnection[i];
            sock.TraceStatus = _trace;
          }
        }
      }
    }

    public static ISocket CreateSocket(bool useSsl)
    {
      return (ISocket)new AppSocket(useSsl);
    }

    public static TALRANIA.SecureMultiSocket.ISocket CreateSocket(System.Net.Sockets.TcpClient client, bool useSsl)
    {
      return new AppSocket(client, useSsl);
    }

    /// <summary>
    /// Accepts only AppSocket instances, since the cast throws for others. It wires every socket
    /// event to this object's handlers and files the socket by IsUseSSL. The return value is the
    /// unsecured count even when the socket went to the SSL list.
    /// </summary>
    public int AddSocket(ISocket socket)
    {
      // A plain TCP connection - tie into callbacks and then add to queue
      AppSocket newSocket = (AppSocket)socket;
      newSocket.OnConnected += new EventHandler<ConnectedEventArgs>(ss_OnConnected);
      newSocket.OnDisconnected += new EventHandler<DisconnectedEventArgs>(ss_OnDisconnected);
      newSocket.OnReceiveData += new EventHandler<ReceiveEventArgs>(ss_OnReceiveData);
      newSocket.OnNewPacket += new EventHandler<AppDataEventArgs>(ss_OnNewPacket);
      newSocket.OnAck += new EventHandler<AckDataEventArgs>(ss_OnAck);
      newSocket.OnNak += new EventHandler<NakDataEventArgs>(ss_OnNak);
      newSocket.OnIdn += new EventHandler<IdnDataEventArgs>(ss_OnIdn);
      newSocket.OnEsc += new EventHandler<EscDataEventArgs>(ss_OnEsc);
      // Seeds the boolean flag that ss_OnIdn casts and sets; it must be a bool before any Idn
      // arrives.
      newSocket.UserInterface = (object)false;
      newSocket.TraceStatus = this.TraceStatus;
      if (newSocket.IsUseSSL)
      lock (_allconnectionSecured)
      {
        _allconnectionSecured.Add((ISocket)newSocket);
      }
      else
      lock (_allconnection)
      {
        _allconnection.Add((ISocket)newSocket);
      }

      Thread.Sleep(20);
      return _allconnection.Count;
    }

    /// <summary>
    /// Same wiring as AddSocket(ISocket) for a new unsecured socket. Any exception is swallowed, so
    /// a failure shows only as an unchanged count.
    /// </summary>
    public int AddSocket()
    {
      try
      {
        AppSocket newSocket = new AppSocket(false);
        newSocket.OnConnected += new EventHandler<ConnectedEventArgs>(ss_OnConnected);
        newSocket.OnDisconnected += new EventHandler<DisconnectedEventArgs>(ss_OnDisconnected);
        newSocket.OnReceiveData += new EventHandler<ReceiveEventArgs>(ss_OnReceiveData);
        newSocket.OnNewPacket += new EventHandler<AppDataEventArgs>(ss_OnNewPacket);
        newSocket.OnAck += new EventHandler<AckDataEventArgs>(ss_OnAck);
        newSocket.OnNak += new EventHandler<NakDataEventArgs>(ss_OnNak);
        newSocket.OnIdn += new EventHandler<IdnDataEventArgs>(ss_OnIdn);
        newSocket.OnEsc += new EventHandler<EscDataEventArgs>(ss_OnEsc);
        newSocket.UserInterface = (object)false;
        newSocket.TraceStatus = this.TraceStatus;
        lock (_allconnection)
        {
          _allconnection.Add((ISocket)newSocket);
        }
      }
      catch
      { }
      return _allconnection.Count;
    }

    /// <summary>
    /// SSL counterpart of AddSocket(); it returns the SSL list count.
    /// </summary>
    public int AddSecuredSocket()
    {
      try
      {
        AppSocket newSocket = new AppSocket(true);
        newSocket.OnConnected += new EventHandler<ConnectedEventArgs>(ss_OnConnected);
        newSocket.OnDisconnected += new EventHandler<DisconnectedEventArgs>(ss_OnDisconnected);
        newSocket.OnReceiveData += new EventHandler<ReceiveEventArgs>(ss_OnReceiveData);
        newSocket.OnNewPacket += new EventHandler<AppDataEventArgs>(ss_OnNewPacket);
        newSocket.OnAck += new EventHandler<AckDataEventArgs>(ss_OnAck);
        newSocket.OnNak += new EventHandler<NakDataEventArgs>(ss_OnNak);
        newSocket.OnIdn += new EventHandler<IdnDataEventArgs>(ss_OnIdn);
        newSocket.OnEsc += new EventHandler<EscDataEventArgs>(ss_OnEsc);
        newSocket.UserInterface = (object)false;
        newSocket.TraceStatus = this.TraceStatus;
        lock (_allconnectionSecured)
        {
          _allconnectionSecured.Add((ISocket)newSocket);
        }
      }
      catch
      { }
      return _allconnectionSecured.Count;
    }

    /// <summary>
    /// Raises OnConnectionDropped before removal. The socket is removed from both lists (removing
    /// it from the list that lacks it does nothing) and then disposed.
    /// </summary>
    public void DropSocket(ISocket socket)
    {
      AppSocket killMe = (AppSocket)socket;
      this.InvokeOnConnectionDropped(new DisconnectedEventArgs(killMe));
      lock (_allconnection)
      {
        _allconnection.Remove((ISocket)killMe);
      }
      lock (_allconnectionSecured)
      {
        _allconnectionSecured.Remove((ISocket)killMe);
      }
      killMe.Dispose();
    }

    /// <summary>
    /// Returns false only when both lists are empty. Connection errors for individual sockets are
    /// swallowed, and SSL sockets always go to port 80.
    /// </summary>
    public bool Connect(string host, int port)
    {
      if (_allconnection.Count == 0 && _allconnectionSecured.Count == 0)
        return false;


      lock (_allconnection)
      {
        for (int i = 0; i < _allconnection.Count; i++)
        {
          try { _allconnection[i].Connect(host, port); }
          catch (System.Net.Sockets.SocketException) { }
          catch (System.ObjectDisposedException) { }
          catch (System.NullReferenceException) { }
        }
      }
      lock (_allconnectionSecured)
      {
        for (int i = 0; i < _allconnectionSecured.Count; i++)
        {
          try { _allconnectionSecured[i].Connect(host, 80); }
          catch (System.Net.Sockets.SocketException) { }
          catch (System.ObjectDisposedException) { }
          catch (System.NullReferenceException) { }
        }
      }
      // IPAddress.Parse accepts only a literal IP, so a host name throws FormatException here,
      // after the connection attempts and before _reconnect is set.
      _remotehost = System.Net.IPAddress.Parse(host);
      _remoteport = port;
      _reconnect = true;
      return true;
    }

    /// <summary>
    /// Unsecured sockets reconnect to their own stored endpoint; SSL sockets use _remotehost on
    /// port 80.
    /// </summary>
    public bool Connect()
    {
      if (_allconnection.Count == 0 && _allconnectionSecured.Count == 0)
        return false;

      lock (_allconnection)
      {
        for (int i = 0; i < _allconnection.Count; i++)
        {
          try { _allconnection[i].Connect(); }
          catch (System.Net.Sockets.SocketException) { }
          catch (System.ObjectDisposedException) { }
          catch (System.NullReferenceException) { }
        }
      }

      lock (_allconnectionSecured)
      {
        for (int i = 0; i < _allconnectionSecured.Count; i++)
        {
          try { _allconnectionSecured[i].Connect(_remotehost.ToString(), 80); }
          catch (System.Net.Sockets.SocketException) { }
          catch (System.ObjectDisposedException) { }
          catch (System.NullReferenceException) { }
        }
      }
      _reconnect = true;
      return true;
    }

    public bool Disconnect()
    {
      bool nodrop = true;
      // Cleared first so the worker threads do not reconnect the sockets being closed here.
      _reconnect = false;

      lock (_allconnection)
      {
        if (_allconnection.Count > 0)
        {
          nodrop = false;
          for (int i = 0; i < _allconnection.Count; i++)
          {
            ISocket sock = (ISocket)_allconnection[i];
            sock.Disconnect();
            sock.UserInterface = (object)false;
          }
        }
      }
      lock (_allconnectionSecured)
      {
        if (_allconnectionSecured.Count > 0)
        {
          nodrop = false;
          for (int i = 0; i < _allconnectionSecured.Count; i++)
          {
            ISocket sock = (ISocket)_allconnectionSecured[i];
            sock.Disconnect();
            sock.UserInterface = (object)false;
          }
        }
      }
      // With no sockets in either list, no socket handler will report the disconnect, so
      // OnDisconnected is raised directly.
      if (nodrop)
        InvokeOnDisconnected(new DisconnectedEventArgs(this));
      return true;
    }

    //
    // Functions called from threads ...
    //

    public void SendData(byte[] transmitedData)
    {
      send_via_idlest(transmitedData, 0);
    }

    /// <summary>
    /// Works on a snapshot so the lock is held only for the copy, and socket events raised inside
    /// ss.Process can add or drop sockets.
    /// </summary>
    public void Process()
    {
      ISocket[] purge = null;
      lock (_allconnection)
      {
        purge = _allconnection.ToArray();
      }
      for (int i = 0; i < purge.Length; i++)
      {
        AppSocket ss = (AppSocket)purge[i];

        // the list may have been purged through drops
        if (ss == null)
        {
          continue;
        }

        // if a disconnect,  then try to reconnect
        ss.Process();
        if (ss.ConnectionState == EnumSocketState.StateDisconnected)
        {
          // if we've dropped,  synchronously reconnect automatically,  if we've been instructed to do so
          if (_reconnect)
          {
            // A countdown of 0 triggers an immediate reconnect attempt and re-arms it at 1000.
            // Each later pass decrements it by one and sleeps 1 ms, so the next attempt comes 1000
            // passes later.
            if (ss.ReconnectCountdown == 0)
            {
              ss.Connect(_remotehost.ToString(), _remoteport);
              // reset this to wait for 10 seconds instead.
              ss.ReconnectCountdown = 1000;
            }
            else
            {
              ss.ReconnectCountdown--;
              Thread.Sleep(1);
            }
          }
        }
        // Reset reconnect timer
        else if (ss.ReconnectCountdown > 0 && ss.ConnectionState == EnumSocketState.StateConnected)
        {
          ss.ReconnectCountdown = 0;
        }
      }
    }

    /// <summary>
    /// Holds the SSL list's lock for the whole pass, including ss.Process and any events it raises,
    /// so AddSecuredSocket and DropSocket on other threads wait until the pass ends.
    /// </summary>
    public void ProcessSecured()
    {
      lock (_allconnectionSecured)
      {
        for (int i = 0; i < _allconnectionSecured.Count; i++)
        {
          AppSocket ss = (AppSocket)_allconnectionSecured[i];

          // the list may have been purged through drops
          if (ss == null)
          {
            continue;
          }

          // if a disconnect,  then try to reconnect
          ss.Process();
          if (ss.ConnectionState == EnumSocketState.StateDisconnected)
          {
            // if we've dropped,  synchronously reconnect automatically,  if we've been instructed to do so
            if (_reconnect)
            {
              if (ss.ReconnectCountdown == 0)
              {
                ss.Connect(_remotehost.ToString(), 80);
                // reset this to wait for 10 seconds instead.
                ss.ReconnectCountdown = 1000;
              }
              else
              {
                ss.ReconnectCountdown--;
                Thread.Sleep(1);
              }
            }
          }
        }
      }
    }

    public void ProcessPaired()
    {
      lock (_allconnection)
      {
      }
    }

    public void ProcessPairedSecured()
    {
      lock (_allconnectionSecured)
      {
      }
    }

    /// <summary>
    /// Runs only on the UDP thread. Searching waits until a channel-255 packet has supplied the
    /// server port.
    /// </summary>
    public void ProcessUdp()
    {
      // we can't start looking for the address of the udp server until it knows where to find us.
      // Particularly once it's on a different subnet
      if (udpConnected == false && knowServerPort)
        udpConnected = _udp.ServerFinder(_remotehost, 99);
      if (udpConnected)
      {
        _udp.ReceiveData();
        // Each empty read adds one; once the count exceeds 12 (13 empty reads in a row) the link
        // is treated as lost and the next call searches again.
        if (_udp.ReplyLength == 0)
        {
          udpActivityCounter++;
          if (udpActivityCounter > 12)
          {
            udpActivityCounter = 0;
            udpConnected = false;
          }
        }
        else
        {
          udpActivityCounter = 0;
          // Copies only ReplyLength bytes out of ReplyBuffer, so the event gets an array sized
          // exactly to the datagram. It is delivered as OnReceiveDataIqp.
          byte[] Buffer = new byte[_udp.ReplyLength];
          Array.Copy(_udp.ReplyBuffer, Buffer, _udp.ReplyLength);
          ReceiveEventArgs args = new ReceiveEventArgs(Buffer);
          this.InvokeOnReceiveDataIqp(args);
        }
      }
      else Thread.Sleep(2000);
    }

    public bool AuthenticateAsServer()
    {
      return false;
    }
  }
}
