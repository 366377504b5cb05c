using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;

namespace SolviVio.MetadataCache
{
	/// <summary>
	/// Completes a wrapper class of a host API type: the wrapper implements the members it cares
	/// about and keeps the wrapped object in a member of the host type; every other member of the
	/// host type goes to the wrapped object.
	/// </summary>
	public static class ComInterfaceAutoImpl
	{
		private static readonly ProxyGenerator generator = new ProxyGenerator();

		/// <summary>
		/// Creates an instance of the completed wrapper type.
		/// </summary>
		public static T GetInstanceOfCompletedType<T>() where T : class
		{
			return (T)generator.CreateClassProxy(typeof(T), new Completer(typeof(T)));
		}

		private sealed class Completer : IInterceptor
		{
			private readonly Type wrapperType;
			private readonly Type hostType;
			private readonly MemberInfo inner;
			private readonly ConcurrentDictionary<MethodInfo, MethodInfo> redeclared = new ConcurrentDictionary<MethodInfo, MethodInfo>();

			public Completer(Type wrapperType)
			{
				this.wrapperType = wrapperType;
				// The host type is the first base type from the host API's assembly.
				this.hostType = wrapperType;
				while (this.hostType != null && this.hostType.Assembly == wrapperType.Assembly)
					this.hostType = this.hostType.BaseType;
				const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				for (var t = wrapperType; t != this.hostType && this.inner == null; t = t.BaseType)
				{
					this.inner = (MemberInfo)t.GetFields(all | BindingFlags.DeclaredOnly).FirstOrDefault(f => this.hostType.IsAssignableFrom(f.FieldType))
						?? t.GetProperties(all | BindingFlags.DeclaredOnly).FirstOrDefault(p => this.hostType.IsAssignableFrom(p.PropertyType));
				}
			}

			public void Intercept(IInvocation invocation)
			{
				var method = invocation.Method;
				// The wrapper's own members run as written.
				if (!method.DeclaringType.IsAssignableFrom(this.hostType))
				{
					invocation.Proceed();
					return;
				}

				// A member of the host type: the wrapper's own member of that name, else the wrapped object.
				var own = this.redeclared.GetOrAdd(method, m => this.FindRedeclared(m));
				if (own != null)
				{
					invocation.ReturnValue = own.Invoke(invocation.Proxy, invocation.Arguments);
					return;
				}
				var target = this.inner is FieldInfo f ? f.GetValue(invocation.Proxy) : ((PropertyInfo)this.inner)?.GetValue(invocation.Proxy);
				if (target == null || ReferenceEquals(target, invocation.Proxy))
				{
					invocation.Proceed();
					return;
				}
				try
				{
					invocation.ReturnValue = method.Invoke(target, invocation.Arguments);
				}
				catch (TargetInvocationException e) when (e.InnerException != null)
				{
					throw e.InnerException;
				}
			}

			private MethodInfo FindRedeclared(MethodInfo method)
			{
				var parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
				for (var t = this.wrapperType; t != this.hostType; t = t.BaseType)
				{
					var m = t.GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, parameters, null);
					if (m != null && m.GetBaseDefinition().DeclaringType != method.GetBaseDefinition().DeclaringType)
						return m;
				}
				return null;
			}
		}
	}
}
