/*
 * Drives a set of SecureSocket connections from one background thread, which the constructor
 * creates and starts. While the thread state is Running, the thread calls Process again and again.
 * Each pass takes a snapshot of the connection list under its lock, lets every socket do its own
 * work and schedules reconnects for sockets that are disconnected or disconnecting. AddSocket and
 * DropSocket change the same list under the same lock. Dispose or the finalizer stops the loop,
 * waits up to a second for the thread and then aborts it. Of the single-connection ISocket
 * members, only RcvQueueCount reflects the managed sockets; the others return constants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Windows.Forms;


namespace TALRANIA.SecureMultiSocket
{
	/// <summary>
	/// Secure Multi Socket implementation
	/// </summary>
	public class SecureSocketRunner : IMultiSocket, ISocket, IDisposable
	{
       #region "--SocketServer threading model--"

       //**************************************************
       //  Threading Model
       //**************************************************
       private Thread          _ExecutionThread;           // Scan Thread
       /// <summary>
       /// Read by the loop thread on each iteration and written by the control methods. It is the
       /// only signal that ends the loop.
       /// </summary>
       private eThreadState    _ThreadState;               // Thread 状態

       //  Thread states
       private enum eThreadState {
          ThreadStopped,                                   //  Thread Status - Stopped
          ThreadSuspended,                                 //  Thread Status - Suspended
          ThreadRunning                                    //  Thread Status - Running
       }


       //**************************************************
       //  スレッドの実行タスク
       //**************************************************
       private void execute_thread() {
          // Running calls Process once per iteration and discards any exception, so one failing
          // pass does not end the thread. Suspended does no work but keeps looping until the state
          // changes. Stopped leaves the loop and lets the thread end.
          bool loop = true;
          while (loop) {
             switch (this._ThreadState) {
                //**************************************************
                // スレッド実行中
                //**************************************************
                case eThreadState.ThreadRunning:
                   //  Process processing code
                   try {Process();} catch (Exception) {;}
                   break;

                //**************************************************
                //  スレッド停止状態
                //**************************************************
                case eThreadState.ThreadStopped:
                   loop = false;
                   break;

                //**************************************************
                //  スレッドサスペンド状態
                //**************************************************
                case eThreadState.ThreadSuspended:
                   break;
             }
          }
       }

       //**************************************************
       //  スレッド生成
       //**************************************************
       private void create_thread() {
          // Each instance has only one thread, so a second call keeps the existing thread. The
          // state is set to Stopped first so that the Running guard in start_thread does not skip
          // Start.
          if (_ExecutionThread != null) return;
          this._ThreadState = eThreadState.ThreadStopped;
          this._ExecutionThread = new Thread(new ThreadStart(this.execute_thread));
          this._ExecutionThread.Name = "SecureSocketRunner";
          // As a background thread, it does not keep the process alive at exit.
          this._ExecutionThread.IsBackground = true;
          // ThreadList is static, so it holds the threads of every SecureSocketRunner instance
          // until destroy_thread removes them.
          ThreadList.Add(this._ExecutionThread);   //  動作中スレッドリストに登録
       }

       //**************************************************
       //  スレッド破棄
       //**************************************************
       private void destroy_thread() {
          // Stopped is set before Abort, so the loop also ends by itself once Process returns.
          // Security and thread-state exceptions from Abort are ignored. The thread is still
          // unregistered and the field cleared, which lets create_thread build a new thread.
          this._ThreadState = eThreadState.ThreadStopped;
          try {if (_ExecutionThread != null) _ExecutionThread.Abort();}
          catch (System.Security.SecurityException) {
          }
          catch (System.Threading.ThreadStateException) {
          }
          catch {
             throw;
          }
          ThreadList.Remove(this._ExecutionThread);
          this._ExecutionThread = null;
       }

       //**************************************************
       //  スレッドの実行開始
       //**************************************************
       private void start_thread() {
          if (this._ThreadState == eThreadState.ThreadRunning) return;
          try {
             // The state must become Running before Start. If the new thread read Stopped on its
             // first iteration, it would leave the loop at once. A second Start on the same Thread
             // throws ThreadStateException, which is swallowed here.
             this._ThreadState = eThreadState.ThreadRunning;
             this._ExecutionThread.Start();
          }
          catch (System.Threading.ThreadStateException) {
          }
          catch {
             throw;
          }
       }

       //**************************************************
       //  スレッドの実行停止
       //**************************************************
       private void stop_thread() {
          if (this._ExecutionThread == null) return;
          // The loop sees Stopped only after the current Process call returns, so Join waits up to
          // 1000 ms for that. If the pass takes longer, the thread is still running when
          // destroy_thread follows.
          this._ThreadState = eThreadState.ThreadStopped;
          try {_ExecutionThread.Join(1000);}
          catch (System.ArgumentOutOfRangeException) {
          }
          catch (System.Threading.ThreadStateException) {
          }
          catch {
             throw;
          }
       }

       #endregion  //	#region "--SocketServer threading model--"



       #region "--Socket Commonn Interface---"
		//  Socket Common Interfces
       private List<SecureSocket> _AllConnection = new List<SecureSocket>();   // すべてのSocket

		/// <summary>
		/// The worker runs from construction on, even while the connection list is still empty.
		/// </summary>
		public SecureSocketRunner()
		{
          this.create_thread();
          this.start_thread();
		}

       ~SecureSocketRunner()
       {
          // The finalizer runs the same stop-and-abort sequence as Dispose.
          Dispose(false);
       }


       //  IDisposable
       public void Dispose()
       {
          Dispose(true);
          GC.SuppressFinalize(this);
          return;
       }


       //  protected IDisposable
       protected virtual void Dispose(bool status)
       {
          //Cleanup any resources being used
          this.stop_thread();
          // The order matters: stop_thread needs the thread field that destroy_thread clears, so
          // reversing the two calls would skip the Join. The status flag does not change what is
          // done.
          this.destroy_thread();
       }


       //  Socket name ( For debuging )
       public string Name {
          get {return _Name;}
          set {_Name = value;}
       }
       private string _Name;



       //  New socket connection event
       public event EventHandler<NewClientEventArgs> OnNewConnection;
       //  Scoket dropped event
       public event EventHandler<DisconnectedEventArgs> OnConnectionDropped;

       //  Invoke procedure for OnNewConnection event
       protected virtual void InvokeOnNewConnection(NewClientEventArgs connectionData) {
          // The event is null when nothing is subscribed, and the check avoids calling a null
          // delegate.
          if (OnNewConnection != null) OnNewConnection(this, connectionData);
       }

       //  Invoke procedure for OnConnectionDropped event
       protected virtual void InvokeOnConnectionDropped(DisconnectedEventArgs connectionData) {
          if (OnConnectionDropped != null) OnConnectionDropped(this, connectionData);
       }


       /// <summary>
       /// Creating a socket here does not add it to this runner; AddSocket must be called before
       /// Process will drive it.
       /// </summary>
       public static ISocket CreateSocket(bool useSsl)
       {
          return new SecureSocket(useSsl);
       }

       /// Create socket (SecureSocket) implementation which is bounded to tcp client.
       public static ISocket CreateSocket(TcpClient client, bool useSsl)
       {
          return new SecureSocket(client, useSsl);
       }


       /// <summary>
       /// Anything that is not a SecureSocket is stored as null, which Process and RcvQueueCount
       /// skip. The list allows duplicates, so a socket added twice is processed twice per pass.
       /// The count after the add is returned: 3 when two sockets were already present.
       /// </summary>
       public int AddSocket(ISocket socket)
       {
          lock (this._AllConnection) {
             this._AllConnection.Add(socket as SecureSocket);
             return _AllConnection.Count;
          }
       }

       public void DropSocket(ISocket socket)
       {
          lock (this._AllConnection) {
             // Remove drops only the first matching entry, so a socket added twice must be dropped
             // twice; an unknown socket is ignored.
             this._AllConnection.Remove(socket as SecureSocket);
          }
       }


       public int ConnectionCount {      //  SocketServerの配下Socket数
          get {return 0;}
       }

       public Collection<ISocket> Connections {
          get {
             // Builds a separate collection from the list's current entries, so a caller that adds
             // to or removes from the result does not change the runner's list.
             Collection<ISocket> collection = new Collection<ISocket>();
             foreach (ISocket socket in _AllConnection) {
                collection.Add(socket);
             }
             return new Collection<ISocket>(collection);
          }
       }


       public event EventHandler<ReceiveEventArgs> OnReceiveData;
       public event EventHandler<ConnectedEventArgs> OnConnected;
       public event EventHandler<DisconnectedEventArgs> OnDisconnected;

       protected virtual void InvokeOnReceiveData(ReceiveEventArgs receivedData) {
          if (OnReceiveData != null) OnReceiveData(this, receivedData);
       }

       protected virtual void InvokeOnConnected(ConnectedEventArgs connectedData) {
          if (OnConnected != null) OnConnected(this, connectedData);
       }

       protected virtual void InvokeOnDisconnected(DisconnectedEventArgs disconnectedData) {
          if (OnDisconnected != null) OnDisconnected(this, disconnectedData);
       }
       #endregion//  #region "--Socket Commonn Interface---"


       #region "---ISocket interface---"
       //  Remote IP address ( for Client )
       public System.Net.IPAddress RemoteHost {
          get {return null;}
          set {;}
       }

       //  Remote IP port ( for Client )
       public int RemotePort {
          get {return 0;}
          set {;}
       }

       //  Remote unique id ( for Client )
       public string RemoteId {
          get {return "";}
       }


       //  Local hostname
       public System.Net.IPAddress Localhost {
          get {return null;}
          set {;}
       }

       //  Local listen port
       public int LocalPort {
          get {return 0;}
          set {;}
       }

       //  Local uniqud id
       public string LocalId {
          get {return "";}
       }


       //  User interface object
       public object UserInterface {
          get {return null;}
          set {;}
       }


	   //  User linked object
	   public object LinkedObject {
		   get {return null;}
		   set {;}
	   }

       //  SocketServerとの接続状態を示すフラグ ( For Link-UP/DOWN )
       public bool Connected {
          get {return false;}
       }

       //  Send中フラグ ( Send中はSendDataを受けつけない )
       public bool Sending {
          get {return false;}
       }

       //  送信Queueにあるバッファ数
       public int XmtQueueCount {
          get {return 0;}
       }

       //  受信Queueにあるバッファ数
       public int RcvQueueCount {
          get {
             if (this._AllConnection == null) return 0;
             int n = 0;
             // Sums the receive queue lengths across a snapshot of the list and skips null
             // entries. With no sockets the result is 0; queues of 2 and 5 give 7.
             foreach (SecureSocket socket in _AllConnection.ToArray()) {
                if (socket != null) {
                   n = n + socket.RcvQueueCount;
                }
             }
             return n;
          }
       }

       public bool Connect(string host, int port)
       {
          return false;
       }

       public bool Connect()
       {
          return false;
       }

       public bool Disconnect()
       {
          return false;
       }

       public void SendData(byte[] transmitedData)
       {
       }
       #endregion


       //  Thread list for simultated multi-thread execution
       private static ArrayList ThreadList = new ArrayList();


       //**************************************************
       //  SecureSocketの実行処理
       //    このProcedureは実行スレッドから繰り返しよばれる手続きです
       //**************************************************
       public void Process()
       {
          // Copying the list under the lock and iterating the copy lets AddSocket and DropSocket
          // run on other threads during a pass without breaking the foreach. It also keeps the
          // lock free while the sockets do their work.
          SecureSocket[] sockets;
          lock (this._AllConnection) {
             sockets = _AllConnection.ToArray();
          }
          foreach (SecureSocket socket in sockets) {
             if (socket != null) {
                // Each socket's own Process runs before its state is checked, so a socket that
                // drops during this call is already seen as disconnected in the same pass.
                socket.Process();
                //  Clientに再接続要求
                if (socket.ConnectionState == EnumSocketState.StateDisconnected ||
                    socket.ConnectionState == EnumSocketState.StateDisconnecting ) {
                   //  ReconnectCountdown周期で再接続を試みる
                   if (socket.ReconnectCountdown == 0) {
                      // The countdown falls by one per pass while the socket stays disconnected or
                      // disconnecting. When it reads 0, a reconnect to the same remote host and
                      // port is requested and the countdown is reset to 500. Attempts are
                      // therefore 500 passes apart, and a countdown of 3 gives three decrements
                      // and an attempt on the fourth pass.
                      System.Console.WriteLine("Reconnect Count Down = 0 !!! " + socket.RemoteHost + ":" + socket.RemotePort);
                      socket.ReconnectCountdown = 500;
                      socket.Connect(socket.RemoteHost.ToString(), socket.RemotePort); // 切断中なら再接続を要求
                   }
                   else {
                      socket.ReconnectCountdown--;
                   }
                }
             } // fiq SecureSocket != null
          }
          return;
       }


       //  Socket Server
       public bool AuthenticateAsServer()
       {
          return false;
       }
	}
}
