using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Services.Blacklist
{
  /// <summary>
  /// When inspecting a trace, this evaluator will come up with a list of potential methods to blacklist based on how often 
  /// similar calls to those methods are occurring
  /// </summary>
  public class MethodCallDurationEvaluator : ILiveBlacklistEvaluator
  {
    private static readonly HashSet<string> NeverBlacklistMethods = new HashSet<string>
    {
      "OnAuthorization",
      "OnActionExecuting",
      "OnActionExecuted",
      "OnResultExecuting",
      "OnResultExecuted"
    };

    /// <summary>
    /// Prefix match on ClassName, so any class under these namespaces is excluded.
    /// </summary>
    private static readonly List<string> NeverBlacklistNamespaces = new List<string>
    {
      "System.",
      "Microsoft."
    };

    private readonly int _quickMethodDurationMicroseconds;
    private readonly int _quickMethodCounter;
    
    /// <summary>
    /// Initializes the evaluator with the specified configuration parameters
    /// </summary>
    /// <param name="quickMethodDurationMicroseconds"></param>
    /// <param name="quickMethodCounter"></param>
    public MethodCallDurationEvaluator(int quickMethodDurationMicroseconds, int quickMethodCounter)
    {
      _quickMethodDurationMicroseconds = quickMethodDurationMicroseconds;
      _quickMethodCounter = quickMethodCounter;
    }

    /// <summary>
    /// Collects all found method calls that can be added to the blacklist
    /// </summary>
    /// <param name="trace"></param>
    /// <returns></returns>
    public IEnumerable<string> CollectMatches(ITraceDetails trace)
    {
      var methodCallMatches = new Dictionary<string, int>();
      foreach (var call in trace.Calls)
      {
        var methodCall = call as ProfiledMethodCall;
        // A call qualifies as quick when its duration is at or below the threshold; a duration
        // exactly equal to the threshold still counts as quick.
        if (methodCall != null && !call.Removed && !IsSlow(methodCall, trace.Frequency))
        { 
          // count how often each quick method is called
          var methodInfo = trace.FindMethodInfo(methodCall.FunctionId);
          // Calls are grouped by FullName, so all quick leaf calls to the same method add to one
          // count.
          if (IsMethodValidForBlacklisting(methodInfo) && IsCallValidForBlacklisting(methodCall, trace))
          { 
            if (!methodCallMatches.ContainsKey(methodInfo.FullName))
            {
              methodCallMatches.Add(methodInfo.FullName, 0);
            }

            methodCallMatches[methodInfo.FullName]++;
          }
        }
      }

      var results = new List<string>();
      foreach (var result in methodCallMatches)
      {
        // Inclusive threshold: with a counter of 50, a method seen exactly 50 times in this trace
        // is returned.
        if (result.Value >= _quickMethodCounter)
        {
          results.Add(result.Key);
        }
      }

      return results;
    }

    private bool IsSlow(ProfiledCall call, long frequency)
    {
      // Duration is in trace ticks, so converting it with the trace frequency gives microseconds
      // comparable to the configured limit.
      var duration = TimeUtils.ConvertToMicroseconds(call.Duration, frequency);
      return duration > _quickMethodDurationMicroseconds;
    }

    private bool IsMethodValidForBlacklisting(ProfiledMethodInfo methodInfo)
    {
      if (methodInfo == null) return false;
      // Methods without both a class and a method name are never blacklisted, which also keeps the
      // prefix check below from running on a null class name.
      if (string.IsNullOrEmpty(methodInfo.ClassName) || string.IsNullOrEmpty(methodInfo.MethodName)) return false;

      foreach (var neverBlacklistNamespaces in NeverBlacklistNamespaces)
      {
        if (methodInfo.ClassName.StartsWith(neverBlacklistNamespaces)) return false;
      }

      if (NeverBlacklistMethods.Contains(methodInfo.MethodName)) return false;

      return true;
    }

    private bool IsCallValidForBlacklisting(ProfiledMethodCall methodCall, ITraceDetails trace)
    {
      // blacklisting the method will result in changes to the PreMethodCall and PostMethodCall events instead of a method call
      if (methodCall.Source != MethodCallSource.Native) return false;
      
      // make sure the call doesn't have any children, as there is no leaf to blacklist
      var children = trace.GetChildrenByParentId(methodCall.Id);
      // Only leaf calls count; a method with children is never counted here.
      return children.Count == 0;
    }
  }
}
