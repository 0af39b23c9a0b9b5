/*
 * Rebuilds an HTTP trace's verb and URL from the Kestrel calls recorded anywhere in the trace.
 * Transform starts from GET and http and scans every method in the context in order. Each
 * recognised Kestrel call may overwrite the verb, replace the scheme, or contribute a URL
 * fragment, and the last writer wins for verb and scheme. Fragments passed through ProcessUri go
 * in front of what was gathered before, while the two form-target branches replace it outright.
 * The gathered pieces are finally joined into an absolute URL.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    using global::System;
    using Base;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
    using Transformers;
    using Trace.PostProcess;

    public class PopulateHttpDetails : AspNetCoreBase, ITraceTransformer
    {
        /// <summary>
        /// Byte-backed, with members numbered by declaration order from 0 (Get) through 9 (Custom),
        /// plus None at 0xFF. OnStartLine's first argument is cast to it so that the member name
        /// becomes the verb.
        /// </summary>
        private enum KestrelHttpMethod : byte
        {
            Get,
            Put,
            Delete,
            Post,
            Head,
            Trace,
            Patch,
            Connect,
            Options,
            Custom,
            None = 0xFF,
        }

        public bool Handles(MethodPair method)
        {
            // Guards against a null pair or null method info before comparing the class name.
            return method is not null && method.MethodInfo is not null &&
                   method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            if (context.Trace is not HttpTraceDetails)
            {
                return;
            }

            var details = (HttpTraceDetails)context.Trace;

            // Defaults that stand unless a recognised call supplies something else. A trace with
            // no matching calls ends with verb GET and an unchanged Url.
            details.Verb = "GET";
            var scheme = Uri.UriSchemeHttp;
            string uri = null;

            foreach (var currentMethod in context.GetAll())
            {
                if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) ||
                    currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) ||
                    currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace))
                {
                    if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                        currentMethod.MethodInfo.MethodName == "OnOriginFormTarget")
                    {
                        // Reads the return values of this call's first child and of its parent's
                        // second child. Both lists must be long enough and hold calls, and their
                        // concatenation replaces any fragment gathered so far.
                        var authority = context.GetByParentId(currentMethod.Call.Id);
                        var requestTarget = context.GetByParentId(currentMethod.Call.ParentId);
                        if (requestTarget is not null && requestTarget.Count >= 2 &&
                            requestTarget[1].Call is not null &&
                            authority is not null && authority.Count >= 1 &&
                            authority[0].Call is not null)
                        {
                            uri = (string)requestTarget[1].Call.ReturnValue.Values[0] +
                                  (string)authority[0].Call.ReturnValue.Values[0];
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "OnAbsoluteFormTarget")
                    {
                        // This branch reads the first child only when one exists.
                        var children = context.GetByParentId(currentMethod.Call.Id);
                        if (children is not null && children.Count >= 1)
                        {
                            uri = (string)children[0].Call.ReturnValue.Values[0];
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "get_HeaderConnection")
                    {
                        var arg = currentMethod.Call.Arguments[0];
                        if (arg is not null && arg.Values.Count > 0)
                        {
                            // get_HeaderConnection and get_HeaderHost read the first value of the
                            // first argument; an empty value list leaves uri untouched.
                            uri = ProcessUri(uri, (string)arg.Values[0]);
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "get_HeaderHost")
                    {
                        var arg = currentMethod.Call.Arguments[0];
                        if (arg is not null && arg.Values.Count > 0)
                        {
                            uri = ProcessUri(uri, (string)arg.Values[0]);
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace) &&
                             currentMethod.MethodInfo.MethodName == "ValidateHostHeader" ||
                             currentMethod.MethodInfo.MethodName == "IsHostHeaderValid")
                    {
                        uri = ProcessUri(uri, (string)currentMethod.Call.Arguments[0].Values[0]);
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "InitializeHeaders")
                    {
                        if (currentMethod.Call.Arguments.Count == 2)
                        {
                            // InitializeHeaders supplies both the verb and a fragment, but only
                            // when it was recorded with exactly two arguments.
                            details.Verb = currentMethod.Call.Arguments[0].Values[0].ToString().ToUpperInvariant();
                            uri = ProcessUri(uri, currentMethod.Call.Arguments[1].Values[0].ToString());
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "OnStartLine")
                    {
                        if (currentMethod.Call.Arguments.Count == 2)
                        {
                            // The verb byte maps through the enum: 3 gives Post, hence POST. A
                            // byte without a member, say 200, has the ToString value "200". The
                            // target bytes are read as ASCII.
                            details.Verb = ((KestrelHttpMethod)(byte)currentMethod.Call.Arguments[0].Values[0]).ToString().ToUpperInvariant();
                            var target = currentMethod.Call.Arguments[1].Values.AsByteArray();
                            uri = ProcessUri(uri, global::System.Text.Encoding.ASCII.GetString(target));
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "set_Scheme")
                    {
                        if (currentMethod.Call.Arguments[0].Values.Count > 0)
                        {
                            // set_Scheme overrides the default http for the final URL, but only
                            // when its argument carries a value.
                            scheme = (string)currentMethod.Call.Arguments[0].Values[0];
                        }
                    }
                    else if (currentMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) &&
                             currentMethod.MethodInfo.MethodName == "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Method")
                    {
                        var verbReturnValue = currentMethod.Call.ReturnValue.Values[0];
                        // Unlike the other branches, this one reads the return value rather than
                        // an argument, and it overwrites any verb set earlier in the scan.
                        details.Verb = (string) verbReturnValue;
                    }
                }
            }

            // With no fragment, Url keeps whatever it held. Otherwise GetLeftPart drops the query
            // and fragment: scheme http with uri "host:5000/api?x=1" keeps everything up to
            // "/api". A string that Uri rejects becomes a TraceMissingInfoException carrying both
            // parts.
            if (!string.IsNullOrEmpty(uri))
            {
                try
                {
                    details.Url = new Uri(scheme + "://" + uri)
                        .GetLeftPart(UriPartial.Path);
                }
                catch (UriFormatException)
                {
                    throw new TraceMissingInfoException("Unable to build a valid URL from " +
                        scheme + " and " + uri);
                }
            }
        }

        /// <summary>
        /// Prepends rather than appends: with existing "/api" and new "host:5000", the result is
        /// "host:5000/api". A null or empty existing value is simply replaced.
        /// </summary>
        private string ProcessUri(string existingUri, string newData)
        {
            string result;
            if (string.IsNullOrEmpty(existingUri))
            {
                result = newData;
            }
            else
            {
                result = newData + existingUri;
            }

            return result;
        }
    }
}
