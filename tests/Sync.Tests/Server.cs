using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CyviRel.SynchronizationBridges;
using CyviRel.SynchronizationProviders;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Sync.Tests
{
	/// <summary>The server's part: installs the built plug-ins where the bridge looks for them and loads one by name.</summary>
	static class Server
	{
		/// <summary>
		/// Guards a one-time install per process, even when several test classes load plug-ins.
		/// </summary>
		static readonly object installLock = new object();
		static bool installed;

		/// <summary>
		/// Walks up from the test assembly's folder to the one holding CyviRel.sln. If no such
		/// folder exists, dir becomes null and the loop throws.
		/// </summary>
		public static string Root
		{
			get
			{
				var dir = new DirectoryInfo( Path.GetDirectoryName( typeof( Server ).Assembly.Location ) );
				while( !File.Exists( Path.Combine( dir.FullName, "CyviRel.sln" ) ) )
					dir = dir.Parent;
				return dir.FullName;
			}
		}

		public static void Install()
		{
			lock( installLock )
			{
				if( installed )
					return;
				// The process ID in the folder name keeps concurrent test runs from sharing one
				// install.
				var installDir = Path.Combine( Path.GetTempPath(), "cyvirel-sync-tests-" + Process.GetCurrentProcess().Id );
				var target = Path.Combine( installDir, @"Bin\anycpu" );
				Directory.CreateDirectory( target );
				var output = new DirectoryInfo( Path.GetDirectoryName( typeof( Server ).Assembly.Location ) );
				// Each plug-in's DLLs are taken from the same configuration and framework folders
				// as this test assembly's output. For example, bin\Debug\net48 here reads each
				// plug-in's bin\Debug\net48.
				foreach( var part in new[] { "015_CyviRelSynchronizationLDAP", "023_CyviRelSynchronizationAzureAD", "031_CyviRelSynchronizationOkta" } )
					foreach( var file in Directory.GetFiles( Path.Combine( Root, part, "bin", output.Parent.Name, output.Name ), "*.dll" ) )
						File.Copy( file, Path.Combine( target, Path.GetFileName( file ) ), true );
				var version = typeof( SynchronizationBridge ).Assembly.GetName().Version.ToString();
				// The key is named by the bridge assembly's version and read through the 64-bit
				// registry view. Its InstallDir must point to the folder that holds Bin\anycpu.
				using( var key = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ).CreateSubKey( @"Software\Motive\M-Files\" + version ) )
					key.SetValue( "InstallDir", installDir );
				// Set only after the copy and the registry write both succeed, so a failed install
				// is tried again on the next call.
				installed = true;
			}
		}

		public static ISynchronization Load( string name )
		{
			Install();
			var bridge = new SynchronizationBridge();
			bridge.Load( name );
			return bridge.Synchronization;
		}

		public static SynchronizationStringDictionary Settings( params string[] pairs )
		{
			var settings = new SynchronizationStringDictionary();
			// Pairs of name and value. An odd count throws on the last name.
			for( int i = 0; i < pairs.Length; i += 2 )
				settings[ pairs[ i ] ] = pairs[ i + 1 ];
			return settings;
		}

		public static List<string> ToList( ISynchronizationStringList list )
		{
			var items = new List<string>();
			for( int i = 0; i < list.Count; i++ )
				items.Add( list[ i ] );
			return items;
		}
	}
}
