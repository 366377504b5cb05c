/*
 * Defines the two directions in which configured domain mappings are read.
 */
using SIM = CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.AzureAD
{
    class Constants
    {
        public enum DOMAIN_MAPPING_TYPE
        {
            CYVIREL_TO_AAD = 0,
            AAD_TO_CYVIREL,
        }
    }
}
