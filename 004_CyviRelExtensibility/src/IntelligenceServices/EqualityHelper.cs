namespace CyviRel.Extensibility.IntelligenceServices
{
	/// <summary>
	/// Compares two objects, first by reference, so that Equals is never called on a null.
	/// </summary>
	internal static class EqualityHelper
	{
		internal static bool Equals<T>(T left, T right)
		{
			if (object.ReferenceEquals(left, right))
				return true;
			if (object.ReferenceEquals(left, null) || object.ReferenceEquals(right, null))
				return false;
			return left.Equals(right);
		}
	}
}
