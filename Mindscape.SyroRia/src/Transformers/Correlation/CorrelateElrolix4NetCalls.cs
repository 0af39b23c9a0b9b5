using Mindscape.SyroRia.Trace.PostProcess;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation
{
  /// <summary>
  /// An exception sent through the Elrolix4Net client becomes a delivery point, so thread
  /// correlation can attach its class name to the call where the same exception was raised.
  /// </summary>
  public class CorrelateElrolix4NetCalls : Elrolix4NetCallBase, ITraceTransformer
  {
    public override bool Handles(MethodPair method)
    {
      return base.Handles(method)
        && (method.MethodInfo.MethodName == "Send" || method.MethodInfo.MethodName == "SendInBackground")
        && method.Call.Arguments?.Count > 0 && method.Call.Arguments[0].Values.Count > 0;
    }

    public void Transform(MethodPair method, TransformerContext context)
    {
      // Only the outermost Send counts; the client's inner overloads carry the same exception.
      if (context.GetById(method.Call.ParentId)?.MethodInfo.MethodName == method.MethodInfo.MethodName)
        return;

      context.ProcessingContext.ExceptionDeliveryPoints.Add(new ExceptionDeliveryPoint
      {
        ExceptionInstanceId = method.Call.Arguments[0].Values[0].ToPointerId(),
        ClassName = method.Call.Arguments[0].ClassName,
        Trace = context.Trace
      });
    }
  }
}
