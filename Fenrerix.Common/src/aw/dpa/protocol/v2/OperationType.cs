/*
 * Protobuf enum of operation kinds in which each OriginalName attribute keeps the name used in the
 * proto definition, which Google.Protobuf relies on when formatting or parsing by name.
 */
using Google.Protobuf.Reflection;

namespace aw.dpa.protocol.v2
{
   public enum OperationType
   {
      /// <summary>
      /// Zero is the protobuf default, so an unset field reads as UnknownOperation.
      /// </summary>
      [OriginalName("UNKNOWN_OPERATION")]
      UnknownOperation = 0,

      [OriginalName("DEPRECATED_INSERT")]
      DeprecatedInsert = 1,

      [OriginalName("DEPRECATED_UPDATE")]
      DeprecatedUpdate = 2,

      [OriginalName("DELETE")]
      Delete = 3,

      [OriginalName("PATCH")]
      Patch = 4,

      [OriginalName("POST")]
      Post = 5,

      [OriginalName("PUT")]
      Put = 6,

      [OriginalName("INTEGRATION_AW_DEVICE_DELETE")]
      IntegrationAwDeviceDelete = 7,

      [OriginalName("TOUCH")]
      Touch = 8,

      [OriginalName("FULL_STATE")]
      FullState = 9,

      [OriginalName("DELETE_NOT_IN_LIST")]
      DeleteNotInList = 10,
   }
}
