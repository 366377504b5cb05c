/*
 * Visual style of a command button. Default is the zero value.
 */
using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain
{
    public enum CommandButtonStyle
	{
		Default,
		Primary
	}
}
