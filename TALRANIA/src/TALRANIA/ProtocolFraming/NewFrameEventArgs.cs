using System;

namespace TALRANIA.ProtocolFraming
{
    /// <summary>
    /// A whole frame decoded by a framing state machine.
    /// </summary>
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(object data)
        {
            Data = data;
        }

        public object Data { get; }
    }
}
