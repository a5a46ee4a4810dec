/*
 * Packs outgoing application data and control messages into DLE-escaped byte frames, queues them
 * for a batched and rate-limited writer, and parses incoming bytes back into frames with a
 * byte-at-a-time state machine that raises events. The base class drives it: Process starts a
 * one-second heartbeat timer and dispatches on socket state, and the Authenticating and Connected
 * handlers call SendingData and then ReceivingData on each pass. A Diffie-Hellman exchange carried
 * in IDN frames yields sharedKey, from which SetMask builds the XOR mask that PutMasker applies in
 * place to payloads on send and on receive. On the server, AuthenticateAsServer sends an IDN with
 * a challenge cut from its own public key and moves to Connected only when the peer's IDN carries
 * that challenge back under the mask. SynPollCounter is shared between the timer thread and the
 * I/O path: received bytes reset it, and the timer disconnects when it runs out.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TALRANIA.SocketScreen;
using Mono.Security.Cryptography;

namespace TALRANIA.SecureMultiSocket
{
    class AppSocket:SecureSocket
    {
        /*******************************************************************************
         * Register trace with COUNTER and Timer(interval)
         * *****************************************************************************/
        const Int64 ConstSynPollCounter = 10;
        /// <summary>
        /// Ticks of the one-second SynTimer left before a silent link is dropped. It starts at 20,
        /// goes back to ConstSynPollCounter (10) whenever bytes, frames or a SYN heartbeat arrive,
        /// and is set to 2 on the server once AuthenticateAsServer succeeds. With the reset value
        /// of 10, roughly ten seconds without incoming traffic ends the connection.
        /// </summary>
        Int64 SynPollCounter = 20;
        /// <summary>
        /// Created by Process when the socket is Connected or Authenticating and no timer is
        /// enabled. It is stopped and disposed on timeout or disconnect, and the next qualifying
        /// Process pass then builds a fresh one.
        /// </summary>
        System.Timers.Timer SynTimer = null;

        /// <summary>
        /// Sixteen channel status bytes, one per channel, written into every IDN frame that SendIdn
        /// builds.
        /// </summary>
        private byte[] channelStatusSent = new byte[] { 0x01, 0x01, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01, 0x01 };
        /// <summary>
        /// Channel status taken from the last IDN received. PutMasker skips a channel whose byte
        /// here is zero; while this is null, or for a channel beyond its length, every non-negative
        /// channel is masked.
        /// </summary>
        private byte[] channelStatusRecv = null;
        /// <summary>
        /// Diffie-Hellman shared secret. It stays null until the first IDN carrying key data
        /// arrives, is computed only once per connection, and is cleared again in StateDisconnected
        /// before reconnecting, so each connection derives its own.
        /// </summary>
        private byte[] sharedKey = null;

        /// <summary>
        /// Framing bytes. Every frame opens with SYN DLE, and the following byte picks the kind:
        /// SOH or STX for data, ACK, NAK, BEL for IDN, ESC for redirect, or SYN for a bare
        /// heartbeat. DLE ETX closes a frame, and a DLE inside a body is sent doubled.
        /// </summary>
        private const byte cSYN = 0x16, cDLE = 0x10, cSOH = 0x01, cSTX = 0x02, cETX = 0x03,
                         cACK = 0x06, cNAK = 0x015, cBEL = 0x07, cESC = 0x1B;

        /// <summary>
        /// Parser states. Each eX state collects body bytes for frame kind X. Each eDleX state
        /// means a DLE was just seen inside that body, so the next byte decides between a literal
        /// DLE, the end of the frame, or a framing error.
        /// </summary>
        enum ParsingState { eIdle = 0, eSyn, eDle, eSoh, eDleSoh, eStx, eDleStx, eAck, eDleAck, eNak, eDleNak,
                            eIdn, eDleIdn, eEsc, eDleEsc, eEtx };

        /// <summary>
        /// Current parser state. It persists across reads, so a frame split over several socket
        /// reads is reassembled correctly.
        /// </summary>
        ParsingState _rx_state;
        /// <summary>
        /// Per-kind body accumulators. All six are cleared each time a SYN starts a new frame and
        /// again on a framing error.
        /// </summary>
        BinaryFrame _rx_header, _rx_data, _rx_ack, _rx_nak, _rx_idn, _rx_esc;
        /// <summary>
        /// Reused builders for outgoing frames. _tx_data is used only under the _TransmitedData
        /// lock and _tx_control only under the TransmitedControl lock, which keeps concurrent
        /// senders from interleaving bytes in them.
        /// </summary>
        BinaryFrame _tx_data, _tx_control;
        /// <summary>
        /// Raw read buffer filled by ReceivingData. Only the first ReceivedDataCount bytes of it
        /// are valid after each read.
        /// </summary>
        byte[] ReceivedData = new byte[ConstReceivedBufferSize];
        bool ReceivedDataAvailable = false; // to indicate if there's some data available to read
        int ReceivedDataCount = 0;
        Int64 _trace = 0; // Note: DO NOT MODIFIY _trace directly. Instead, use "TraceStatus" proeprty
        /// <summary>
        /// Queue of control frames (NAK, IDN, redirect, SYN). SendingData drains it ahead of the
        /// data queue, so control frames are written before any pending data.
        /// </summary>
        SocketDataList TransmitedControl;

        /// <summary>
        /// Connection ids last sent and last received in IDN frames. The starting values differ, so
        /// IsPaired stays false until both directions carry the same id.
        /// </summary>
        Int64 _sent_idn = 0, _received_idn = 255;

        // lastSend , lastCounter is these for count send than 4k in 1 sec 
        DateTime lastSend = DateTime.MinValue, lastCounter = DateTime.MinValue;
        /// <summary>
        /// One-second window for the total counters and ten-millisecond window for the send-rate
        /// check.
        /// </summary>
        TimeSpan tsSecond = new TimeSpan(0, 0, 1), tsTenMiliSecond = new TimeSpan(0, 0, 0, 0, 10);
        /// <summary>
        /// sendBytes counts bytes written in the current 10 ms window and gates SendingData.
        /// totalSentBytes and totalReceivedBytes are per-second totals that clearCounterTotal
        /// resets.
        /// </summary>
        int sendBytes = 0, totalSentBytes = 0, totalReceivedBytes = 0;
        public bool TraceBandwith = false;

        /// <summary>
        /// Batch threshold for control frames: SendingData writes its accumulated control bytes
        /// once they reach this many.
        /// </summary>
        const int gTxBuffMax = 512;
        byte[] gTransmitBuffer = new byte[gTxBuffMax * 5];

        Queue<Byte[]> receivedData = new Queue<byte[]>();

        /// <summary>
        /// XOR mask applied by PutMasker. It is cleared in InitializePrivates and filled by
        /// SetMask.
        /// </summary>
        byte[] _mask = new byte[SocketScreenBuilder.MaskLength];

        /// <summary>
        /// Shared sequence counter. It numbers data sent through the one-argument SendData and keys
        /// every control frame. Int16 wraps from 32767 to -32768.
        /// </summary>
        Int16 DummySeqNum = 0;

        /// <summary>
        /// When false, PutMasker leaves every buffer untouched.
        /// </summary>
        bool masked = true;

        /// <summary>
        /// Diffie-Hellman instance created once per AppSocket. Its public value is keyExchanged,
        /// and it turns the peer's public value into sharedKey.
        /// </summary>
        DiffieHellman dfKeyExchange;
        /// <summary>
        /// Challenge bytes chosen by the server. While non-null, an IDN received in the
        /// Authenticating state must echo them or the socket disconnects.
        /// </summary>
        byte[] serverAuthChallenge = null;
        
        /// <summary>
        /// Local Diffie-Hellman public value. SendIdn writes it into each IDN frame, and
        /// AuthenticateAsServer samples it for the challenge.
        /// </summary>
        byte[] keyExchanged;
        Boolean debugKeyInfrastructure = false;
        
        /******************************************************************
         * AppSocket class will represent each socket connected either at the server-end or 
         * the client-end. Socket and stream level things can be handles here. Also, we can 
         * transmit deliver cosntructed packets and receive data and construct packets here.
         * 
         * ****************************************************************/
        public AppSocket(String remoteHost, int port, bool useSsl)
            : base(remoteHost, port, useSsl) 
        { 
            // InitializePrivates has to run before anything sends, because it creates the frame
            // builders and the TransmitedControl list that the send methods lock on.
            InitializePrivates();
            UseSsl = useSsl;
        }

        public AppSocket(TcpClient socket, bool useSsl)
            : base(socket, useSsl) 
        {
            InitializePrivates();
            UseSsl = useSsl;
        }

        public AppSocket(bool useSsl)
            : base(useSsl) 
        {
            InitializePrivates();
            UseSsl = useSsl;
        }


        public event EventHandler<AppDataEventArgs> OnNewPacket;
        public event EventHandler<AckDataEventArgs> OnAck;
        public event EventHandler<NakDataEventArgs> OnNak;

        public event EventHandler<IdnDataEventArgs> OnIdn;
        public event EventHandler<EscDataEventArgs> OnEsc;

        /// <summary>
        /// Sets the payload mask. Once sharedKey exists, the argument is ignored and the mask is
        /// built from sharedKey. Before that, the argument is copied in only if it holds at least
        /// _mask.Length bytes; a shorter array leaves the current mask as it was.
        /// </summary>
        public void SetMask(Byte[] mask)
        {
            if (sharedKey != null)
            {
                // Only the first _mask.Length bytes of the built buffer are kept.
                var buffer = SocketScreenBuilder.Build(sharedKey);
                Array.Copy(buffer, _mask, _mask.Length);

                if (debugKeyInfrastructure)
                {
                    string sKey = "MASK : ";
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        sKey += buffer[i].ToString("x2");
                    }
                }
            }
            else
            {
                //Check it out buffer size is bigger than _mask buffer size
                if (mask.Length < _mask.Length) return;
                // Copies exactly _mask.Length bytes; any extra bytes in a longer argument are
                // ignored.
                Array.Copy(mask, _mask, _mask.Length);
            }
        }

        /// <summary>
        /// True once the id sent in SendIdn equals the id last received. Starting values of 0 and
        /// 255 keep it false until then.
        /// </summary>
        public bool IsPaired
        {
            get
            {
                return (_received_idn == _sent_idn);
            }
        }

        public Int64 LastSentIdn
        {
            get
            {
                return _sent_idn;
            }
        }

        public Int64 LastReceivedIdn
        {
            get
            {
                return _received_idn;
            }
        }


        public bool Connected
        {
            get
            {
                if (this.SocketState == EnumSocketState.StateConnected) return true;

                return false;
            }
        }

        public bool IsUseSSL
        {
            get
            {
                return this.UseSsl;
            }
        }


        /// <summary>
        /// Lowercase hex of the last received connection id, zero-padded to at least ten digits;
        /// for example, the initial value 255 gives "00000000ff".
        /// </summary>
        public override String LocalId
        {
            get
            {
                return _received_idn.ToString("x10");
            }
        }

        // The one-argument form sends on channel 0, numbered and masked like every other channel.
        public override void SendData(Byte[] transmitedData)
        {
            // The current DummySeqNum becomes the packet number and the counter then advances.
            // Control frames draw from the same counter, so successive data packets sent this way
            // may skip numbers.
            SendData(transmitedData, DummySeqNum++, 0);
        }



        /// <summary>
        /// Builds one data frame and queues it: SYN DLE SOH, a four-byte header, DLE STX, the
        /// payload with each DLE doubled, then DLE ETX. The whole build runs under the
        /// _TransmitedData lock that SendingData also takes to dequeue, so a frame is never read
        /// half-built.
        /// </summary>
        public void SendData(Byte[] transmitedData, Int16 packetNumber, Int16 dataType)
        {
            lock (_TransmitedData)
            {
                // Masks the payload for channel dataType in place before framing. The caller's
                // array is changed by this, so it must not be reused expecting the original bytes.
                PutMasker(transmitedData, dataType);

                _tx_data.Clear();
                _tx_data.PutByte(0x16); // SYN 
                _tx_data.PutByte(0x10); // DLE 
                _tx_data.PutByte(0x01); // SOH
                // Header is packetNumber then dataType, each low byte first. For example,
                // packetNumber 0x0102 and dataType 3 give header bytes 02 01 03 00, and the
                // receiver reads dataType back from header bytes 2 and 3.
                _tx_data.PutByteDle((byte)(packetNumber & 0xff));
                _tx_data.PutByteDle((byte)((packetNumber >> 8) & 0xff));
                _tx_data.PutByteDle((byte)(dataType & 0xff));
                _tx_data.PutByteDle((byte)((dataType >> 8) & 0xff));
                _tx_data.PutByte(0x10);
                _tx_data.PutByte(0x02);
                // Doubles every DLE in the payload so the receiver never mistakes payload for a
                // frame marker. For example, payload 41 10 42 goes out as 41 10 10 42, and the
                // parser's eDleStx state collapses the pair back to one 10.
                for (int i = 0; i < transmitedData.Length; i++)
                {
                    if (transmitedData[i] == 0x10)
                        _tx_data.PutByte(0x10);
                    _tx_data.PutByte(transmitedData[i]);
                }

                _tx_data.PutByte(0x10);
                _tx_data.PutByte(0x03);

                // Queued under packetNumber; SendingData writes it later from its own pass.
                _TransmitedData.Add(_tx_data.GetByteStream(), packetNumber);
            }
        }

        public void SendAck(Byte[] ackData)
        {
        }

        /// <summary>
        /// Builds SYN DLE NAK, the DLE-stuffed payload, then DLE ETX. Channel -1 makes PutMasker
        /// return at once, so NAK bodies travel unmasked, matching the receive side, which also
        /// unmasks NAKs with -1.
        /// </summary>
        public void SendNak(Byte[] nakData)
        {
            lock (TransmitedControl)
            {
                PutMasker(nakData, -1);
                _tx_control.Clear();
                _tx_control.PutByte(0x16);
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x015);

                for (int i = 0; i < nakData.Length; i++)
                {
                    if (nakData[i] == 0x10)
                        _tx_control.PutByte(0x10);
                    _tx_control.PutByte(nakData[i]);
                }
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x03);

                // Control frames are keyed by DummySeqNum, which also advances the data packet
                // counter.
                TransmitedControl.Add(_tx_control.GetByteStream(), DummySeqNum++);
            }
        }

        /// <summary>
        /// Backed by an Int64 read and written through Interlocked, so the flag is seen
        /// consistently across the timer, I/O and caller threads, even where 64-bit reads are not
        /// atomic.
        /// </summary>
        public bool TraceStatus
        {
            get
            {
                return (Interlocked.Read(ref _trace) == 1);
            }

            set
            {
                Interlocked.Exchange(ref _trace, (value == true) ? 1 : 0);
            }
        }

        /// <summary>
        /// Builds SYN DLE BEL, then the connection id, 128 bytes of public key, the 16 channel
        /// status bytes and optional auth data, closed by DLE ETX. Recording connectionId as
        /// _sent_idn at the end feeds IsPaired.
        /// </summary>
        public void SendIdn(Int64 connectionId, Byte[] authData)
        {


            lock (TransmitedControl)
            {
                _tx_control.Clear();
                _tx_control.PutByte(0x16);
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x07);
                // The connection id goes first as a 64-bit value written with PutInt64Dle.
                _tx_control.PutInt64Dle(connectionId);

                String debugKey = "DH SEND Key : ";
                // When the key is longer than 128 bytes, this whole block is skipped and no key
                // bytes are written.
                if (keyExchanged.Length <= 128)
                {
                    // A public key with leading zero bytes comes out shorter; pad it to its 128 bytes.
                    for (int i = keyExchanged.Length; i < 128; i++)
                        _tx_control.PutByteDle(0);
                    for (int i = 0; i < keyExchanged.Length; i++)
                    {
                        _tx_control.PutByteDle(keyExchanged[i]);
                        if (debugKeyInfrastructure)
                            debugKey += (keyExchanged[i].ToString("x2"));
                    }
                }

                debugKey += " CHANNELSTATUS ";

                // All sixteen status bytes are sent every time, so the key and status blocks
                // together take a fixed 144 bytes before any auth data.
                for (int i = 0; i < channelStatusSent.Length; i++)
                {
                    _tx_control.PutByteDle(channelStatusSent[i]);
                    if (debugKeyInfrastructure)
                        debugKey += (channelStatusSent[i].ToString("x2"));
                }

                debugKey += " AUTHDATA ";
                // Auth data is appended only when it holds at least 16 bytes. Null or shorter
                // input sends an IDN without it, and the challenge check on the server then
                // compares against whatever follows.
                if (authData != null && authData.Length >= 16)
                {
                    for (int i = 0; i < authData.Length; i++)
                    {
                        _tx_control.PutByteDle(authData[i]);
                        if (debugKeyInfrastructure)
                            debugKey += (authData[i].ToString("x2"));
                    }
                }

                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x03);
                TransmitedControl.Add(_tx_control.GetByteStream(), DummySeqNum++);
                // Set inside the lock after queuing, so IsPaired reflects the id most recently
                // handed to the writer.
                _sent_idn = connectionId;
            }
        }


        /// <summary>
        /// Builds SYN DLE ESC with five 16-bit words from newIpData, then DLE ETX. The array needs
        /// at least five entries, or indexing throws before anything is queued.
        /// </summary>
        public void SendRedirect(Int16[] newIpData)
        {
            lock (TransmitedControl)
            {
                _tx_control.Clear();
                _tx_control.PutByte(0x16);
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x1b);
                _tx_control.PutWordDle(newIpData[0]);
                _tx_control.PutWordDle(newIpData[1]);
                _tx_control.PutWordDle(newIpData[2]);
                _tx_control.PutWordDle(newIpData[3]);
                _tx_control.PutWordDle(newIpData[4]);
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x03);
                TransmitedControl.Add(_tx_control.GetByteStream(), DummySeqNum++);
            }
        }

        /// <summary>
        /// Heartbeat frame of just SYN DLE SYN with no ETX. The receiver recognises it in its eDle
        /// state and only resets its own SynPollCounter.
        /// </summary>
        public void SendSyn()
        {
            lock (TransmitedControl)
            {
                _tx_control.Clear();
                _tx_control.PutByte(0x16);
                _tx_control.PutByte(0x10);
                _tx_control.PutByte(0x16);
                TransmitedControl.Add(_tx_control.GetByteStream(), DummySeqNum++);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once per second. Each tick takes one off SynPollCounter.
        /// When the count reaches zero, the socket is disconnected if it is Connected or
        /// Authenticating, the counter is refilled, and this timer stops and disposes itself.
        /// Otherwise, while connected, a heartbeat is queued so the peer's counter keeps resetting.
        /// </summary>
        private void SynTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                /*********************************
                 * SynPollCounter check;
                 * SynPoll Counter will set oa timer base framework 
                 * -> If Socket get packet, set the SynPollCounter 10;
                 * ******************/
                if (Interlocked.Read(ref SynPollCounter) > 0)
                {
                    Interlocked.Decrement(ref SynPollCounter);
                    var synPollCounter = Interlocked.Read(ref SynPollCounter);
                }

                // For example, from the reset value of 10, ten ticks with no incoming traffic
                // bring the count to 0 and trigger the disconnect.
                if (Interlocked.Read(ref SynPollCounter) <= 0)
                {
                    if (SocketState == EnumSocketState.StateConnected || SocketState == EnumSocketState.StateAuthenticating)
                    {
                        /*********************************
                         * Disconnectect From  main Timer
                        * In Authenticating state is ondisconnect()  => STATE = DISCONNECT Because It's not locke State Mechanism
                        * Counter comand pending queue and ondisconnect() unlocked and the STATE = DISCONNECT
                        * Timer -> STATE(DISCONNECT) So DISCONNECT SUCCEED, THEN STATE = DISCONNECTED
                        * *********************************/
                        Disconnect();
                    }

                    // Refilled before stopping, so the next timer that Process creates starts with
                    // a full count.
                    Interlocked.Exchange(ref SynPollCounter, ConstSynPollCounter);
                    SynTimer.Stop();
                    SynTimer.Dispose();
                }

                // The heartbeat is queued even on the tick that stopped the timer, as long as the
                // connection state still reads Connected.
                if(ConnectionState == EnumSocketState.StateConnected)
                {
                    SendSyn();
                }
            }
            catch (Exception ex)
            {
                // Timer errors never propagate. They are printed in red and appended to
                // SecureMultiSocket.err in the working directory.
                System.Console.ForegroundColor = ConsoleColor.Red;
                System.Console.WriteLine("ERROR at AppSocket SynTimer : " + ex.Message);
                System.Console.ResetColor();
                System.IO.File.AppendAllText("SecureMultiSocket.err", "ERROR at AppSocket SynTimer : " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// One pass of the socket's state machine, meant to be called repeatedly. It first makes
        /// sure a heartbeat timer runs while Connected or Authenticating, then takes at most one
        /// queued signal and hands it to the handler for the current state.
        /// </summary>
        public override void Process()
        {
            if ((SocketState == EnumSocketState.StateConnected 
                || SocketState == EnumSocketState.StateAuthenticating) 
                && (SynTimer == null || SynTimer.Enabled == false))
            {
                // A stopped timer reports Enabled as false, so after a timeout or disconnect a new
                // timer is created here rather than the disposed one being restarted.
                SynTimer = new System.Timers.Timer(1000);
                SynTimer.Elapsed += SynTimer_Elapsed;
                SynTimer.Enabled = true;
                SynTimer.Start();
            }


            // Only one signal is consumed per pass; any others wait for later calls.
            EnumSocketSignal newSignal = EnumSocketSignal.SignalNone;
            if (QueSignal.Count > 0)
                newSignal = QueSignal.Dequeue();

            // Any exception from a state handler is swallowed, so the next Process call simply
            // tries again.
            try
            {
                switch (SocketState)
                {
                    case EnumSocketState.StateDisconnected:
                        StateDisconnected(newSignal);
                        break;
                    case EnumSocketState.StateConnecting:
                        StateConnecting(newSignal);
                        break;
                    case EnumSocketState.StateAuthenticating:
                        StateAuthenticating(newSignal);
                        break;

                    case EnumSocketState.StateConnected:
                        StateConnected(newSignal);
                        break;
                    case EnumSocketState.StateDisconnecting:
                        StateDisconnecting(newSignal);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extends the base server handshake. It picks a fresh connection id, derives a 16-byte
        /// challenge from the local public key, sends both in an IDN, moves to Authenticating and
        /// shortens the liveness counter. It returns false, with nothing sent, if the base
        /// handshake fails.
        /// </summary>
        public override bool AuthenticateAsServer()
        {
            if (base.AuthenticateAsServer() == true)
            {
                // The current local time in DateTime.ToBinary form becomes this connection's id.
                // It is stored as _received_idn and also sent, so the peer can echo it.
                _received_idn = DateTime.Now.ToBinary();

                List<byte> resultBytes = new List<byte>();
                // Takes every seventh key byte, indices 0, 7, ..., 105. The public key therefore
                // needs at least 106 bytes, or indexing throws.
                for ( int i = 0; i < 16; i++ )
                    resultBytes.Add(keyExchanged[i * 7]);

                serverAuthChallenge = resultBytes.ToArray();

                // The challenge travels as IDN auth data, and since it is 16 bytes it passes
                // SendIdn's length check.
                SendIdn(_received_idn, serverAuthChallenge);

                // From here, InvokeOnIdn checks the peer's reply against serverAuthChallenge, and
                // SynPollCounter set to 2 leaves about two timer ticks for the peer to answer.
                ExitState(EnumSocketState.StateAuthenticating);

                // set offset time of server
                SynPollCounter = 2;
                return true;
            }
            return false;
        }



        /// <summary>
        /// Rate gate for SendingData. Once more than 10 ms have passed since the window opened, a
        /// new window starts and the byte count resets. It returns false while more than 4096 bytes
        /// have been written in the current window. For example, 5000 bytes written 3 ms ago block
        /// sending until the 10 ms have elapsed.
        /// </summary>
        private bool isSendTenMiliSecond()
        {
            TimeSpan tsRun = DateTime.Now - lastSend;

            if (tsRun > tsTenMiliSecond)
            {
                lastSend = DateTime.Now;
                sendBytes = 0;
            }

            if (sendBytes > 4096)
                return false;

            return true;
        }

        /// <summary>
        /// Adds to the 10 ms window count that isSendTenMiliSecond tests.
        /// </summary>
        private void counterSendSizeTenMiliSecond(int size)
        {
            sendBytes += size;
        }

        /// <summary>
        /// Running per-second totals. They feed nothing inside this class and are reset by
        /// clearCounterTotal.
        /// </summary>
        private void counterTotalSendSize(int size)
        {
            totalSentBytes += size;
        }

        private void counterTotalReceivedSize(int size)
        {
            totalReceivedBytes += size;
        }

        /// <summary>
        /// Zeroes both per-second totals once more than a second has passed since the last reset.
        /// It is called after each Connected pass, so the totals cover roughly one second of
        /// traffic.
        /// </summary>
        private void clearCounterTotal()
        {

            TimeSpan tsCounter = DateTime.Now - lastCounter;

            if (tsCounter > tsSecond)
            {
                lastCounter = DateTime.Now;
                totalReceivedBytes = 0;
                totalSentBytes = 0;
            }
        }

        /// <summary>
        /// Writes queued frames to the stream: all control frames first, then all data frames.
        /// Control bytes are batched into larger writes; data frames are written one at a time,
        /// with the lock held only while taking each frame off the queue. The rate gate is tested
        /// only on entry, so one call writes everything that is queued.
        /// </summary>
        protected override void SendingData()
        {
            if (AllStream == null) return;

            // Skipping here leaves both queues intact for the next pass.
            if (isSendTenMiliSecond() == false)
                return;

            // Control bytes go out in one write once 512 or more have built up, or when the queue
            // is empty.
            var tmpSize = gTxBuffMax;
            
            /*********************************
             * TransmiteDataControl list process
            * *******************************/

            lock (TransmitedControl)
            {
                var writeAllDataBuffer = new List<byte>();
                // The TransmitedControl lock is held for the whole drain, so SendNak, SendIdn,
                // SendRedirect and SendSyn block until the writes finish.
                while (TransmitedControl.Count > 0)
                {
                    try
                    {
                        var control_data = TransmitedControl[0].GetDataBytes();

                        writeAllDataBuffer.AddRange(control_data);
                        TransmitedControl.RemoveAt(0);

                        // For example, three queued control frames of 200 bytes each are written
                        // as one 600-byte write once the third is added, since the total then
                        // passes 512 and the queue is empty.
                        if (writeAllDataBuffer.Count >= tmpSize || TransmitedControl.Count <= 0)
                        {
                            control_data = writeAllDataBuffer.ToArray();
                            /********************************************
                             * Send Data with locking TransmiteData 
                             * ******************************************/
                            AllStream.Write(control_data, 0, control_data.Length);

                            counterSendSizeTenMiliSecond(control_data.Length);
                            counterTotalSendSize(control_data.Length);
                            
                            if (TraceStatus)
                            {
                                String szPrint = "";
                                       
                                for (int i = 0; i < control_data.Length; i++)
                                {
                                    szPrint += control_data[i].ToString("x02") + " ";
                                }
                                Trace.Unindent();
                            }
                            
                            writeAllDataBuffer.Clear();
                        }
                       
                    }
                    catch
                    {
                        // On a write failure the batch is discarded and draining stops. Frames
                        // already removed from the list are not re-queued.
                        writeAllDataBuffer.Clear();
                        break;
                    }
                }
            }

            /********************
             * TransmitedData list process
             * **********/
            var trasnmitCnt = 0;
            // The count is taken under the lock and refreshed after each removal, so frames
            // SendData adds during the loop are picked up in the same call.
            lock (_TransmitedData)
                trasnmitCnt = _TransmitedData.Count;

            while (trasnmitCnt > 0)
            {
                try
                {
                    byte[] data = null;
                    // Only the dequeue is locked, so SendData can keep queuing while the network
                    // write runs.
                    lock (_TransmitedData)
                    {
                        data = _TransmitedData[0].GetDataBytes();
                        _TransmitedData.RemoveAt(0);
                        trasnmitCnt = _TransmitedData.Count;
                    }

                    // Each data frame is written separately, without batching.
                    if(data != null)
                        AllStream.Write(data, 0, data.Length);

                    counterSendSizeTenMiliSecond(data.Length);
                    counterTotalSendSize(data.Length);

                    if (TraceStatus)
                    {
                        String szPrint = "";
                        for (int i = 0; i < data.Length; i++)
                        {
                            if (data[i] > 32)
                                szPrint += ((char)(data[i])).ToString() + " ";
                            else
                                szPrint += data[i].ToString("x02") + " ";
                        }
                        Trace.Unindent();
                    }

                }
                catch 
                { 
                    // Any failure ends the call. Frames still in the list stay queued for the next
                    // pass.
                    return; 
                }
            }
        }

        /// <summary>
        /// Reads whatever is available without blocking and feeds it to the frame parser.
        /// Availability is checked per stream type first, because Read would otherwise wait for
        /// data. Any bytes received reset the liveness counter, even if they do not complete a
        /// frame.
        /// </summary>
        protected override void ReceivingData()
        {
            if (AllStream == null) return;

            ReceivedDataAvailable = false;

            // A seekable stream counts as readable whenever it is non-empty.
            if (AllStream.CanSeek == true) // file stream
            {
                ReceivedDataAvailable = AllStream.Length > 0;
            }
            else if (AllStream is NetworkStream)
            {
                NetworkStream nwStream = (NetworkStream)AllStream;
                ReceivedDataAvailable = nwStream.DataAvailable;
            }
            else if (AllStream is SslStream)
            {
                // SslStream has no DataAvailable, so the underlying TcpClient's network stream is
                // asked instead. Any other stream type is not read at all.
                NetworkStream nwStream = TheSocket.GetStream();
                ReceivedDataAvailable = nwStream.DataAvailable;
            }
            else
                return;

            if (ReceivedDataAvailable == true)
            {
                ReceivedDataCount = 0;
                try
                {
                    // Every read error is swallowed and leaves ReceivedDataCount at 0, so a failed
                    // read is handled just like an empty one.
                    ReceivedDataCount = AllStream.Read(ReceivedData, 0, ConstReceivedBufferSize);
                }
                catch (System.ArgumentNullException)
                {
                }
                catch (System.ArgumentOutOfRangeException)
                {
                }
                catch (System.ArgumentException)
                {
                }
                catch (System.IO.IOException)
                {
                }
                catch (System.NotSupportedException)
                {
                }
                catch (System.ObjectDisposedException)
                {
                }
                catch (Exception)
                {
                }

                // Zero bytes means nothing to parse and leaves the liveness counter alone.
                if (ReceivedDataCount > 0)
                {
                    if (TraceStatus)
                    {
                        String szPrint = "";
                        for (int i = 0; i < ReceivedDataCount; i++)
                        {
                            szPrint += ReceivedData[i].ToString("x02") + " ";
                        }
                        Trace.Unindent();
                    }

                    /***************************************************
                    * SynPoll Packet recved success set the SynPollCounter 10
                    * ************************************************/
                    SynPollCounter = ConstSynPollCounter;

                    counterTotalReceivedSize(ReceivedDataCount);
                    // process data in StateMachine
                    try
                    {
                        // Only the bytes actually read are parsed. Parser state carries over, so a
                        // frame cut across reads continues on the next call.
                        ProcessStream(ReceivedData, 0, ReceivedDataCount);
                    }
                    catch { }
                }
            }
        }



        /// <summary>
        /// Every transition of the receive parser goes through here.
        /// </summary>
        void exit_framestate(ParsingState Newstate)
        {
            _rx_state = Newstate;
        }

        /// <summary>
        /// Sets up per-socket state. It creates a new Diffie-Hellman key pair, the empty receive
        /// and send frame builders, the control queue, and a cleared mask. The parser starts idle,
        /// waiting for SYN.
        /// </summary>
        void InitializePrivates()
        {
            dfKeyExchange = new DiffieHellmanManaged();
            // The public value is created once here. Reconnects in StateDisconnected clear
            // sharedKey but keep this key pair.
            keyExchanged = dfKeyExchange.CreateKeyExchange();

            _rx_header = new BinaryFrame();
            _rx_data = new BinaryFrame();
            _rx_ack = new BinaryFrame();
            _rx_nak = new BinaryFrame();
            _rx_idn = new BinaryFrame();
            _rx_esc = new BinaryFrame();

            _rx_state = ParsingState.eIdle;

            _tx_data = new BinaryFrame();
            _tx_control = new BinaryFrame();
            TransmitedControl = new SocketDataList();

            Array.Clear(_mask, 0, _mask.Length);
        }

        /// <summary>
        /// XORs the buffer in place with the mask, so applying it twice restores the original. A
        /// negative channel, or a channel whose received status byte is zero, leaves the data
        /// unchanged. The byte index j wraps at 256, so data byte i is XORed with _mask[i % 256].
        /// </summary>
        public void PutMasker(Byte[] data, int channel)
        {
            if (!masked) return;
            if (channel < 0) return;
            if (channelStatusRecv != null && channel < channelStatusRecv.Length)
            {
                if (channelStatusRecv[channel] == 0) return;
            }

            // As a byte, j returns to 0 after 255.
            byte j = 0;
            for (int i = 0; i < data.Length; ++i)
                data[i] ^= _mask[j++];
        }

        /// <summary>
        /// Same masking applied directly to a frame's underlying _stream, used on received bodies
        /// before they are handed to events.
        /// </summary>
        public void PutMasker(BinaryFrame data, int channel)
        {
            if (!masked) return;
            if (channel < 0) return;
            if (channelStatusRecv != null && channel < channelStatusRecv.Length)
            {
                if (channelStatusRecv[channel] == 0) return;
            }        
            byte j = 0;
            for (int i = 0; i < data._stream.Length; ++i)
                data._stream[i] ^= _mask[j++];
        }

        /// <summary>
        /// Renders bytes as lowercase two-digit hex separated by spaces, for example { 0x0A, 0xFF }
        /// becomes "0a ff ".
        /// </summary>
        String printDebugBytes(byte[] tobePrint)
        {
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            for (int i = 0; i < tobePrint.Length; i++)
            {
                strBld.Append(tobePrint[i].ToString("x2"));
                strBld.Append(" ");
            }
            return strBld.ToString();
        }

        /// <summary>
        /// Like the array form, but bytes from 32 to 127 print as their ASCII character, so 0x41
        /// appears as "A" and 0x0A as "0a".
        /// </summary>
        String printDebugBytes(Collection<Byte> tobePrint)
        {
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            for (int i = 0; i < tobePrint.Count; i++)
            {
                if (tobePrint[i] < 128 && tobePrint[i] >= 32)
                    strBld.Append((Char)tobePrint[i]);
                else
                    strBld.Append(tobePrint[i].ToString("x2"));
                strBld.Append(" ");
            }
            return strBld.ToString();
        }

        /// <summary>
        /// Refreshes the liveness counter before raising OnNewPacket, which handlers receive
        /// synchronously on the I/O thread.
        /// </summary>
        void InvokeOnNewPacket(AppDataEventArgs e)
        {
            /*********************************
             * for Test Disconnection by Counter
            * *******************************/
            SynPollCounter = ConstSynPollCounter;

            if (this.OnNewPacket != null)
                OnNewPacket(this, e);
        }

        /// <summary>
        /// Refreshes the liveness counter, then raises OnAck if anyone subscribed.
        /// </summary>
        void InvokeOnAck(AckDataEventArgs e)
        {
            /*********************************
             * for Test Disconnection by Counter
             * *******************************/
            SynPollCounter = ConstSynPollCounter;

            if (this.OnAck != null)
                OnAck(this, e);
        }


        /// <summary>
        /// Refreshes the liveness counter, then raises OnNak if anyone subscribed.
        /// </summary>
        void InvokeOnNak(NakDataEventArgs e)
        {
            /*********************************
             * for Test Disconnection by Counter
             * *******************************/
            SynPollCounter = ConstSynPollCounter;

            if (this.OnNak != null)
                OnNak(this, e);
        }

        /// <summary>
        /// Handles a complete IDN frame. It stores the peer's connection id and channel status,
        /// derives the shared secret once from the peer's public key, and on the server during
        /// authentication checks the echoed challenge. A match moves to Connected and raises OnIdn;
        /// a mismatch disconnects without raising it. Outside that case, OnIdn is raised directly.
        /// </summary>
        void InvokeOnIdn(IdnDataEventArgs e)
        {
            /*********************************
             * for Test Disconnection by Counter
             * *******************************/
            SynPollCounter = ConstSynPollCounter;

            _received_idn = e.IdnData;
            channelStatusRecv = e.ChannelStatus;

            // The shared secret is computed only for the first IDN that carries key data. Later
            // IDNs leave it unchanged until a reconnect clears it.
            if (e.KeyData != null && sharedKey == null)
            {
                sharedKey = dfKeyExchange.DecryptKeyExchange(e.KeyData);
            }

           // Only the server sets serverAuthChallenge, so a client always takes the else branch
           // and just raises OnIdn.
           if (this.SocketState == EnumSocketState.StateAuthenticating
               && serverAuthChallenge != null)
            {
                String serverChallenge = Encoding.UTF8.GetString(serverAuthChallenge);
                // When sharedKey was just derived, SetMask ignores this argument and builds the
                // mask from sharedKey. The argument is used only when no key data arrived.
                SetMask(SocketScreenBuilder.Build(e.IdnData));
                // Unmasks the echoed challenge in place as channel 0. If the peer's status byte
                // for channel 0 is zero, the bytes are compared as received.
                PutMasker(e.Authentication, 0);
                String inputChallenge = Encoding.UTF8.GetString(e.Authentication);

                // Both sides are decoded as UTF-8 and compared as strings, so the echoed bytes
                // must decode to the same text as the challenge.
                if (serverChallenge == inputChallenge)
                {
                    ExitState(EnumSocketState.StateConnected);

                    if (this.OnIdn != null)
                        OnIdn(this, e);
                }
                else
                {
                    this.Disconnect();
                }
            }
            else
            {
                // Clients and IDNs arriving outside authentication reach subscribers without any
                // challenge check.
                if (this.OnIdn != null)
                    OnIdn(this, e);
            }
        }

        /// <summary>
        /// A SYN heartbeat only refills the liveness counter. It raises no event.
        /// </summary>
        void InvokeOnSyn(EventArgs e)
        {
            Interlocked.Exchange(ref SynPollCounter, ConstSynPollCounter);
        }

        /// <summary>
        /// Unlike the other handlers, an ESC frame does not refill the liveness counter here. Only
        /// the raw byte count in ReceivingData does that.
        /// </summary>
        void InvokeOnEsc(EscDataEventArgs e)
        {
            if (this.OnEsc != null)
                OnEsc(this, e);
        }

        /// <summary>
        /// Recovers from a malformed frame by dropping every partial body and waiting for the next
        /// SYN. The bytes of the broken frame are lost without any event.
        /// </summary>
        void reset_state_machine_on_frm_err()
        {
            _rx_header.Clear();
            _rx_data.Clear();
            _rx_ack.Clear();
            _rx_nak.Clear();
            _rx_idn.Clear();
            _rx_esc.Clear();
            exit_framestate(ParsingState.eIdle);
        }


        /// <summary>
        /// Single-byte form of the receive state machine. It follows the same transitions as the
        /// array and slice forms below, so a change to the framing rules has to be made in all
        /// three.
        /// </summary>
        void ProcessStream(Byte dataByte)
        {
            switch (_rx_state)
            {
                // While idle, every byte other than SYN is discarded, which lets the parser
                // resynchronise after noise or a framing error.
                case ParsingState.eIdle:
                    if (dataByte == cSYN)
                    {
                        exit_framestate(ParsingState.eSyn);
                        _rx_header.Clear();
                        _rx_data.Clear();
                        _rx_ack.Clear();
                        _rx_nak.Clear();
                        _rx_esc.Clear();
                        _rx_idn.Clear();
                    }
                    break;

                // SYN must be followed directly by DLE, otherwise the parser falls back to idle.
                case ParsingState.eSyn:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDle);
                    else
                        exit_framestate(ParsingState.eIdle);
                    break;

                // The byte after SYN DLE picks the frame kind. An unknown byte drops back to idle
                // without an error reset.
                case ParsingState.eDle:
                    if (dataByte == cSOH)
                        exit_framestate(ParsingState.eSoh);
                    else if (dataByte == cSTX)
                        exit_framestate(ParsingState.eStx);
                    else if (dataByte == cACK)
                        exit_framestate(ParsingState.eAck);
                    else if (dataByte == cNAK)
                        exit_framestate(ParsingState.eNak);
                    else if (dataByte == cBEL)
                        exit_framestate(ParsingState.eIdn);
                    else if (dataByte == cESC)
                        exit_framestate(ParsingState.eEsc);
                    else if (dataByte == cSYN)
                    {
                        /************************************
                         * Syn packet settin counter 10
                         * LatestPacket time check
                         * ***********************************/
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnSyn(new EventArgs());
                    }
                    else
                        exit_framestate(ParsingState.eIdle);
                    break;

                // Header bytes collect until a DLE, which may start an escaped DLE, the payload
                // (STX) or the end of the frame (ETX).
                case ParsingState.eSoh:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleSoh);
                    else
                        _rx_header.PutByte(dataByte);
                    break;

                // DLE DLE is one literal header byte, DLE STX starts the payload, DLE ETX ends a
                // header-only frame, and anything else is a framing error.
                case ParsingState.eDleSoh:
                    if (dataByte == cDLE)
                    {
                        _rx_header.PutByte(cDLE);
                        exit_framestate(ParsingState.eSoh);
                    }
                    else if (dataByte == cSTX)
                        exit_framestate(ParsingState.eStx);
                    else if (dataByte == cETX)
                    {
                        // A header-only frame ends here. _rx_data is still empty from the SYN
                        // reset, so the event carries the header and no payload.
                        PutMasker(_rx_data, 0);
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;

                // Payload bytes collect until a DLE.
                case ParsingState.eStx:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleStx);
                    else
                        _rx_data.PutByte(dataByte);
                    break;

                // DLE DLE is one literal 0x10 in the payload, DLE ETX ends the frame, and anything
                // else resets the parser.
                case ParsingState.eDleStx:
                    if (dataByte == cDLE)
                    {
                        _rx_data.PutByte(cDLE);
                        exit_framestate(ParsingState.eStx);
                    }
                    else if (dataByte == cETX)
                    {
                        // With fewer than four header bytes there is no channel to read, and the
                        // payload is passed on without unmasking.
                        if (_rx_header._stream.Length >= 4)
                        {
                            var bt1 = _rx_header._stream[2];
                            var bt2 = _rx_header._stream[3];

                            // The channel is rebuilt low byte first from header bytes 2 and 3. For
                            // example, 03 00 gives 3, and 00 01 gives 256.
                            var dataType = bt1 + (bt2 << 8);
                            PutMasker(_rx_data, dataType);
                        }

                        exit_framestate(ParsingState.eIdle);
                        InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;

                // ACK, NAK, IDN and ESC bodies follow the same pattern: collect until DLE, where
                // DLE DLE is a literal byte, DLE ETX completes the frame, and anything else is an
                // error.
                case ParsingState.eAck:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleAck);
                    else
                        _rx_ack.PutByte(dataByte);
                    break;

                case ParsingState.eDleAck:
                    if (dataByte == cDLE)
                    {
                        _rx_ack.PutByte(cDLE);
                        exit_framestate(ParsingState.eAck);
                    }
                    else if (dataByte == cETX)
                    {
                        // Channel -1 makes this a no-op, so ACK bodies are delivered exactly as
                        // received.
                        PutMasker(_rx_ack, -1);
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnAck(new AckDataEventArgs(_rx_ack));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;
                case ParsingState.eNak:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleNak);
                    else
                        _rx_nak.PutByte(dataByte);
                    break;

                case ParsingState.eDleNak:
                    if (dataByte == cDLE)
                    {
                        _rx_nak.PutByte(cDLE);
                        exit_framestate(ParsingState.eNak);
                    }
                    else if (dataByte == cETX)
                    {
                        PutMasker(_rx_nak, -1);
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnNak(new NakDataEventArgs(_rx_nak));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;
                case ParsingState.eIdn:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleIdn);
                    else
                        _rx_idn.PutByte(dataByte);
                    break;

                case ParsingState.eDleIdn:
                    if (dataByte == cDLE)
                    {
                        _rx_idn.PutByte(cDLE);
                        exit_framestate(ParsingState.eIdn);
                    }
                    else if (dataByte == cETX)
                    {
                        // IDN bodies are not unmasked. They go to InvokeOnIdn as received.
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnIdn(new IdnDataEventArgs(_rx_idn));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;

                case ParsingState.eEsc:
                    if (dataByte == cDLE)
                        exit_framestate(ParsingState.eDleEsc);
                    else
                        _rx_esc.PutByte(dataByte);
                    break;

                case ParsingState.eDleEsc:
                    if (dataByte == cDLE)
                    {
                        _rx_esc.PutByte(cDLE);
                        exit_framestate(ParsingState.eEsc);
                    }
                    else if (dataByte == cETX)
                    {
                        // ESC (redirect) bodies are also delivered without unmasking.
                        exit_framestate(ParsingState.eIdle);
                        InvokeOnEsc(new EscDataEventArgs(_rx_esc));
                    }
                    else
                        reset_state_machine_on_frm_err();
                    break;
                // eEtx has no handling of its own and resets like an unknown state.
                case ParsingState.eEtx:
                default:
                    reset_state_machine_on_frm_err();
                    break;
            }
        }

        /// <summary>
        /// Whole-array form of the receive state machine. It runs the same transitions as the
        /// single-byte form over every byte of dataBytes, keeping _rx_state between calls.
        /// </summary>
        void ProcessStream(Byte[] dataBytes)
        {
            int i, byteCnt = dataBytes.Length;

            for (i = 0; i < byteCnt; i++)
            {
                byte dataByte = dataBytes[i];
                // The transitions here match the single-byte form and have to be kept in step with
                // it.
                switch (_rx_state)
                {
                    case ParsingState.eIdle:
                        if (dataByte == cSYN)
                        {
                            exit_framestate(ParsingState.eSyn);
                            _rx_header.Clear();
                            _rx_data.Clear();
                            _rx_ack.Clear();
                            _rx_nak.Clear();
                            _rx_esc.Clear();
                            _rx_idn.Clear();
                        }
                        break;

                    case ParsingState.eSyn:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDle);
                        else
                            exit_framestate(ParsingState.eIdle);
                        break;

                    case ParsingState.eDle:
                        if (dataByte == cSOH)
                            exit_framestate(ParsingState.eSoh);
                        else if (dataByte == cSTX)
                            exit_framestate(ParsingState.eStx);
                        else if (dataByte == cACK)
                            exit_framestate(ParsingState.eAck);
                        else if (dataByte == cNAK)
                            exit_framestate(ParsingState.eNak);
                        else if (dataByte == cBEL)
                            exit_framestate(ParsingState.eIdn);
                        else if (dataByte == cESC)
                            exit_framestate(ParsingState.eEsc);
                        else if (dataByte == cSYN)
                        {
                            /************************************
                            * Syn packet settin counter 10
                            * LatestPacket time check
                            * ***********************************/
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnSyn(new EventArgs());
                        }
                        else
                            exit_framestate(ParsingState.eIdle);

                        break;

                    case ParsingState.eSoh:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleSoh);
                        else
                            _rx_header.PutByte(dataByte);
                        break;

                    case ParsingState.eDleSoh:
                        if (dataByte == cDLE)
                        {
                            _rx_header.PutByte(cDLE);
                            exit_framestate(ParsingState.eSoh);
                        }
                        else if (dataByte == cSTX)
                            exit_framestate(ParsingState.eStx);
                        else if (dataByte == cETX)
                        {
                            // Header-only frame: the empty payload is masked as channel 0 and
                            // delivered with its header.
                            PutMasker(_rx_data, 0);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                        }
                        else 
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eStx:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleStx);
                        else
                            _rx_data.PutByte(dataByte);
                        break;

                    case ParsingState.eDleStx:
                        if (dataByte == cDLE)
                        {
                            _rx_data.PutByte(cDLE);
                            exit_framestate(ParsingState.eStx);
                        }
                        else if (dataByte == cETX)
                        {
                            // Fewer than four header bytes skips unmasking; otherwise header bytes
                            // 2 and 3 give the channel, low byte first.
                            if (_rx_header._stream.Length >= 4)
                            {
                                var bt1 = _rx_header._stream[2];
                                var bt2 = _rx_header._stream[3];

                                var dataType = bt1 + (bt2 << 8);
                                PutMasker(_rx_data, dataType);
                            }

                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                        }
                        else 
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eAck:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleAck);
                        else
                            _rx_ack.PutByte(dataByte);
                        break;

                    case ParsingState.eDleAck:
                        if (dataByte == cDLE)
                        {
                            _rx_ack.PutByte(cDLE);
                            exit_framestate(ParsingState.eAck);
                        }
                        else if (dataByte == cETX)
                        {
                            PutMasker(_rx_ack, -1);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnAck(new AckDataEventArgs(_rx_ack));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;
                    case ParsingState.eNak:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleNak);
                        else
                            _rx_nak.PutByte(dataByte);
                        break;

                    case ParsingState.eDleNak:
                        if (dataByte == cDLE)
                        {
                            _rx_nak.PutByte(cDLE);
                            exit_framestate(ParsingState.eNak);
                        }
                        else if (dataByte == cETX)
                        {
                            PutMasker(_rx_nak, -1);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNak(new NakDataEventArgs(_rx_nak));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;
                    case ParsingState.eIdn:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleIdn);
                        else
                            _rx_idn.PutByte(dataByte);
                        break;

                    case ParsingState.eDleIdn:
                        if (dataByte == cDLE)
                        {
                            _rx_idn.PutByte(cDLE);
                            exit_framestate(ParsingState.eIdn);
                        }
                        else if (dataByte == cETX)
                        {
                            exit_framestate(ParsingState.eIdle);
                            // The IDN frame is handed over unmasked; authentication and key
                            // handling happen in InvokeOnIdn.
                            InvokeOnIdn(new IdnDataEventArgs(_rx_idn));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eEsc:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleEsc);
                        else
                            _rx_esc.PutByte(dataByte);
                        break;

                    case ParsingState.eDleEsc:
                        if (dataByte == cDLE)
                        {
                            _rx_esc.PutByte(cDLE);
                            exit_framestate(ParsingState.eEsc);
                        }
                        else if (dataByte == cETX)
                        {
                            exit_framestate(ParsingState.eIdle);
                           InvokeOnEsc(new EscDataEventArgs(_rx_esc));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eEtx:
                    default:
                        reset_state_machine_on_frm_err();
                        break;
                }
            }
        }

        /// <summary>
        /// Slice form of the receive state machine, used by ReceivingData to parse only the count
        /// bytes read, starting at offset. It follows the same transitions as the other two forms.
        /// </summary>
        void ProcessStream(Byte[] dataBytes, int offset, int count)
        {
            int i;

            for (i = 0; i < count; i++)
            {
                // For example, with offset 0 and count 5, only ReceivedData[0] through
                // ReceivedData[4] are parsed; stale bytes further along the buffer are ignored.
                byte dataByte = dataBytes[i + offset];
                switch (_rx_state)
                {
                    case ParsingState.eIdle:
                        if (dataByte == cSYN)
                        {
                            exit_framestate(ParsingState.eSyn);
                            _rx_header.Clear();
                            _rx_data.Clear();
                            _rx_ack.Clear();
                            _rx_nak.Clear();
                            _rx_esc.Clear();
                            _rx_idn.Clear();
                        }
                        break;

                    case ParsingState.eSyn:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDle);
                        else
                            exit_framestate(ParsingState.eIdle);
                        break;

                    case ParsingState.eDle:
                        if (dataByte == cSOH)
                            exit_framestate(ParsingState.eSoh);
                        else if (dataByte == cSTX)
                            exit_framestate(ParsingState.eStx);
                        else if (dataByte == cACK)
                            exit_framestate(ParsingState.eAck);
                        else if (dataByte == cNAK)
                            exit_framestate(ParsingState.eNak);
                        else if (dataByte == cBEL)
                            exit_framestate(ParsingState.eIdn);
                        else if (dataByte == cESC)
                            exit_framestate(ParsingState.eEsc);
                        else if (dataByte == cSYN)
                        {
                            /************************************
                            * Syn packet settin counter 10
                            * LatestPacket time check
                            * ***********************************/
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnSyn(new EventArgs());
                        }
                        else
                            exit_framestate(ParsingState.eIdle);

                        break;

                    case ParsingState.eSoh:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleSoh);
                        else
                            _rx_header.PutByte(dataByte);
                        break;

                    case ParsingState.eDleSoh:
                        if (dataByte == cDLE)
                        {
                            _rx_header.PutByte(cDLE);
                            exit_framestate(ParsingState.eSoh);
                        }
                        else if (dataByte == cSTX)
                            exit_framestate(ParsingState.eStx);
                        else if (dataByte == cETX)
                        {
                            // Header-only frame: the empty payload is masked as channel 0 and
                            // delivered with its header.
                            PutMasker(_rx_data, 0);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                        }
                        else 
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eStx:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleStx);
                        else
                            _rx_data.PutByte(dataByte);
                        break;

                    case ParsingState.eDleStx:
                        if (dataByte == cDLE)
                        {
                            _rx_data.PutByte(cDLE);
                            exit_framestate(ParsingState.eStx);
                        }
                        else if (dataByte == cETX)
                        {
                            // dataType stays 0 when the header is short, but in that case
                            // PutMasker is not called, so the payload passes through unmasked.
                            int dataType = 0;
                            
                            if (_rx_header._stream.Length >= 4)
                            {
                                var bt1 = _rx_header._stream[2];
                                var bt2 = _rx_header._stream[3];

                                    dataType = bt1 + (bt2 << 8);
                                PutMasker(_rx_data, dataType);
                            }
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNewPacket(new AppDataEventArgs(_rx_header, _rx_data));
                        }
                        else 
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eAck:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleAck);
                        else
                            _rx_ack.PutByte(dataByte);
                        break;

                    case ParsingState.eDleAck:
                        if (dataByte == cDLE)
                        {
                            _rx_ack.PutByte(cDLE);
                            exit_framestate(ParsingState.eAck);
                        }
                        else if (dataByte == cETX)
                        {
                            // Channel -1 leaves ACK bodies unmasked, matching SendNak's use of -1
                            // on the control path.
                            PutMasker(_rx_ack, -1);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnAck(new AckDataEventArgs(_rx_ack));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eNak:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleNak);
                        else
                            _rx_nak.PutByte(dataByte);
                        break;

                    case ParsingState.eDleNak:
                        if (dataByte == cDLE)
                        {
                            _rx_nak.PutByte(cDLE);
                            exit_framestate(ParsingState.eNak);
                        }
                        else if (dataByte == cETX)
                        {
                            PutMasker(_rx_nak, -1);
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnNak(new NakDataEventArgs(_rx_nak));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eIdn:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleIdn);
                        else
                            _rx_idn.PutByte(dataByte);
                        break;

                    case ParsingState.eDleIdn:
                        if (dataByte == cDLE)
                        {
                            _rx_idn.PutByte(cDLE);
                            exit_framestate(ParsingState.eIdn);
                        }
                        else if (dataByte == cETX)
                        {
                            exit_framestate(ParsingState.eIdle);
                            // Raising the IDN event here may change SocketState or disconnect the
                            // socket, and parsing of the remaining bytes in this read continues
                            // afterwards.
                            InvokeOnIdn(new IdnDataEventArgs(_rx_idn));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eEsc:
                        if (dataByte == cDLE)
                            exit_framestate(ParsingState.eDleEsc);
                        else
                            _rx_esc.PutByte(dataByte);
                        break;

                    case ParsingState.eDleEsc:
                        if (dataByte == cDLE)
                        {
                            _rx_esc.PutByte(cDLE);
                            exit_framestate(ParsingState.eEsc);
                        }
                        else if (dataByte == cETX)
                        {
                            exit_framestate(ParsingState.eIdle);
                            InvokeOnEsc(new EscDataEventArgs(_rx_esc));
                        }
                        else
                            reset_state_machine_on_frm_err();
                        break;

                    case ParsingState.eEtx:
                    default:
                        reset_state_machine_on_frm_err();
                        break;
                }
            }
        }

        /// <summary>
        /// A connect request drops any shared secret from the previous connection, opens the socket
        /// and starts the liveness counter fresh. Other signals are ignored while disconnected.
        /// </summary>
        protected override void StateDisconnected(EnumSocketSignal signal)
        {
            if (signal == EnumSocketSignal.SignalConnect)
            {
                sharedKey = null;
                ConnectSocket();
                SynPollCounter = ConstSynPollCounter;
            }
        }

        /// <summary>
        /// A connected pass first checks the socket is alive, then writes queued frames, reads and
        /// parses input, and resets the per-second totals. A disconnect signal is acted on only
        /// after that pass's I/O, so queued frames get one last write attempt.
        /// </summary>
        protected override void StateConnected(EnumSocketSignal signal)
        {
            

            // Poll with SelectRead returns true both when data is waiting and when the peer has
            // closed the connection, so CheckConnection decides which case it is.
            if (TheSocket.Connected == false || TheSocket.Client.Poll(100, SelectMode.SelectRead))
            {
                // do ping
                if (CheckConnection() == false)
                {
                    // On a dead link the timer is also stopped, so no further heartbeats are
                    // queued for this connection.
                    DisconnectSocket();

                    if (SynTimer != null)
                    {
                        SynTimer.Stop();
                        SynTimer.Dispose();
                    }
                    return;
                }
            }

            // Sending comes before receiving, so frames queued by event handlers in the previous
            // pass go out first.
            SendingData();
            ReceivingData();

            clearCounterTotal();

            // The heartbeat timer is stopped along with the socket; Process will not create
            // another unless the state becomes Connected or Authenticating again.
            if (signal == EnumSocketSignal.SignalDisconnect)
            {
                DisconnectSocket();

                if (SynTimer != null)
                {
                    SynTimer.Stop();
                    SynTimer.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the base class's authentication step first, then keeps frames moving so the IDN
        /// exchange can finish. The liveness check here relies only on the socket's Connected flag,
        /// without Poll, and the per-second totals are not reset in this state.
        /// </summary>
        protected override void StateAuthenticating(EnumSocketSignal signal)
        {
            base.StateAuthenticating(signal);

            if (TheSocket.Connected == false)
            {
                // do ping
                if (CheckConnection() == false)
                {
                    DisconnectSocket();

                    if (SynTimer != null)
                    {
                        SynTimer.Stop();
                        SynTimer.Dispose();
                    }
                    return;
                }
            }

            // Frames must keep flowing while authenticating, because the challenge reply that
            // moves the socket to Connected arrives through this receive path.
            SendingData();
            ReceivingData();
        }
    }
}
