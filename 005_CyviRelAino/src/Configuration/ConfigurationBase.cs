using System;
using System.Runtime.Serialization;

namespace SolviVio.Extensions.Configuration
{
    /// <summary>
    /// Base of an application's configuration class; it holds nothing of its own.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConfigurationBase
    {
    }
}
