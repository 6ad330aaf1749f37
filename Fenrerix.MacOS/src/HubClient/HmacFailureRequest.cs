namespace Fenrerix.MacOS.HubClient
{
    /// <summary>
    /// Asks the hub to send its settings again after the UEM service rejected their HMAC. Framed like
    /// WFSetUpMessageResponse: an 8-byte length, a 4-byte message code, then the payload, empty here.
    /// </summary>
    public class HmacFailureRequest
    {
        public const int MessageType = 1502;

        public byte[] ToByteArray()
        {
            return [.. BitConverter.GetBytes(4L), .. BitConverter.GetBytes(MessageType)];
        }
    }
}
