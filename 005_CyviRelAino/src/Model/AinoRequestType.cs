namespace CyviRel.Aino.Model
{
   /// <summary>
   /// Enumerates the request types.
   /// </summary>
   public enum AinoRequestType
   {
      /// <summary>
      /// Values are explicit, so existing numbers must not be reused or reordered.
      /// </summary>
      Summarize = 0,
      Translate = 1,
      Ask = 2,
      Extract = 3,
      Feedback = 4,
      Rank = 5,
      Chat = 6,
   }
}
