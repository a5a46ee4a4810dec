using System;
using System.Text;

namespace TALRANIA.ProtocolFraming.RemoteTrading
{
    /// <summary>
    /// Frames of the RT and IQP channels: STX kind {US field} ETX, one byte a char (Latin-1).
    /// CreateFrame keeps no state; ProcessStream keeps a partial frame between calls.
    /// </summary>
    public class RemoteTradingFraming
    {
        public const char STX = '\x02', ETX = '\x03', US = '\x1F';

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        StringBuilder _field;
        RTData _frame;
        bool _kindRead;

        public event EventHandler<NewFrameEventArgs> OnNewFrame;

        public byte[] CreateFrame(RTData data, int n = 0)
        {
            StringBuilder frame = new StringBuilder().Append(STX).Append(data.Kind);
            foreach (string field in data.Fields)
                frame.Append(US).Append(field);
            return Latin1.GetBytes(frame.Append(ETX).ToString());
        }

        public void InitStateMachine()
        {
            _field = new StringBuilder();
        }

        /// <summary>
        /// Back to waiting for STX; a partial frame is dropped.
        /// </summary>
        public void ResetStateMachine()
        {
            _field.Clear();
            _frame = null;
        }

        public void ProcessStream(char c)
        {
            if (c == STX)
            {
                // A frame starts here, even in the middle of another.
                ResetStateMachine();
                _frame = new RTData();
                _kindRead = false;
            }
            else if (_frame == null)
            {
                // Outside a frame: dropped.
            }
            else if (c == US || c == ETX)
            {
                if (_kindRead)
                    _frame.Fields.Add(_field.ToString());
                else
                    _frame.Kind = _field.ToString();
                _kindRead = true;
                _field.Clear();
                if (c == ETX)
                {
                    RTData done = _frame;
                    _frame = null;
                    OnNewFrame?.Invoke(this, new NewFrameEventArgs(done));
                }
            }
            else
                _field.Append(c);
        }
    }
}
