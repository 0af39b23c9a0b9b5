/*
 * Holds a method call together with its method info.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples
{
  public class MethodPair
  {
    public ProfiledMethodCall Call { get; set; }
    public ProfiledMethodInfo MethodInfo { get; set; }
  }
}
