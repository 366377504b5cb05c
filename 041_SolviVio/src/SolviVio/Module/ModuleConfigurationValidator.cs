using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using MFilesAPI;

namespace SolviVio.Module
{
	/// <summary>
	/// Validated modular vault applications.
	/// </summary>
	public class ModuleConfigurationValidator
		: MetadataStructureValidator, IModuleConfigurationValidation
	{
		/// <summary>
		/// Validates the vault application's configuration.
		/// </summary>
		/// <param name="vault">The vault from which to load structures for comparison.</param>
		/// <param name="modules">The modules for validation.</param>
		/// <param name="validationResult">Used for returning the related configuration file list.</param>
		public virtual void ValidateModules(Vault vault, List<IModule> modules, SolviVio.Configuration.ValidationResultBase validationResult)
		{
			// Require validation result type. Otherwise we can't return the results.
			var validationResultToFill = validationResult as SolviVio.Configuration.ValidationResultForValidation;
			// Only ValidationResultForValidation carries the summary list, so any other result
			// type, or null, is rejected before anything is cleared.
			if (null == validationResultToFill)
				throw new ArgumentException("", "validationResult");

			// Clear the log, the caller might have filled it.
			validationResultToFill.ClearLog();

			// First, search for all configurations directly related to this vault application.
			foreach (var module in modules)
			{
				// Create a summary module.
				SolviVio.Configuration.ValidationResultForValidation.SummaryModule summaryModule = new Configuration.ValidationResultForValidation.SummaryModule();
				summaryModule.ConfigKey = module.GetConfigKey();
				summaryModule.Name = module.GetModuleName();

				// An empty name falls back to the module's ToString. GetModuleName must not return
				// null, because Length is read directly.
				if (0 == summaryModule.Name.Length)
				{
					// Prevent showing a blank name.
					summaryModule.Name = module.ToString();
				}

				// Without a loaded configuration, a module that does not require one is reported
				// as enabled and valid. A module that requires one is reported as disabled,
				// invalid and having no configuration.
				if (null == module.Configuration)
				{
					// If there's none, it's fine, return success, module is disabled.
					if (false == module.ConfigurationRequired)
					{
						summaryModule.Enabled = true;
						summaryModule.Valid = true;
						summaryModule.NoConfig = false;
					}
					else
					{
						summaryModule.Enabled = false;
						summaryModule.Valid = false;
						summaryModule.NoConfig = true;
					}
				}
				else
				{
					// A non-empty ConfigurationId replaces the key from GetConfigKey in the
					// summary. A null or empty one keeps it.
					if (false == string.IsNullOrEmpty(module.Configuration.ConfigurationId))
					{
						// The configuration.ConfigurationID is authoritative.
						summaryModule.ConfigKey = module.Configuration.ConfigurationId;
					}
					
					// Sample the enabled setting.
					summaryModule.Enabled = module.Configuration.Enabled;

					// Validate the configuration.
					try
					{
						// Invoke real validation.
						module.ValidateConfiguration(vault, validationResult);
					}
					catch (Exception ex)
					{
						// Set this configuration as invalid, other configurations
						// might be OK.
						module.Configuration.SetValidity(false);

						// Oh dear!
						validationResult.ReportException(module.Configuration, ex);
					}

					// Check the summary module validity.
					summaryModule.Valid = module.Configuration.Valid();
				}

				// Add to the summary list.
				validationResultToFill.SearchResults.Summary.Add(summaryModule);
			}
		}
	}
}
