/*
 * Immutable usage snapshot: used amounts are decimals and limits are integers, all set once
 * through the constructor because the setters are private.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public class StatsResponse
    {
        public decimal VaultUsed { get; private set; }
        public decimal UserUsed { get; private set; }
        public long VaultMax { get; private set; }
        public int UserMax { get; private set; }
        
        /// <summary>
        /// Each argument maps to its property with no checks, so a used amount can exceed its
        /// maximum.
        /// </summary>
        public StatsResponse(decimal vaultUsed, decimal userUsed, long vaultMax, int userMax)
        {
            this.VaultUsed = vaultUsed;
            this.UserUsed = userUsed;
            this.VaultMax = vaultMax;
            this.UserMax = userMax;
        }
    }
}
