/*
 * Finds a server over UDP with a two-step exchange and exposes the last reply through public
 * fields. ServerFinder creates the UDP socket on first use, bound to any local address and an
 * OS-chosen port with broadcast enabled. It keeps the socket for later calls and for ReceiveData,
 * which needs the socket to exist. Each step serializes a DataRequest into a 100-byte send buffer,
 * sends it to the given address on multicastPort and waits for a reply in ReplyBuffer. Step one is
 * counter 1 of 2 with a 10 s wait, and step two is 2 of 2 with a 5 s wait. Dispose closes the
 * socket.
 */
using System;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Security;
using System.Threading;


namespace TALRANIA.SecureMultiSocket
{
    internal class UdpSearcher : IDisposable
    {
        /// <summary>
        /// Destination port for every request. It is read when ServerFinder builds the endpoint, so
        /// a change applies from the next call on.
        /// </summary>
        public int multicastPort = 90;                  //  UDP channel
        private Socket _UdpSocket = null;               //  UDP socket
        private byte[] RequestBuffer = new byte[100];   //  UDP packet TxBuffer
        public byte[] ReplyBuffer = new byte[100];      //  UDP packet RxBuffer
        public int ReplyLength = 0;                     //  UDP packet Length
        private bool udpDebug = true;                   //  Debug Display for UdpSearcher


        //  シリアルポートサーバーを探す
        public bool ServerFinder(IPAddress serverAddress, int serviceID)
        {
            //  Set up Multicast Broadcasting request
            EndPoint  serverIp   = new IPEndPoint(serverAddress, multicastPort);
            string    serviceStr = ((IPEndPoint)serverIp).Address.ToString();
            serviceStr += ":" + ((IPEndPoint)serverIp).Port.ToString();

            // Port 0 lets the OS pick a free local port, and the replies arrive on that port.
            EndPoint  myIp       = new IPEndPoint(IPAddress.Any, 0);

            //  Set up the receive Socket
            if (this._UdpSocket == null)
            {
                // Created once and then reused, so repeated searches and ReceiveData share the
                // same local port.
                this._UdpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                this._UdpSocket.EnableBroadcast = true;
                this._UdpSocket.Bind(myIp);
                System.Threading.Thread.Sleep(1);
            }


            //--------------------------------------------------
            //  １回目のやりとり：　Search命令
            //--------------------------------------------------
            DataRequest request = new DataRequest();
            request.serviceID = serviceID;
            request.trialCounter = 1;
            request.trialTotal = 2;
            // SerializeToPacket returns how many bytes of RequestBuffer hold the packet, and only
            // that many bytes are sent.
            int serializeLength = request.SerializeToPacket(this.RequestBuffer);

            // A send failure of any of the listed kinds ends the search with false, and any other
            // exception is passed on to the caller.
            try{
                this._UdpSocket.SendTo(this.RequestBuffer, serializeLength, SocketFlags.None, serverIp);
            }
            catch (ArgumentOutOfRangeException) {
                return false;
            }
            catch (ArgumentNullException) {
                return false;
            }
            catch (SocketException) {
                return false;
            }
            catch (ObjectDisposedException) {
                return false;
            }
            catch {
                throw;
            }

            // ReceiveFrom replaces this endpoint with the address of whoever sent the datagram.
            EndPoint remoteIp = new IPEndPoint(0,0);

            try{
                // If no datagram arrives within 10 000 ms, the receive throws SocketException and
                // the search returns false. At most 100 bytes are read, and ReplyLength keeps the
                // count.
                this._UdpSocket.ReceiveTimeout = 10000;
                this.ReplyLength = this._UdpSocket.ReceiveFrom(this.ReplyBuffer, 0, 100, SocketFlags.None, ref remoteIp);
            }
            catch (ArgumentOutOfRangeException) {
                return false;
            }
            catch (ArgumentNullException) {
                return false;
            }
            catch (SocketException) {
                return false;
            }
            catch (ObjectDisposedException) {
                return false;
            }
            catch {
                throw;
            }

            // DataReply is built from the whole 100-byte buffer, not just from the first
            // ReplyLength bytes.
            DataReply reply = new DataReply(this.ReplyBuffer);

            // A reply counts only if it echoes this step's service, counter and total (1 of 2). Any
            // other reply ends the search with false.
            if (reply.serviceID != request.serviceID) {
                return false;
            }

            if (reply.trialCounter != request.trialCounter) {
                return false;
            }

            if (reply.trialTotal != request.trialTotal) {
                return false;
            }

            //--------------------------------------------------
            //  ２回目のやりとり：　Ready通知 & UDP応答メッセージを送出するアドレスを指定
            //--------------------------------------------------
            request.serviceID = serviceID;
            // The same request object is reused with counter 2 of 2, and the server must answer
            // this step within 5000 ms.
            request.trialCounter = 2;
            request.trialTotal = 2;
            serializeLength = request.SerializeToPacket(this.RequestBuffer);

            try{
                this._UdpSocket.SendTo(this.RequestBuffer, serializeLength, SocketFlags.None, serverIp);
            }
            catch (ArgumentOutOfRangeException) {
                return false;
            }
            catch (ArgumentNullException) {
                return false;
            }
            catch (SocketException) {
                return false;
            }
            catch (ObjectDisposedException) {
                return false;
            }
            catch {
                throw;
            }

            try{
                this._UdpSocket.ReceiveTimeout = 5000;
                this.ReplyLength = this._UdpSocket.ReceiveFrom(this.ReplyBuffer, 0, 100, SocketFlags.None, ref remoteIp);
            }
            catch (ArgumentOutOfRangeException) {
                return false;
            }
            catch (ArgumentNullException) {
                return false;
            }
            catch (SocketException) {
                return false;
            }
            catch (ObjectDisposedException) {
                return false;
            }
            catch {
                throw;
            }

            // The second reply must carry the same service with counter 2 and total 2; only then
            // does the search succeed.
            reply = new DataReply(this.ReplyBuffer);
            if (reply.serviceID != request.serviceID) {
                return false;
            }
            if (reply.trialCounter != request.trialCounter) {
                return false;
            }
            if (reply.trialTotal != request.trialTotal) {
                return false;
            }

            return true;  // シリアルIPポートサーバーと正しくやり取りできたことを示す
        }


        public void ReceiveData()
        {
            // ReplyLength is cleared first, so after a timeout or any caught failure it reads 0
            // and callers can tell that no reply arrived. ServerFinder must have run first,
            // because this method uses the socket it creates; otherwise the NullReferenceException
            // reaches the caller.
            this.ReplyLength = 0;
            EndPoint remoteIp = new IPEndPoint(0,0);
            
            try{
                this._UdpSocket.ReceiveTimeout = 5000;
                this.ReplyLength = this._UdpSocket.ReceiveFrom(this.ReplyBuffer, 0, 100, SocketFlags.None, ref remoteIp);
            }
            catch (ArgumentOutOfRangeException) {
                return;
            }
            catch (ArgumentNullException) {
                return;
            }
            catch (SocketException) {
                return;
            }
            catch (ObjectDisposedException) {
                return;
            }
            catch {
                throw;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }


        /// <summary>
        /// Closes the socket only if ServerFinder created one, and the disposing flag does not
        /// change what is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //Cleanup any resources being used
            if (this._UdpSocket != null) {
                this._UdpSocket.Close();
            }
        }

    }
}
