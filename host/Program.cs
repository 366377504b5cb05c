using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CyviRel.Host
{
	/// <summary>Marks a static method <c>void M(string[] args)</c> as a command of the host.</summary>
	[AttributeUsage( AttributeTargets.Method )]
	public sealed class VerbAttribute : Attribute
	{
		public VerbAttribute( string name, string help = "" ) { Name = name; Help = help; }
		public string Name { get; }
		public string Help { get; }
	}

	/// <summary>
	/// The start. Plays the document server's part: reads one command a line from standard input
	/// (or from the file named as the first argument), runs it and prints what comes back.
	/// </summary>
	public static class Program
	{
		/// <summary>The text of the current line after the verb, for commands that take JSON or free text.</summary>
		public static string Rest { get; private set; } = "";

		public static int Main( string[] args )
		{
			var verbs = typeof( Program ).Assembly.GetTypes()
				.SelectMany( t => t.GetMethods( BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic ) )
				.Select( m => new { Method = m, Verb = m.GetCustomAttribute<VerbAttribute>() } )
				.Where( v => v.Verb != null )
				.ToDictionary( v => v.Verb.Name, StringComparer.OrdinalIgnoreCase );
			var errors = 0;
			// The document server's machine has the .NET Framework 4.8, whose setup keeps its release number in the registry.
			using( var key = Microsoft.Win32.RegistryKey.OpenBaseKey( Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32 ).CreateSubKey( @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full" ) )
				key.SetValue( "Release", 528040 );
			using( var input = args.Length > 0 ? File.OpenText( args[ 0 ] ) : Console.In )
			{
				string line;
				while( ( line = input.ReadLine() ) != null )
				{
					line = line.Trim();
					if( line.Length == 0 || line.StartsWith( "#" ) )
						continue;
					Console.WriteLine( "> " + line );
					var words = Split( line );
					var name = words[ 0 ];
					Rest = line.Substring( name.Length ).Trim();
					if( name == "help" )
					{
						foreach( var v in verbs.Values.OrderBy( v => v.Verb.Name ) )
							Console.WriteLine( $"  {v.Verb.Name,-28} {v.Verb.Help}" );
						continue;
					}
					if( !verbs.TryGetValue( name, out var verb ) )
					{
						Console.WriteLine( "error: unknown command " + name + " (try help)" );
						errors++;
						continue;
					}
					try
					{
						verb.Method.Invoke( null, new object[] { words.Skip( 1 ).ToArray() } );
					}
					catch( Exception e )
					{
						var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
						Console.WriteLine( "error: " + inner.GetType().Name + ": " + inner.Message );
						errors++;
					}
				}
			}
			return errors == 0 ? 0 : 1;
		}

		/// <summary>Splits a line into words; double quotes keep spaces inside a word.</summary>
		public static string[] Split( string line )
		{
			var words = new List<string>();
			var word = new StringBuilder();
			bool quoted = false, any = false;
			foreach( var c in line )
			{
				if( c == '"' ) { quoted = !quoted; any = true; }
				else if( char.IsWhiteSpace( c ) && !quoted )
				{
					if( any || word.Length > 0 ) words.Add( word.ToString() );
					word.Clear(); any = false;
				}
				else word.Append( c );
			}
			if( any || word.Length > 0 ) words.Add( word.ToString() );
			return words.ToArray();
		}
	}
}
