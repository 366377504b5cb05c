using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using SolviVio;
using SolviVio.AppTasks;
using SolviVio.Common;

namespace CyviRel.Host.Outlook
{
	/// <summary>
	/// Makes the Outlook vault application (040) as this host runs it.
	/// </summary>
	public static class HostedOutlookApplication
	{
		/// <summary>
		/// The application as this host runs it. The framework's execution tracer rests on Windows
		/// event tracing, which this platform has not, so the application is made through a
		/// subclass of the same name that makes no tracer (as the sample application does). The
		/// subclass hands the framework the handler methods of the application class itself, as
		/// the framework finds them when the server loads that class, and it is made at run time
		/// so that it stands alone in its assembly (the framework checks every class there); it
		/// declares the application class's task queues again, and hands on its private task
		/// processors, where the framework looks for them.
		/// </summary>
		public static VaultApplicationBase Create()
		{
			var baseType = typeof( CyviRel.NewOutlook.VaultApplication.VaultApplication );
			var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly( new AssemblyName( "CyviRel.Host.OutlookApplication" ), AssemblyBuilderAccess.Run );
			var type = assembly.DefineDynamicModule( "OutlookApplication" ).DefineType( baseType.FullName, TypeAttributes.Public | TypeAttributes.Class, baseType );

			var tracer = baseType.GetMethod( "CreateExecutionTracer", BindingFlags.Instance | BindingFlags.NonPublic );
			var noTracer = type.DefineMethod( tracer.Name, MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, tracer.ReturnType, Type.EmptyTypes );
			var il = noTracer.GetILGenerator();
			il.Emit( OpCodes.Ldnull );
			il.Emit( OpCodes.Ret );
			type.DefineMethodOverride( noTracer, tracer );

			var lookup = typeof( MethodSource ).GetMethod( nameof( MethodSource.GetMethodsByAttribute ) );
			var handlers = type.DefineMethod( lookup.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig );
			var attribute = handlers.DefineGenericParameters( "T" )[ 0 ];
			attribute.SetBaseTypeConstraint( typeof( Attribute ) );
			handlers.SetReturnType( lookup.ReturnType );
			handlers.SetParameters( typeof( bool ) );
			il = handlers.GetILGenerator();
			il.Emit( OpCodes.Ldarg_1 );
			il.Emit( OpCodes.Call, typeof( HostedOutlookApplication ).GetMethod( nameof( ApplicationMethods ) ).MakeGenericMethod( attribute ) );
			il.Emit( OpCodes.Ret );
			type.DefineMethodOverride( handlers, lookup );

			// The task queues the application class declares, declared again on the subclass, where
			// the framework's task queue lookup reads them.
			foreach( var queue in baseType.GetFields( BindingFlags.Public | BindingFlags.Static ).Where( f => f.IsLiteral && f.IsDefined( typeof( TaskQueueAttribute ) ) ) )
			{
				var field = type.DefineField( queue.Name, queue.FieldType, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal );
				field.SetConstant( queue.GetRawConstantValue() );
				field.SetCustomAttribute( Copy( queue.GetCustomAttributesData().Single( a => a.AttributeType == typeof( TaskQueueAttribute ) ) ) );
			}

			// The task processors the application class keeps private, handed on from methods of
			// the subclass, where the framework's task processor lookup reads them.
			foreach( var processor in baseType.GetMethods( BindingFlags.Instance | BindingFlags.NonPublic ).Where( m => m.IsPrivate && m.IsDefined( typeof( TaskProcessorAttribute ) ) ) )
			{
				var forward = type.DefineMethod( processor.Name, MethodAttributes.Public | MethodAttributes.HideBySig, processor.ReturnType, processor.GetParameters().Select( p => p.ParameterType ).ToArray() );
				forward.SetCustomAttribute( Copy( processor.GetCustomAttributesData().Single( a => a.AttributeType == typeof( TaskProcessorAttribute ) ) ) );
				il = forward.GetILGenerator();
				il.Emit( OpCodes.Ldarg_0 );
				il.Emit( OpCodes.Ldstr, processor.Name );
				il.Emit( OpCodes.Ldarg_1 );
				il.Emit( OpCodes.Call, typeof( HostedOutlookApplication ).GetMethod( nameof( Forward ) ) );
				il.Emit( OpCodes.Ret );
			}

			type.DefineDefaultConstructor( MethodAttributes.Public );
			return (VaultApplicationBase)Activator.CreateInstance( type.CreateType() );
		}

		/// <summary>Calls the application class's own task processor of the name with the job.</summary>
		public static void Forward( object application, string processor, object job )
		{
			try
			{
				typeof( CyviRel.NewOutlook.VaultApplication.VaultApplication ).GetMethod( processor, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( application, new[] { job } );
			}
			catch( TargetInvocationException e ) when( e.InnerException != null )
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
			}
		}

		private static CustomAttributeBuilder Copy( CustomAttributeData data ) =>
			new CustomAttributeBuilder( data.Constructor, data.ConstructorArguments.Select( a => a.Value ).ToArray(),
				data.NamedArguments.Select( a => (PropertyInfo)a.MemberInfo ).ToArray(), data.NamedArguments.Select( a => a.TypedValue.Value ).ToArray() );

		/// <summary>The application class's own methods with the attribute, as the framework lists them for that class.</summary>
		public static IEnumerable<MethodInfo> ApplicationMethods<T>( bool unused ) where T : Attribute
		{
			if( unused )
				return new MethodInfo[ 0 ];
			return typeof( CyviRel.NewOutlook.VaultApplication.VaultApplication )
				.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )
				.Where( method => method.IsDefined( typeof( T ), true ) );
		}
	}
}
