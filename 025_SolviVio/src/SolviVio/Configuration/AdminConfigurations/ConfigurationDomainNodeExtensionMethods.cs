/*
 * Tests a node's declared capability flags. IsCapable checks GetCapabilities with HasFlag.
 * AssertCapable turns a failed check into an InvalidProgramException that names the node and the
 * requested capabilities, and the manager calls it before each node operation.
 */
using SolviVio.Configuration.Domain;
using System;
using System.Linq;
using static SolviVio.Configuration.Domain.ConfigurationDomain;

namespace SolviVio.Configuration.AdminConfigurations
{
    public static class ConfigurationDomainNodeExtensionMethods
    {
        public static bool IsCapable(this IConfigurationDomainNode node, Capabilities capability)
        {
            // For a combined value, HasFlag is true only when every one of its bits is set.
            return node.GetCapabilities().HasFlag(capability);
        }

        public static void AssertCapable(this IConfigurationDomainNode node, Capabilities capability)
        {
            if (!node.IsCapable(capability))
            {
                // Lists the name of every enum member whose bits are all contained in the
                // requested value.
                var capNames = Enum.GetValues(typeof(Capabilities))
                    .Cast<Capabilities>()
                    .Distinct() // a capability with several names is listed once
                    .Where(c => capability.HasFlag(c))
                    .Select(c => Enum.GetName(typeof(Capabilities), c));

                var capString = string.Join(", ", capNames);

                throw new System.InvalidProgramException($"Configuration Domain '{node.GetID()}' does not support capabilities: {capString}");
            }
        }
    }
}
