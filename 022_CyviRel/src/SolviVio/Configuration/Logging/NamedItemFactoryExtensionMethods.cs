using SolviVio.Configuration.Logging.LayoutRenderers;
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging
{
	/// <summary>
	/// Contains extension methods for the <see cref="INamedItemFactory{TContext, TComparer}"/> type.
	/// </summary>
	internal static class NamedItemFactoryExtensionMethods
	{
		/// <summary>
		/// Gets the logger to use.
		/// </summary>
		private static ILogger Logger { get; } = LogManager.GetLogger(typeof(NamedItemFactoryExtensionMethods));

		/// <summary>
		/// Registers a layout renderer.
		/// </summary>
		/// <typeparam name="T">The type of layout renderer to register the definition for.</typeparam>
		/// <param name="factory">The layout renderer factory to configure.</param>
		/// <param name="vault">The vault to use.</param>
		public static INamedItemFactory<LayoutRenderer, Type> RegisterDefinition<T>(this INamedItemFactory<LayoutRenderer, Type> factory, MFilesAPI.Vault vault)
			where T : LayoutRenderer
		{
			// The generic overload only resolves the type; all checks and the vault initialisation
			// happen in the Type overload.
			Type type = typeof(T);
			return RegisterDefinition(factory, type, vault);
		}

		/// <summary>
		/// Registers multiple layout renderers. 
		/// </summary>
		/// <param name="factory">The layout renderer factory to configure.</param>
		/// <param name="vault">The vault to use.</param>
		/// <param name="types">The types to configure.</param>
		public static INamedItemFactory<LayoutRenderer, Type> RegisterDefinitions(this INamedItemFactory<LayoutRenderer, Type> factory, MFilesAPI.Vault vault, IEnumerable<Type> types)
		{
			// A null list is treated as nothing to register, and the factory is still returned so
			// calls can be chained.
			if (null == types)
				return factory;

			foreach (var type in types)
				RegisterDefinition(factory, type, vault);

			return factory;
		} 

		/// <summary>
		/// Registers a layout renderer.
		/// </summary>
		/// <param name="factory">The layout renderer factory to configure.</param>
		/// <param name="type">The layout renderer type to register the definition for.</param>
		/// <param name="vault">The vault to use.</param>
		public static INamedItemFactory<LayoutRenderer, Type> RegisterDefinition(this INamedItemFactory<LayoutRenderer, Type> factory, Type type, MFilesAPI.Vault vault)
		{
			if (null == factory)
				throw new ArgumentNullException(nameof(factory));

			// Types from the NLog assembly are skipped before any other check, so built-in
			// renderers are never re-registered under our names.
			if (type.Assembly == typeof(global::NLog.Logger).Assembly)
			{
				// This is a built-in layout renderer, not our type.
				return factory;
			}

			// A type that is not a LayoutRenderer is logged and skipped rather than thrown, so one
			// bad entry in a list does not stop the rest.
			if (false == typeof(LayoutRenderer).IsAssignableFrom(type))
			{
				Logger?.ErrorFormat(
					Exceptions.CyviRel_VaultApplication_Logging_TypeDoesNotDeriveFromLayoutRenderer,
					type.FullName);
				return factory;
			}

			// Only attributes declared directly on the type count, because inherit is false; the
			// first one supplies the name used in layouts.
			var attribute = (from a in type.GetCustomAttributes(typeof(LayoutRendererAttribute), false) where a != null select a)
				.Cast<LayoutRendererAttribute>()
				.FirstOrDefault();

			if (null == attribute)
			{
				Logger?.ErrorFormat(
					Exceptions.CyviRel_VaultApplication_Logging_TypeDoesNotHaveLayoutRendererAttribute,
					type.FullName);
				return factory;
			}

			// The definition is registered before initialisation, so it stays registered even if
			// initialisation below fails.
			factory.RegisterDefinition(attribute.Name, type);

			if (typeof(VaultLayoutRendererBase).IsAssignableFrom(type))
			{
				// Initialize the vault layout renderer
				try
				{
					// This instance is separate from any the factory later creates, so Initialize
					// must leave its result where other instances can reach it. It needs a public
					// parameterless constructor, and any failure lands in the catch below.
					var instance = type.Assembly.CreateInstance(type.FullName);
					// FlattenHierarchy lets a public Initialize declared on a base class be found;
					// if none exists, the call is skipped without error.
					var method = type.GetMethod("Initialize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
					method?.Invoke(instance, new object[] { vault });
				}
				catch (Exception e)
				{
					Logger?.ErrorFormat(
						e,
						Exceptions.CyviRel_VaultApplication_Logging_ExceptionInitializingVaultLayoutRenderer,
						type.FullName);
				}
			}

			return factory;
		}
	}
}
