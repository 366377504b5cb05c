// Stands in for the cloud LLM service as the AI assistant's chat tools meet it: the LLM stand-in
// calls the first tool it is offered with the user's message, and here that message is handed
// to the tool under the first parameter the tool's definition requires (the vault search tool
// asks for "text").
using System.Linq;
using System.Threading.Tasks;
using BackendServers.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServers.Llm
{
	public class ToolArgumentLlmServer : LlmServer
	{
		public ToolArgumentLlmServer(string apiKey) : base(apiKey)
		{
		}

		protected override async Task<StandInReply> HandleAsync(StandInRequest request)
		{
			var reply = await base.HandleAsync(request);
			if (request.Path != "/chat")
				return reply;
			var tools = request.Json["Tools"] as JArray;
			var body = JObject.Parse(reply.Body);
			foreach (var call in body.SelectTokens("Messages[*].ToolCalls[*]").Cast<JObject>())
			{
				var tool = tools?.FirstOrDefault(t => (string)t["Name"] == (string)call["Name"]);
				var parameters = tool?["ParametersJson"] != null ? JObject.Parse((string)tool["ParametersJson"]) : null;
				var name = (string)parameters?["required"]?.FirstOrDefault();
				if (name == null)
					continue;
				var arguments = JObject.Parse((string)call["ArgumentsJson"]);
				call["ArgumentsJson"] = new JObject { [name] = arguments.Properties().First().Value }.ToString(Formatting.None);
			}
			return new StandInReply(reply.Status, body.ToString(Formatting.None), reply.ContentType);
		}
	}
}
