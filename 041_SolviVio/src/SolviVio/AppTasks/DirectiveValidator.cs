using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Validates a given task directive.
	/// </summary>
	public class DirectiveValidator
	{
		/// <summary>
		/// Returns types that do not have a <see cref="DataContractAttribute"/>.
		/// </summary>
		/// <returns>The types that do not have a <see cref="DataContractAttribute"/>.</returns>
		public virtual Type[] GetDirectivesMissingDataContractAttribute( TaskManager taskManager ) {
			if ( null == taskManager )
				throw new ArgumentNullException( nameof( taskManager ) );

			// A set, so a directive type shared by several processors or queues is reported once.
			var result = new HashSet<Type>();
			foreach ( var queue in taskManager.GetQueues() ) {
				this.GetDirectivesMissingDataContractAttribute( queue.GetBroadcastProcessors(), result );
				this.GetDirectivesMissingDataContractAttribute( queue.GetTaskProcessors(), result );
			}
			return result.ToArray();
		}
		/// <summary>
		/// Returns types that do not have a <see cref="DataContractAttribute"/>.
		/// </summary>
		/// <param name="processors">The processors from which to return the invalid types.</param>
		/// <returns>The types that do not have a <see cref="DataContractAttribute"/>.</returns>
		public virtual Type[] GetDirectivesMissingDataContractAttribute( IEnumerable<Processor> processors ) {
			if ( null == processors )
				throw new ArgumentNullException( nameof( processors ) );

			var result = new HashSet<Type>();
			this.GetDirectivesMissingDataContractAttribute( processors, result );
			return result.ToArray();
		}
		private void GetDirectivesMissingDataContractAttribute( IEnumerable<Processor> processors, HashSet<Type> types ) {
			foreach ( var processor in processors ) {
				var type = processor.GetDirectiveType();
				if ( !this.DirectiveTypeImplementsDataContract( type ) ) {
					types.Add( type );
				}
			}
		}

		/// <summary>
		/// Returns whether the directive type implements <see cref="DataContractAttribute"/> or not.
		/// </summary>
		/// <param name="type">The type to check.</param>
		/// <returns>True if the type implements <see cref="DataContractAttribute"/>, otherwise false.</returns>
		public virtual bool DirectiveTypeImplementsDataContract( Type type ) {
			// Walks from the type up its base chain; reaching TaskDirective or BroadcastDirective
			// means every type on the way carried DataContract.
			for ( var checkType = type; checkType != null; checkType = checkType.BaseType ) {
				if ( ( checkType == typeof( TaskDirective ) ) || ( checkType == typeof( BroadcastDirective ) ) ) {
					return true;
				}
				// The attribute is checked with inherit false, so each derived class must declare
				// it itself.
				if ( checkType.GetCustomAttributes( typeof( DataContractAttribute ), false ).Length == 0 ) {
					return false;
				}
			}
			// Reached only when the chain ends without hitting either directive base, so unrelated
			// types count as invalid.
			return false;
		}
	}
}
