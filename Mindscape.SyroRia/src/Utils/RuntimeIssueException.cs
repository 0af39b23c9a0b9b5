/*
 * Defines an exception type for runtime issues, together with a factory that returns one built
 * from a message. When a bundle is given, the factory fills the exception's Data dictionary from
 * the bundle's primary trace. It adds the trace's identifiers, thread type, display name and
 * duration, and counts of its methods, calls, external calls, exceptions and queries. It also adds
 * a text ranking of the most-called functions. The exception is returned to the caller, not
 * thrown.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Utils
{
    [Serializable]
    public class RuntimeIssueException : Exception
    {
        public RuntimeIssueException()
        {
        }

        public RuntimeIssueException(string message)
            : base(message)
        {
        }

        public RuntimeIssueException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RuntimeIssueException(SerializationInfo info, StreamingContext context) // This should not be removed if we're implementing the full set of standard constructors
            : base(info, context)
        {
        }
    }

    public static class RuntimeUtils
    {
        /// <summary>
        /// With a null bundle the exception carries only the message and no Data entries.
        /// </summary>
        public static RuntimeIssueException CreateIssue(string issueMessage, DetailsBundle associatedBundle)
        {
            var exception = new RuntimeIssueException(issueMessage);
            if (associatedBundle != null)
            {
                exception.Data.Add("Primary.ProcessId", associatedBundle.PrimaryTrace.ProcessId);
                exception.Data.Add("Primary.ThreadId", associatedBundle.PrimaryTrace.ThreadId);
                exception.Data.Add("Primary.SequenceNo", associatedBundle.PrimaryTrace.SequenceNo);
                exception.Data.Add("Primary.ThreadType", associatedBundle.PrimaryTrace.ThreadType);
                exception.Data.Add("Primary.DisplayName", associatedBundle.PrimaryTrace.DisplayName);
                exception.Data.Add("Primary.Duration", associatedBundle.PrimaryTrace.Duration);
                exception.Data.Add("Primary.Methods.Count", associatedBundle.PrimaryTrace.Methods.Count);
                exception.Data.Add("Primary.Calls.Count", associatedBundle.PrimaryTrace.Calls.Count);
                exception.Data.Add("Primary.ExternalCalls.Count", associatedBundle.PrimaryTrace.ExternalCalls.Count());
                exception.Data.Add("Primary.Exceptions.Count", associatedBundle.PrimaryTrace.Exceptions.Count());
                exception.Data.Add("Primary.Queries.Count", associatedBundle.PrimaryTrace.Queries.Count());
                // Only calls that are ProfiledMethodCall are ranked. They are grouped by
                // FunctionId and ordered by call count, highest first, and the top ten are kept.
                // Groups with equal counts keep the order in which they first appear.
                var rankedList = associatedBundle.PrimaryTrace.Calls.OfType<ProfiledMethodCall>().GroupBy(m => m.FunctionId).OrderByDescending(g => g.Count()).Take(10).ToList();
                var sb = new StringBuilder();
                var i = 1;
                foreach (var group in rankedList)
                {
                    // If no method has this FunctionId the line reports it as missing. More than
                    // one match makes SingleOrDefault throw InvalidOperationException out of this
                    // method.
                    var matchingMethodInfo = associatedBundle.PrimaryTrace.Methods.SingleOrDefault(m => m.FunctionId == group.Key);
                    if (matchingMethodInfo == null)
                    {
                        // For example, a function id 42 called 17 times with no matching method at
                        // rank 2 gives "2: Missing function:42 (17 calls)".
                        sb.AppendLine(string.Format("{0}: Missing function:{1} ({2} calls)", i, group.Key, group.Count()));
                    }
                    else
                    {
                        // A matched method gives a line such as "1: Foo::Bar (30 calls)".
                        sb.AppendLine(string.Format("{0}: {1}::{2} ({3} calls)", i, matchingMethodInfo.ClassName, matchingMethodInfo.MethodName, group.Count()));
                    }
                    i++;
                }

                // Stored as one string with one ranked function per line, ranks starting at 1.
                exception.Data.Add("Primary.RankedFunctions", sb.ToString());
            }

            return exception;
        }
    }
}
