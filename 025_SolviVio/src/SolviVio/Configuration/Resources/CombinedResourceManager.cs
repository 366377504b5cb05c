using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;

namespace SolviVio.Configuration.Resources
{
	/// <summary>
	/// A resource manager that combines multiple resource sources.
	/// </summary>
	public class CombinedResourceManager
		: ResourceManager
	{
		/// <summary>
		/// Constructor - combines multiple resource managers
		/// </summary>
		/// <param name="resourceManagers">The resources to combine.</param>
		public CombinedResourceManager(params ResourceManager[] resourceManagers)
			: this((resourceManagers).AsEnumerable())
		{
		}

        private Logging.ILogger Logger
		{
			get;
		} = Logging.LogManager.GetLogger(typeof(CombinedResourceManager));

		/// <summary>
		/// Constructor - combines multiple resource managers
		/// </summary>
		/// <param name="resourceManagers">The resources to combine.</param>
		public CombinedResourceManager(IEnumerable<ResourceManager> resourceManagers)

		{
			// A null collection or null entries are skipped, so an empty combined manager is
			// allowed and always returns null.
			if (resourceManagers != null)
			{
				foreach (ResourceManager resourceManager in resourceManagers)
				{
					if (resourceManager != null)
					{
						this.ResourceManagers.Add(resourceManager);
					}
				}
			}
		}

		/// <summary>
		/// The resource providers included in the combined resource manager.
		/// </summary>
		public List<ResourceManager> ResourceManagers
		{
			get;
		} = new List<ResourceManager>();

		/// <inheritdoc />
		public override string GetString(string name, CultureInfo culture)
		{
			// A null culture means the current UI culture, which is then passed to each source.
			culture = culture ?? CultureInfo.CurrentUICulture;

			// for each resource manager.
			foreach (var child in this.ResourceManagers)
			{
				if (child != null)
				{
					try
					{
						// The first source with a non-null value wins, so the order of
						// ResourceManagers sets the precedence.
						var result = child.GetString(name, culture);
						if (result != null)
						{
							return result;
						}
					}
					catch
					{
					}
				}
			}

			// Unlike the base class, a name found nowhere returns null instead of throwing, and
			// errors from individual sources are swallowed.
			return null;
		}

		/// <inheritdoc />
		public override string GetString(string name)
		{
			return this.GetString(name, null);
		}

		/// <inheritdoc />
		public override object GetObject(string name, CultureInfo culture)
		{
			culture = culture ?? CultureInfo.CurrentUICulture;

			// for each resource manager.
			foreach (var child in this.ResourceManagers)
			{
				if (child != null)
				{
					try
					{
						var result = child.GetObject(name, culture);
						if (result != null)
						{
							return result;
						}
					}
					catch
					{
					}
				}
			}

			// As with strings, the first non-null object wins and a failing source is skipped.
			return null;
		}

		/// <inheritdoc />
		public override object GetObject(string name)
		{
			return this.GetObject(name, null);
		}
	}
}
