namespace Fenrerix.Common.OsQuery
{
   /// <summary>
   /// The bundled agent configuration (fenrerix.json); the send frequencies come from IntelligenceOptions.
   /// </summary>
   public class FenrerixConfig
   {
      public int SendFrequencyInSeconds { get; set; }

      public int FastSendFrequencyInSeconds { get; set; }
   }
}
