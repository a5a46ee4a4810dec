using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Common
{
    /// <summary>
    /// Takes the frames that a communication object receives.
    /// </summary>
    public interface IS21NetQueueData
    {
        void PushCommand(RTData data);
    }

    /// <summary>
    /// A communication object of a channel (RTCommunication).
    /// </summary>
    public interface IS21NetCommunication
    {
    }
}
