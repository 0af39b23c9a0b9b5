/*
 * Rewrites the method info of frames that Extensions.IsAsyncMoveNext accepts, taking the class and
 * method names from the pieces of the nested class name.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    using global::System;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Transformers;

    public class RenameMoveNextFrames : ITraceTransformer
    {
        private static readonly char[] ClassSeparators = {'+', '<', '>'};

        public bool Handles(MethodPair method)
        {
            return Extensions.IsAsyncMoveNext(method);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            if (Extensions.IsAsyncMoveNext(method))
            {
                var info = method.MethodInfo;
                // For example, "Shop.Cart+<Checkout>d__4" splits into Shop.Cart, Checkout and
                // d__4, giving ClassName Shop.Cart and MethodName Checkout. A name with fewer than
                // two pieces is left as it is. The info object is edited in place.
                var classNameParts = info.ClassName.Split(ClassSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (classNameParts.Length >= 2)
                {
                    info.ClassName = classNameParts[0];
                    info.MethodName = classNameParts[1];
                }
            }
        }
    }
}
