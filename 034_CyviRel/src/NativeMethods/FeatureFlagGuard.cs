/*
 * Declares an empty internal class with no members or behaviour.
 */
namespace NativeMethods
{
    internal class FeatureFlagGuard
    {
    }
}
