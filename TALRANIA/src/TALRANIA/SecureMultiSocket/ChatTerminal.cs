using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using TALRANIA.SecureMultiSocket;

namespace TALRANIA.SecureMultiSocket {
    /// <summary>
    /// For User to use ISocket for Chatroom terminal chatting.
    /// </summary>
    /// <remarks>
    /// 1. Drag your control in for better visual presentation.
    /// 2. Tie this user control with an ISocket instance.
    /// 3. Notice that this control can not work independently
    /// 4. The supplied ISocket must be either ClientSocket or
    ///      ServerSocket instance.
    /// </remarks>
	public partial class ChatTerminal : UserControl {
		private ISocket				_sock		= null;
		public ChatTerminal() {
			InitializeComponent();
		}

        public ISocket Socket {
            get {
                return _sock;
            }
            set {
                _sock = value;
                // The value must not be null. Each assignment adds another handler.
                _sock.OnReceiveData += new EventHandler<ReceiveEventArgs>
                                        (_sock_OnRxData);
            }
        }

        public void InsertRcvData(byte[] data) {
            // Socket events arrive off the UI thread, so the call is marshalled to the control's
            // thread with Invoke, which blocks the caller until the text is appended.
            if (this.tbRcv.InvokeRequired == true) {
                InsertRcvDataCallback IRDCB = new InsertRcvDataCallback(InsertRcvData);
                this.Invoke(IRDCB, new object[] { data });
            } else {
                string tmpstr = Encoding.UTF8.GetString(data);
                // Each received chunk is shown on its own line.
                this.tbRcv.AppendText(tmpstr + "\r\n");
                this.tbRcv.ScrollToCaret();
            }
        }
        private void _sock_OnRxData(object sender, ReceiveEventArgs e) {
            byte[] buff = new byte[e.ReceivedData.Count];
            e.ReceivedData.CopyTo(buff,0);
            this.InsertRcvData(buff);
        }

        private void tbXmt_KeyPress(object sender, KeyPressEventArgs e) {
            // Only Enter sends. The typed text goes out with a trailing CRLF, and the box is then
            // cleared.
            if (e.KeyChar == (char)13) {
                this.tbXmt.Text += "\r\n";
                _sock.SendData(Encoding.UTF8.GetBytes(this.tbXmt.Text));
                this.tbXmt.Text = "";
            }
        }
	}
}
