using CyviRel.ServerBackends.Llm.Client.Chat;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.Aino.Chat
{
   /// <summary>
   /// Interface for a function tool implementation.
   /// </summary>
   public interface IChatToolImplementation
   {
      /// <summary>
      /// Gets the definition of the function tool.
      /// </summary>
      ChatToolDefinition Definition { get; }

      /// <summary>
      /// Invokes the function tool implementation.
      /// </summary>
      /// <param name="unvalidatedArgumentsJson">JSON string containing the arguments for the function tool.</param>
      /// <param name="chatResponseContext">Context for the chat response.</param>
      /// <param name="cancellationToken">Cancellation token.</param>
      /// <returns>Task that represents the asynchronous invocation.</returns>
      Task<string> InvokeAsync(string unvalidatedArgumentsJson, ChatResponseContext chatResponseContext, CancellationToken cancellationToken);
   }
}
