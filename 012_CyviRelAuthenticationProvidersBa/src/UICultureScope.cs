/*
 * Sets the current thread's UI culture for a while and puts back the earlier one on Dispose. A
 * using block therefore limits the change to that block.
 */
using System;
using System.Globalization;

namespace CyviRel.AuthenticationProviders.Basic
{
    /// <summary>
    /// Class to control temporary UI culture change using using construct.
    /// </summary>
    internal class UICultureScope : IDisposable
    {
        private CultureInfo PreviousCulture { get; set; }

        internal UICultureScope(string uiCulture)
        {
            this.PreviousCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            // GetCultureInfo throws for an unknown name, and the thread's culture is then left
            // unchanged.
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(uiCulture);
        }

        public void Dispose()
        {
            if (this.PreviousCulture != null)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = PreviousCulture;
            }
        }
    }
}
