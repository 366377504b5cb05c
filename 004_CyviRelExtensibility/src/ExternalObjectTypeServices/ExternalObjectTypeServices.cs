/*
 * Defines rows and column metadata for external database connections: DataItem returns values by
 * column ordinal, and ColumnDefinitionHelper converts between CLR types and ColumnType through one
 * shared dictionary, used forward for lookups and scanned in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalObjectTypeServices
{
  [Serializable]
  public abstract class DataItem
  {
    public virtual object[] GetValues( int[] columnOrdinals )
    {
      object[] values = new object[ columnOrdinals.Length ];

      // Slots follow the order of the requested ordinals, so [4, 1] yields {GetValue(4),
      // GetValue(1)}.
      int i = 0;
      foreach( int columnOrdinal in columnOrdinals )
      {
        values[ i++ ] = GetValue( columnOrdinal );
      }

      return values;
    }

    public abstract object GetValue( int columnOrdinal );
  }

	[Serializable]
	public enum ColumnType
	{
		None = 0,
    Integer = 3,
    Double = 5,
    Boolean = 11,
    String = 130,
    DateTime = 135
	}

	public static class ColumnDefinitionHelper
	{
    static Dictionary<Type, ColumnType> typeMappingByType = new Dictionary<Type, ColumnType>
    {
      { typeof( string ), ColumnType.String },
      { typeof( int ), ColumnType.Integer },
      { typeof( bool ), ColumnType.Boolean },
      { typeof( double ), ColumnType.Double },
      { typeof(DateTime), ColumnType.DateTime }
    };

    public static ColumnType GetAsColumnType( this Type t )
    {
      ColumnType result;
      if( !typeMappingByType.TryGetValue( t, out result ) )
      {
        // Types outside the five mapped ones, such as long or int?, are rejected.
        throw new NotSupportedException();
      }
      return result;
    }

    public static Type GetAsType( this ColumnType columnType )
    {
      // A reverse scan; for None or an unmapped value the default pair's Key is returned, which is
      // null.
      return typeMappingByType.FirstOrDefault( t => t.Value == columnType ).Key;
    }
  }

  [Serializable]
  public class ColumnDefinition
  {
    public int Ordinal { get; set; }
    public string Name { get; set; }
    public ColumnType Type { get; set; }
  }

  [Serializable]
  public class ColumnValue
  {
    public ColumnDefinition Definition { get; set; }
    public object PreviousValue { get; set; }
    public object Value { get; set; }
  }
}
