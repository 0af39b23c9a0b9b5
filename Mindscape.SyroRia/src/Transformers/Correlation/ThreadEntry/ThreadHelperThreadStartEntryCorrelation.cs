using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  /// <summary>
  /// ThreadHelper.ThreadStart (very common) is matched against the subsequent
  /// ExecutionContext.Run or ExecutionContext.RunInternal call by ensuring
  /// that the ThreadHelper method had the correct callback ID, and ExecutionContext
  /// method had the correct execution context.
  /// </summary>
  public class ThreadHelperThreadStartEntryCorrelation : ThreadEntryBase
  {
    /// <summary>
    /// Only a top-level ThreadHelper.ThreadStart is treated as the start of a thread.
    /// </summary>
    public override bool Handles(MethodPair method)
    {
      if (method.Call.ParentId == 0 && 
        method.MethodInfo.ClassName == ThreadHelperClassName && method.MethodInfo.MethodName == ThreadStartMethodName)
        return true;

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      if (method.Call.Arguments?.Count > 0)
      {
        if(method.Call.Arguments[0].Values?.Count > 0)
        {
          // The helper's this reference is the callback ID, matching the one recorded by
          // ThreadStartExitCorrelation from the start helper's argument 0.
          ulong callbackId = method.Call.Arguments[0].Values[0].ToPointerId();

          var children = context.GetByParentId(method.Call.Id);

          if (children != null)
          {
            // find the next thread entry point and capture the execution context id.
            foreach (var child in children)
            {
              // The first Run or RunInternal child with two arguments supplies the execution
              // context; the entry is rooted at that child rather than the helper.
              if (child.MethodInfo.ClassName == ExecutionContextClassName)
              {
                if (child.MethodInfo.MethodName == RunMethodName || child.MethodInfo.MethodName == RunInternalMethodName)
                {
                  if (child.Call.Arguments != null && child.Call.Arguments.Count == 2)
                  {
                    ulong executionContextId = child.Call.Arguments[0].Values[0].ToPointerId();

                    AddThreadEntryPoint(executionContextId, context, child.Call, callbackId);
                    return;
                  }
                }
              }
            }
          }
        }
      }
    }
  }
}
