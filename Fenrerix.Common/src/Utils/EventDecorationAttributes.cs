/*
 * A plain property bag with no logic; every field is a string except MemoryBytes, an unsigned byte
 * count.
 */
namespace Fenrerix.Common.Utils
{
   /// <summary>
   /// Device and OS details that EventDecorator adds to every record.
   /// </summary>
   public class EventDecorationAttributes
   {
      public string Platform { get; set; }
      public string DeviceName { get; set; }
      public string DeviceSerialNo { get; set; }
      public string DeviceModel { get; set; }
      public string DeviceMake { get; set; }
      public string Processor { get; set; }
      public string SystemType { get; set; }
      public ulong MemoryBytes { get; set; }
      public string OSNameVersion { get; set; }
      public string OSVersion { get; set; }
      public string OSMajorVersion { get; set; }
      public string OSMinorVersion { get; set; }
   }
}
