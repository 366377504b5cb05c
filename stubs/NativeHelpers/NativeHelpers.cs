// Stand-in for the server's mixed-mode native helper assembly (MFNativeHelpers): its loader, its
// helper information and its native log writer. The log writer appends the messages it lets
// through to a file per component; the settings utility of the server is played by
// LogWriter.ChangeSettings, which raises SettingsChanged on the writers of that component.
// Messages are written at once as lines: time, category, verbosity, context, text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFNativeHelpers
{
	public static class CLoader
	{
		public static bool IsLoaded { get; private set; }

		public static void Load()
		{
			IsLoaded = true;
		}
	}

	public class CHelperInfo
	{
		public Version GetVersion()
		{
			return typeof( CHelperInfo ).Assembly.GetName().Version;
		}

		public uint GetExplicitInitializationCount()
		{
			return CLoader.IsLoaded ? 1u : 0u;
		}
	}

	public class LogWriterEventArgs : EventArgs
	{
	}

	public class LogWriter : IDisposable
	{
		/// <summary>Folder of the log files: NATIVE_LOG_DIR, else a folder under the temp path.</summary>
		public static string LogDirectory
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable( "NATIVE_LOG_DIR" );
				return string.IsNullOrEmpty( dir ) ? Path.Combine( Path.GetTempPath(), "NativeLogs" ) : dir;
			}
		}

		private static readonly object Sync = new object();
		private static readonly List<LogWriter> Active = new List<LogWriter>();
		private static readonly Dictionary<string, Tuple<bool, uint>> Settings = new Dictionary<string, Tuple<bool, uint>>( StringComparer.OrdinalIgnoreCase );

		private readonly string component;
		private readonly string context;
		private uint settingsChangedCount;

		public event EventHandler<LogWriterEventArgs> SettingsChanged;

		public static LogWriter Create( string componentName, string additionalContext )
		{
			var writer = new LogWriter( componentName, additionalContext );
			lock( Sync )
				Active.Add( writer );
			return writer;
		}

		public static uint CountNativeLogWriters()
		{
			lock( Sync )
				return (uint)Active.Count;
		}

		/// <summary>Plays the server's log settings utility: sets whether a component logs and up to which verbosity.</summary>
		public static void ChangeSettings( string componentName, bool enabled, uint verbosityLevel )
		{
			List<LogWriter> writers;
			lock( Sync )
			{
				Settings[ componentName ] = Tuple.Create( enabled, verbosityLevel );
				writers = Active.Where( w => string.Equals( w.component, componentName, StringComparison.OrdinalIgnoreCase ) ).ToList();
			}
			foreach( var w in writers )
			{
				w.settingsChangedCount++;
				w.SettingsChanged?.Invoke( w, new LogWriterEventArgs() );
			}
		}

		private LogWriter( string componentName, string additionalContext )
		{
			this.component = componentName;
			this.context = additionalContext;
		}

		private Tuple<bool, uint> Current
		{
			get
			{
				lock( Sync )
					return Settings.TryGetValue( component, out var s ) ? s : Tuple.Create( true, 0u );
			}
		}

		public string FilePath => Path.Combine( LogDirectory, component + ".log" );

		public bool IsEnabled() => Current.Item1;

		public uint GetVerbosityLevel() => Current.Item2;

		public uint GetSettingsChangedCount() => settingsChangedCount;

		public bool CanDetectSettingChanges() => true;

		/// <summary>Keeps the message when the component logs and the message's level is within the set verbosity.</summary>
		public bool Write( uint category, uint verbosityLevel, string message )
		{
			var settings = Current;
			if( !settings.Item1 || verbosityLevel > settings.Item2 )
				return false;
			var line = string.Join( "\t", DateTime.UtcNow.ToString( "o" ), "0x" + category.ToString( "X8" ), verbosityLevel.ToString(), context ?? "", message );
			lock( Sync )
			{
				Directory.CreateDirectory( LogDirectory );
				File.AppendAllText( FilePath, line + Environment.NewLine );
			}
			return true;
		}

		/// <summary>Each message is written at once, so there is nothing left to flush.</summary>
		public void Flush()
		{
		}

		public void Dispose()
		{
			lock( Sync )
				Active.Remove( this );
		}
	}
}
