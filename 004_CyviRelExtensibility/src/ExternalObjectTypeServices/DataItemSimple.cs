using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalObjectTypeServices
{
	/// <summary>
	/// A read-only simple implementation of <see cref="DataItem"/>. This stores the
	/// data directly into a dictionary keyed by column ordinal, so is expected to
	/// be memory-inefficient. It's therefore recommended that more efficient
	/// implementations of <see cref="DataItem"/> are used for large data volumes.
	/// </summary>
	[Serializable]
  public class DataItemSimple : DataItem
  {
    /// <summary>
    /// Each key is a column ordinal, and each ordinal maps to at most one value.
    /// </summary>
    Dictionary<int, object> values;

    /// <summary>
    /// The given dictionary is kept as it is and used as the row's storage. When none is given, an
    /// empty one is created.
    /// </summary>
    public DataItemSimple( Dictionary<int, object> values = null )
    {
      this.values = values ?? new Dictionary<int, object>();
    }

    /// <summary>
    /// Returns the value of a column specified by its ordinal.
    /// </summary>
    /// <param name="columnOrdinal">The column ordinal.</param>
    /// <returns>The object with the data value.</returns>
    public override object GetValue( int columnOrdinal )
    {
      // Throws KeyNotFoundException for an ordinal that was never added, so a missing column is
      // reported as an error rather than read as null.
      return values[ columnOrdinal ];
    }

    /// <summary>
    /// Add a new column value.
    /// </summary>
    /// <param name="ordinal">The 0-based ordinal of the column.</param>
    /// <param name="value">The value to assign to the column.</param>
    public virtual void Add( int ordinal, object value )
    {
      // Throws ArgumentException if the ordinal is already present. A value can be added once but
      // never replaced.
      values.Add( ordinal, value );
    }
  }
}
