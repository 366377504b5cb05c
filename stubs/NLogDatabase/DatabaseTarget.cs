// Stands in for NLog.Database's database target: writes each log event as one command (text or
// stored procedure) with the rendered parameters, through SQL Server's ADO.NET client.
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using NLog.Layouts;

namespace NLog.Targets
{
	/// <summary>A parameter of the database command, rendered from a layout.</summary>
	public class DatabaseParameterInfo
	{
		public string Name { get; set; }
		public Layout Layout { get; set; }
		public CultureInfo Culture { get; set; }
		public bool AllowDbNull { get; set; }
	}

	/// <summary>Writes log events to a database.</summary>
	[Target( "Database" )]
	public class DatabaseTarget : Target
	{
		private SqlConnection connection;

		public Layout ConnectionString { get; set; }
		public Layout CommandText { get; set; }
		public CommandType CommandType { get; set; } = CommandType.Text;
		public bool KeepConnection { get; set; }
		public IList<DatabaseParameterInfo> Parameters { get; } = new List<DatabaseParameterInfo>();

		protected override void Write( LogEventInfo logEvent )
		{
			var connectionString = RenderLogEvent( ConnectionString, logEvent );
			if( connection == null || connection.ConnectionString != connectionString )
			{
				connection?.Dispose();
				connection = new SqlConnection( connectionString );
			}
			if( connection.State != ConnectionState.Open )
				connection.Open();
			try
			{
				using( var command = connection.CreateCommand() )
				{
					command.CommandText = RenderLogEvent( CommandText, logEvent );
					command.CommandType = CommandType;
					foreach( var p in Parameters )
					{
						var text = p.Layout == null ? null : p.Layout.Render( logEvent );
						command.Parameters.AddWithValue( p.Name, p.AllowDbNull && string.IsNullOrEmpty( text ) ? (object)System.DBNull.Value : text ?? "" );
					}
					command.ExecuteNonQuery();
				}
			}
			finally
			{
				if( !KeepConnection )
				{
					connection.Dispose();
					connection = null;
				}
			}
		}

		protected override void CloseTarget()
		{
			connection?.Dispose();
			connection = null;
			base.CloseTarget();
		}
	}
}
