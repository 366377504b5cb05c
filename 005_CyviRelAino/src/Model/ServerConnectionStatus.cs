using System;

namespace CyviRel.Aino.Model
{
   /// <summary>
   /// Represents the connection status of the AI server.
   /// </summary>
   [Serializable]
   public enum ServerConnectionStatus
   {
      /// <summary>
      /// Status not available.
      /// </summary>
      Unknown,

      /// <summary>
      /// The user is online and authenticated.
      /// </summary>
      Online,

      /// <summary>
      /// The user is offline.
      /// </summary>
      Offline,

      /// <summary>
      /// The user is online and not authenticated.
      /// </summary>
      OnlineNotAuthenticated
   }
}
