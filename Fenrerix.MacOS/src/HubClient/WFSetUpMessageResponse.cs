/*
 * Frames the hub settings as a binary configuration-update message made of an 8-byte length, a
 * 4-byte message type, and then the settings serialized as UTF-8 JSON.
 */
using Fenrerix.Common.HubClient;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Fenrerix.MacOS.HubClient
{
    public class WFSetUpMessageResponse
    {
        private readonly HubSettings hubSettings;

        public WFSetUpMessageResponse(HubSettings hubSettings)
        {
            this.hubSettings = hubSettings;
        }

        public byte[] ToByteArray()
        {
            byte[] responseBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(hubSettings));
            // The 12 covers the 8-byte length and the 4-byte type; for example, a 100-byte JSON
            // body gives a 112-byte array.
            int payloadLength = 12 + responseBytes.Length;
            byte[] payload = new byte[payloadLength];

            // The length field counts the type field plus the body (100 + 4 = 104). It is a long,
            // so it takes 8 bytes, and BitConverter writes it in the machine's byte order, as it
            // does the type.
            int offset = 0;
            // Total bytes to follow
            Buffer.BlockCopy(BitConverter.GetBytes(responseBytes.Length + 4L), 0, payload, offset, 8);
            offset += 8;
            Buffer.BlockCopy(BitConverter.GetBytes(HubClient.ConfigurationUpdateMessageType), 0, payload, offset, 4);
            offset += 4;
            Buffer.BlockCopy(responseBytes, 0, payload, offset, responseBytes.Length);
            return payload;
        }

    }
}
