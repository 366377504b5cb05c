using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;

namespace CyviRel.Aino.Helpers
{
    /// <summary>
    /// Offers the neutral cultures as the locales a preset question can be translated to.
    /// </summary>
    public class LocaleOptionsProvider : IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
        {
            return CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .Where(c => !string.IsNullOrEmpty(c.Name))
                .OrderBy(c => c.EnglishName)
                .Select(c => new ValueOption() { Label = c.EnglishName, Value = c.Name })
                .ToList();
        }
    }
}
