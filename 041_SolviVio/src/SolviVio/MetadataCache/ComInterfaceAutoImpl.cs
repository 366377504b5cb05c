using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace SolviVio.MetadataCache
{
	/// <summary>
	/// Completes a wrapper class of a host API type. The wrapper keeps the wrapped object in a
	/// member of the host type and implements, under the host type's member names, what it
	/// wants to handle itself. The completed type answers every member of the host type: with
	/// the wrapper's member of that name and signature where it has one, else with the wrapped
	/// object's member. Until the wrapped object is set, the host type's own members answer.
	/// </summary>
	public static class ComInterfaceAutoImpl
	{
		private static readonly ConcurrentDictionary<Type, Type> completed = new ConcurrentDictionary<Type, Type>();
		private static readonly ConcurrentDictionary<Type, Func<object, object>> innerReaders = new ConcurrentDictionary<Type, Func<object, object>>();

		/// <summary>
		/// The wrapped object of a completed wrapper (the member that holds it may be private to the wrapper).
		/// </summary>
		public static object GetInner(object wrapper, Type wrapperType)
		{
			return innerReaders[wrapperType](wrapper);
		}
		private static readonly Lazy<ModuleBuilder> module = new Lazy<ModuleBuilder>(() =>
			AppDomain.CurrentDomain
				.DefineDynamicAssembly(new AssemblyName("SolviVio.CompletedTypes"), AssemblyBuilderAccess.Run)
				.DefineDynamicModule("SolviVio.CompletedTypes"));

		/// <summary>
		/// Creates an instance of the completed wrapper type.
		/// </summary>
		public static T GetInstanceOfCompletedType<T>() where T : class
		{
			return (T)Activator.CreateInstance(completed.GetOrAdd(typeof(T), Complete));
		}

		private static Type Complete(Type wrapperType)
		{
			const BindingFlags instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

			// The host type is the first base type from another assembly (the host API's).
			var hostType = wrapperType;
			while (hostType != null && hostType.Assembly == wrapperType.Assembly)
				hostType = hostType.BaseType;

			// The member that holds the wrapped object.
			FieldInfo innerField = null;
			MethodInfo innerGetter = null;
			for (var t = wrapperType; t != hostType && innerField == null && innerGetter == null; t = t.BaseType)
			{
				innerField = t.GetFields(instance | BindingFlags.DeclaredOnly).FirstOrDefault(f => hostType.IsAssignableFrom(f.FieldType));
				if (innerField == null)
					innerGetter = t.GetProperties(instance | BindingFlags.DeclaredOnly).FirstOrDefault(p => hostType.IsAssignableFrom(p.PropertyType))?.GetGetMethod(true);
			}

			if (innerField != null)
				innerReaders[wrapperType] = innerField.GetValue;
			else if (innerGetter != null)
				innerReaders[wrapperType] = o => innerGetter.Invoke(o, null);

			lock (module)
			{
				var type = module.Value.DefineType(wrapperType.Name + "Completed", TypeAttributes.Public | TypeAttributes.Class, wrapperType);
				type.DefineDefaultConstructor(MethodAttributes.Public);

				// Every overridable member of the host type.
				var hostMethods = hostType.GetMethods(instance)
					.Where(m => m.IsVirtual && !m.IsFinal && m.DeclaringType.Assembly == hostType.Assembly)
					.ToList();
				foreach (var hostMethod in hostMethods)
				{
					var parameters = hostMethod.GetParameters().Select(p => p.ParameterType).ToArray();
					var own = FindOwn(wrapperType, hostType, hostMethod, parameters);
					// A member the wrapper overrides needs nothing.
					var implementation = wrapperType.GetMethod(hostMethod.Name, instance, null, parameters, null);
					if (implementation != null && implementation.GetBaseDefinition() == hostMethod.GetBaseDefinition() && implementation.DeclaringType != hostMethod.DeclaringType && !implementation.IsAbstract)
						continue;
					Emit(type, wrapperType, hostType, hostMethod, parameters, own, innerField != null || innerGetter != null);
				}

				// Abstract members of the wrapper without a host counterpart.
				foreach (var abstractMethod in wrapperType.GetMethods(instance).Where(m => m.IsAbstract))
				{
					var parameters = abstractMethod.GetParameters().Select(p => p.ParameterType).ToArray();
					var target = hostType.GetMethod(abstractMethod.Name, instance, null, parameters, null);
					var method = type.DefineMethod(abstractMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, abstractMethod.ReturnType, parameters);
					var il = method.GetILGenerator();
					if (target != null && (innerField != null || innerGetter != null))
					{
						LoadInner(il, wrapperType, hostType);
						for (short i = 1; i <= parameters.Length; i++)
							il.Emit(OpCodes.Ldarg, i);
						il.Emit(OpCodes.Callvirt, target);
					}
					else
					{
						il.Emit(OpCodes.Ldstr, abstractMethod.Name + " is not available on this server.");
						il.Emit(OpCodes.Newobj, typeof(NotSupportedException).GetConstructor(new[] { typeof(string) }));
						il.Emit(OpCodes.Throw);
						continue;
					}
					il.Emit(OpCodes.Ret);
					type.DefineMethodOverride(method, abstractMethod);
				}
				return type.CreateType();
			}
		}

		/// <summary>
		/// The wrapper's own member with the host member's name and signature that hides it.
		/// </summary>
		private static MethodInfo FindOwn(Type wrapperType, Type hostType, MethodInfo hostMethod, Type[] parameters)
		{
			for (var t = wrapperType; t != hostType; t = t.BaseType)
			{
				var m = t.GetMethod(hostMethod.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, parameters, null);
				if (m != null && m.ReturnType == hostMethod.ReturnType && m.GetBaseDefinition().DeclaringType.Assembly != hostType.Assembly)
					return m;
			}
			return null;
		}

		private static void LoadInner(ILGenerator il, Type wrapperType, Type hostType)
		{
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldtoken, wrapperType);
			il.Emit(OpCodes.Call, typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle)));
			il.Emit(OpCodes.Call, typeof(ComInterfaceAutoImpl).GetMethod(nameof(GetInner)));
			il.Emit(OpCodes.Castclass, hostType);
		}

		/// <summary>
		/// Overrides the host member: the wrapper's own member, else the wrapped object's; the host
		/// type's own member while nothing is wrapped yet.
		/// </summary>
		private static void Emit(TypeBuilder type, Type wrapperType, Type hostType, MethodInfo hostMethod, Type[] parameters, MethodInfo own, bool hasInner)
		{
			var attributes = (hostMethod.Attributes & MethodAttributes.MemberAccessMask) | MethodAttributes.Virtual | MethodAttributes.HideBySig;
			var method = type.DefineMethod(hostMethod.DeclaringType.Name + "." + hostMethod.Name, attributes, hostMethod.ReturnType, parameters);
			var il = method.GetILGenerator();
			var useBase = il.DefineLabel();
			if (!hasInner)
			{
				il.Emit(OpCodes.Br, useBase);
			}
			else
			{
				LoadInner(il, wrapperType, hostType);
				il.Emit(OpCodes.Brfalse, useBase);
				if (own != null)
					il.Emit(OpCodes.Ldarg_0);
				else
					LoadInner(il, wrapperType, hostType);
				for (short i = 1; i <= parameters.Length; i++)
					il.Emit(OpCodes.Ldarg, i);
				il.Emit(OpCodes.Callvirt, own ?? hostMethod);
				il.Emit(OpCodes.Ret);
			}
			il.MarkLabel(useBase);
			if (hostMethod.IsAbstract)
			{
				il.Emit(OpCodes.Ldstr, hostMethod.Name + " is not available before the wrapped object is set.");
				il.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(new[] { typeof(string) }));
				il.Emit(OpCodes.Throw);
			}
			else
			{
				il.Emit(OpCodes.Ldarg_0);
				for (short i = 1; i <= parameters.Length; i++)
					il.Emit(OpCodes.Ldarg, i);
				il.Emit(OpCodes.Call, hostMethod);
				il.Emit(OpCodes.Ret);
			}
			type.DefineMethodOverride(method, hostMethod);
		}
	}
}
