using System.Text;

namespace Fenrerix.MacOS.HubClient
{
    /// <summary>
    /// Asks the hub to send its settings again after the UEM service rejected their HMAC. Framed like
    /// WFSetUpMessageResponse: an 8-byte length, a 4-byte message code, then the (empty) payload.
    /// </summary>
    public class HmacFailureRequest
    {
        public const int MessageType = 1502;

        public byte[] ToByteArray()
        {
            byte[] requestBytes = Encoding.UTF8.GetBytes(string.Empty);
            byte[] payload = new byte[12 + requestBytes.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(requestBytes.Length + 4L), 0, payload, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(MessageType), 0, payload, 8, 4);
            Buffer.BlockCopy(requestBytes, 0, payload, 12, requestBytes.Length);
            return payload;
        }
    }
}
