/*
 * Gives the thread exit and entry transformers one shared set of framework class and method names
 * and a search through the call tree. Each subclass then only states which call it handles and
 * what to look for beneath it. FindDescendant finds calls such as ExecutionContext.Capture or
 * ThreadPoolWorkQueue.Enqueue made anywhere under the handled call.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation
{
  /// <summary>
  /// Base of the thread entry and exit correlations: the framework classes and methods that hand
  /// work from one thread to another.
  /// </summary>
  public abstract class CorrelateThreadsBase : ITraceTransformer
  {
    /// <summary>
    /// These are compared with ==, so they must match the fully qualified class names exactly as
    /// recorded, case included.
    /// </summary>
    internal const string ExecutionContextClassName = "System.Threading.ExecutionContext";
    internal const string ThreadClassName = "System.Threading.Thread";
    internal const string ThreadHelperClassName = "System.Threading.ThreadHelper";
    internal const string ThreadPoolClassName = "System.Threading.ThreadPool";
    internal const string ThreadPoolWorkQueueClassName = "System.Threading.ThreadPoolWorkQueue";
    internal const string TimerClassName = "System.Threading.Timer";
    internal const string TimerQueueTimerClassName = "System.Threading.TimerQueueTimer";
    internal const string TaskClassName = "System.Threading.Tasks.Task";
    internal const string StandardTaskContinuationClassName = "System.Threading.Tasks.StandardTaskContinuation";

    /// <summary>
    /// These are method names only. A subclass pairs each one with a class name above, since names
    /// such as Run or Start recur across classes.
    /// </summary>
    internal const string RunMethodName = "Run";
    internal const string RunInternalMethodName = "RunInternal";
    internal const string CaptureMethodName = "Capture";
    internal const string CreateCopyMethodName = "CreateCopy";
    internal const string StartMethodName = "Start";
    internal const string SetStartHelperMethodName = "SetStartHelper";
    internal const string ThreadStartMethodName = "ThreadStart";
    internal const string QueueUserWorkItemMethodName = "QueueUserWorkItem";
    internal const string EnqueueMethodName = "Enqueue";
    internal const string DispatchMethodName = "Dispatch";
    internal const string TimerSetupMethodName = "TimerSetup";
    internal const string ChangeMethodName = "Change";
    internal const string CallCallbackMethodName = "CallCallback";
    internal const string ExecuteEntryMethodName = "ExecuteEntry";
    internal const string ContinueWithMethodName = "ContinueWith";
    /// <summary>
    /// This is the runtime's name for an instance constructor. It is used to find the call that
    /// built a task.
    /// </summary>
    internal const string ConstructorMethodName = ".ctor";

    public abstract bool Handles(MethodPair method);

    public abstract void Transform(MethodPair method, TransformerContext context);

    /// <summary>
    /// The first call below the method, depth first in call order, with the given class and
    /// method name; null when there is none.
    /// </summary>
    protected static MethodPair FindDescendant(MethodPair method, TransformerContext context, string className, string methodName)
    {
      // The search is depth first in pre-order. Each child is tested before its own children, and
      // a child's whole subtree is searched before its next sibling. A null child list counts as
      // no children.
      foreach (var child in context.GetByParentId(method.Call.Id) ?? Enumerable.Empty<MethodPair>())
      {
        if (child.MethodInfo.ClassName == className && child.MethodInfo.MethodName == methodName)
          return child;

        var found = FindDescendant(child, context, className, methodName);
        if (found != null)
          return found;
      }

      // Reached when no call under this one matches, including when it has no children at all.
      return null;
    }
  }
}
