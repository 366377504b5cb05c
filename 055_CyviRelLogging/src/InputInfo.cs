/*
 * Pairs an argument name with its value, for passing to MetricTracker.StartTracking.
 */
namespace CyviRel.Logging
{
  public class InputInfo
  {
    public string Name { get; }

    public object Value { get; }

    public InputInfo( string name, object value )
    {
      Name = name;
      Value = value;
    }
  }
}
