/*
 * Extension helpers for turning captured values into agent types and for sorting a MethodPair into
 * one of three kinds by name. They convert a boxed list to a byte array and a boxed integer to an
 * unsigned pointer id. The three kinds are an async MoveNext step, a method marked with the async
 * state machine suffix, and a framework method. Each method stands alone and shares no state.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers
{
    public static class Extensions
    {
        /// <summary>
        /// Returns an empty array for a null or empty list. It unboxes each element as a byte, so
        /// one element that is not a boxed byte, such as a boxed int 5, throws
        /// InvalidCastException. That exception is caught and turns the whole result into an empty
        /// array, never a partial one.
        /// </summary>
        public static byte[] AsByteArray(this IList<object> values)
        {
            if (values == null || values.Count == 0)
            {
                return new byte[] {};
            }
            var byteArray = new byte[values.Count];
            try
            {
                for (var i = 0; i < values.Count; i++)
                {
                    byteArray[i] = (byte) values[i];
                }
            }
            catch (InvalidCastException)
            {
                return new byte[] {};
            }
            return byteArray;
        }

        /// <summary>
        /// A null value gives 0. A boxed int is widened, and any other value is unboxed as a long,
        /// so a type other than int or long throws InvalidCastException to the caller.
        /// </summary>
        public static ulong ToPointerId(this object value)
        {
            ulong lid = 0;
            if (value == null)
            {
                return lid;
            }
            if (value is int)
            {
                lid = (ulong) ((int) value);
            }
            else
            {
                lid = (ulong) ((long) value);
            }
            return lid;
        }

        /// <summary>
        /// Requires all three parts of the test: the class name contains "+&lt;", the method is
        /// named MoveNext, and the call has exactly two arguments. A null argument list gives
        /// false.
        /// </summary>
        public static bool IsAsyncMoveNext(this MethodPair method)
        {
            return method.MethodInfo.ClassName.Contains("+<") 
                && method.MethodInfo.MethodName == "MoveNext" 
                && method.Call.Arguments != null 
                && method.Call.Arguments.Count == 2;
        }

        /// <summary>
        /// With checkForReturnValue false, only the name suffix is tested. Otherwise there must
        /// also be exactly one return value, of type AsyncStateMachine.
        /// </summary>
        public static bool IsAsyncStateMachineAttributeMethod(this MethodPair method, bool checkForReturnValue = true)
        {
            var end = ":[AsyncStateMachine]";
            if (!checkForReturnValue)
            {
                return method.MethodInfo.MethodName.EndsWith(end);
            }

            return method.MethodInfo.MethodName.EndsWith(end) 
                && method.Call.ReturnValue != null 
                && method.Call.ReturnValue.Values.Count == 1 
                && method.Call.ReturnValue.Type == VariableType.AsyncStateMachine;
        }

        /// <summary>
        /// This is a plain case-sensitive prefix test, so a class such as "Systematic.Foo" also
        /// counts as system code.
        /// </summary>
        public static bool IsSystem(this MethodPair method)
        {
            return method.MethodInfo.ClassName.StartsWith("System") 
                || method.MethodInfo.ClassName.StartsWith("Microsoft") 
                || method.MethodInfo.ClassName.StartsWith("AspNetCore");
        }
    }
}
