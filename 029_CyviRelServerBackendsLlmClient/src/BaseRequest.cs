namespace CyviRel.ServerBackends.Llm.Client
{
    using System;

    using CyviRel.ServerBackends.Common;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>The abstract base for an LLM client protocol request object.</summary>
    public abstract class BaseRequest
    {
        /// <summary>Gets or sets a value indicating whether the response should be done privately.</summary>
        public bool Private { get; set; }

        /// <summary>Gets or sets a value indicating whether statistics about the request should be inclduded in the response.</summary>
        /// <remarks>These statistics include cost of generation, latency, etc.</remarks>
        public bool IncludeStats { get; set; }

        /// <summary>Gets or sets the ID of the user.</summary>
        public int UserId { get; set; }

        /// <summary>Gets or sets the culture of the user.</summary>
        public string UserCulture { get; set; }

        /// <summary>Gets or sets the Aino core version.</summary>
        public string AinoCoreVersion { get; set; }

        /// <summary>Gets or sets the Aino UI version.</summary>
        public string AinoUiVersion { get; set; }

        /// <summary>Gets or sets the user's timestamp.</summary>
        /// <remarks>Backends should use this timestamp instead of their own so that times are more consistent for users.</remarks>
        public DateTimeOffset UserTimestamp { get; set; }
    }
}
