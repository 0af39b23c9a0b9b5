/*
 * Turns profiled Elasticsearch client calls into a query record (ProfiledQueryInfo) and a timed
 * query call (ProfiledQueryCall) in the trace, then removes the original client call. Handles
 * selects NEST v1 sync request methods and the CreateWebRequest method of the v2 and v6 connection
 * classes. For v1, Transform reads the URL from a child call named Create and takes the HTTP verb
 * from the handled method's name. For v2 and v6, the verb comes from a sibling RequestData
 * constructor argument, the duration is stretched to the end of a sibling GetResponse call, and
 * ancestors that repeat the parent's class and method are removed. Host, path and query, and a
 * database segment are taken from the parsed URL.
 */
using System;
using System.Linq;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Services
{
    public class ExtractElasticSearchQueries : ElasticSearchBase, ITraceTransformer
    {
        /// <summary>
        /// Member order matters because the v2/v6 path casts the recorded integer verb to this
        /// enum: 0 is GET, 1 POST, 2 PUT, 3 DELETE and 4 HEAD. The v1 path writes the member names
        /// into the command text.
        /// </summary>
        private enum ElasticSearchNetHttpMethod
        {
            GET,
            POST,
            PUT,
            DELETE,
            HEAD
        }

        // NEST v1 & Elasticsearch.Net
        internal const string GetSyncMethodName = "GetSync";
        internal const string PostSyncMethodName = "PostSync";
        internal const string PutSyncMethodName = "PutSync";
        internal const string HeadSyncMethodName = "HeadSync";
        internal const string DeleteSyncMethodName = "DeleteSync";

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the expression has three alternatives. The
        /// first is a v1 connection call that is not already removed and is named after one of the
        /// five sync constants. The other two are a CreateWebRequest call on the v2 connection
        /// class or on the v6 connection class.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return !method.Call.Removed && method.MethodInfo.ClassName == NestV1ConnectionClassName &&
                                            (method.MethodInfo.MethodName == GetSyncMethodName ||
                                             method.MethodInfo.MethodName == PostSyncMethodName ||
                                             method.MethodInfo.MethodName == PutSyncMethodName ||
                                             method.MethodInfo.MethodName == HeadSyncMethodName ||
                                             method.MethodInfo.MethodName == DeleteSyncMethodName) ||
                   method.MethodInfo.ClassName == NestV2ConnectionClassName &&
                   method.MethodInfo.MethodName == CreateWebRequestMethodName ||
                   method.MethodInfo.ClassName == NestV6ConnectionClassName &&
                   method.MethodInfo.MethodName == CreateWebRequestMethodName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // The record starts as "<unknown>" and is added with its call before any parsing. A
            // query therefore still appears when no URL is found, when the v2/v6 path returns
            // early, or when parsing throws.
            var queryDetails = new ProfiledQueryInfo
            {
                Provider = ProviderName,
                CommandText = "<unknown>",
            };

            context.Trace.Add(queryDetails);
            // Linked to the record through QueryId; it takes the handled call's parent and timing,
            // so it sits where the client call sat.
            var profiledQuery = new ProfiledQueryCall
            {
                QueryId = queryDetails.QueryId,
                ParentId = method.Call.ParentId,
                Timestamp = method.Call.Timestamp,
                Duration = method.Call.Duration,
            };

            context.Trace.Add(profiledQuery);
            try
            {
                if (method.MethodInfo.ClassName == NestV1ConnectionClassName)
                {
                    var children = context.GetByParentId(method.Call.Id);
                    if (children != null)
                    {
                        // Every qualifying Create child is processed without a break, so when
                        // several match, the last one's URL wins.
                        foreach (var child in children)
                        {
                            if (child.Call.Removed)
                            {
                                continue;
                            }

                            if (child.MethodInfo.MethodName == "Create" && child.Call.Arguments is { Count: 1 })
                            {
                                var arg = child.Call.Arguments[0];
                                // Only a string array holding exactly one element is read; that
                                // element is a VariableInfo whose first value is the URL text.
                                if (arg.Type == VariableType.VT_ARRAY && arg.TypeArgument == VariableType.VT_STRING && arg.Values.Count == 1)
                                {
                                    var v = (VariableInfo)arg.Values[0];
                                    var urlString = v.Values.Count > 0 && v.Values[0] != null
                                        ? v.Values[0].ToString()
                                        : string.Empty;
                                    // GetSync, and any name not in the switch, keep this GET
                                    // default.
                                    var httpMethod = "GET";

                                    switch (method.MethodInfo.MethodName)
                                    {
                                        case PostSyncMethodName:
                                            httpMethod = ElasticSearchNetHttpMethod.POST.ToString();
                                            break;
                                        case PutSyncMethodName:
                                            httpMethod = ElasticSearchNetHttpMethod.PUT.ToString();
                                            break;
                                        case HeadSyncMethodName:
                                            httpMethod = ElasticSearchNetHttpMethod.HEAD.ToString();
                                            break;
                                        case DeleteSyncMethodName:
                                            httpMethod = ElasticSearchNetHttpMethod.DELETE.ToString();
                                            break;
                                    }

                                    try
                                    {
                                        // An empty or malformed URL makes the Uri constructor
                                        // throw UriFormatException, which is handled below.
                                        var uri = new Uri(urlString);
                                        queryDetails.Host = uri.Host;
                                        queryDetails.CommandText = $"{httpMethod} {uri.PathAndQuery}";
                                        if (uri.Segments.Length > 2)
                                        {
                                            queryDetails.Database = uri.Segments[2].Replace("/", string.Empty);
                                        }
                                    }
                                    catch (UriFormatException)
                                    {
                                        // Falls back to the raw text, so an empty URL leaves just
                                        // the verb and a trailing space.
                                        queryDetails.CommandText = $"{httpMethod} {urlString}";
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The method's siblings sit under its parent id, and its own children under
                    // its id.
                    var siblings = context.GetByParentId(method.Call.ParentId);
                    var children = context.GetByParentId(method.Call.Id);
                    // Returning here skips extraction, but the finally block still removes the
                    // handled call, leaving the query as "<unknown>".
                    if (siblings == null || children == null)
                    {
                        return;
                    }

                    // FirstOrDefault takes the earliest match, because the context lists are kept
                    // in timestamp then id order.
                    var requestData = siblings.FirstOrDefault(p =>
                        p.MethodInfo.ClassName == RequestDataClassName && p.MethodInfo.MethodName == ".ctor");
                    var dataCreate = children.FirstOrDefault(p => p.MethodInfo.MethodName == "Create");
                    var webResponse = siblings.FirstOrDefault(p => p.MethodInfo.MethodName == "GetResponse");
                    var uri = string.Empty;
                    // Requires exactly one argument with exactly one value; otherwise uri stays
                    // empty and CommandText keeps "<unknown>".
                    if (dataCreate != null && dataCreate.Call.Arguments is { Count: 1 } &&
                        dataCreate.Call.Arguments[0].Values.Count == 1)
                    {
                        var variableInfo = (VariableInfo)dataCreate.Call.Arguments[0].Values[0];
                        uri = variableInfo.Values.Count > 0 && variableInfo.Values[0] != null
                            ? variableInfo.Values[0].ToString() : string.Empty;

                        try
                        {
                            // On success uri is cut down to path and query, dropping scheme, host
                            // and port. On UriFormatException the raw string is kept.
                            var uriObject = new Uri(uri);
                            queryDetails.Host = uriObject.Host;
                            if (uriObject.Segments.Length > 2)
                            {
                                queryDetails.Database = uriObject.Segments[2].Replace("/", string.Empty);
                            }

                            uri = uriObject.PathAndQuery;
                        }
                        catch (UriFormatException)
                        {
                            // Do nothing
                        }
                    }

                    // The verb is only prefixed when a URL was found; a URL without a RequestData
                    // sibling is stored without a verb.
                    if (!string.IsNullOrEmpty(uri) && requestData != null && requestData.Call.Arguments is { Count: 1 } &&
                        requestData.Call.Arguments[0].Values.Count > 0)
                    {
                        var httpMethod = (VariableInfo)requestData.Call.Arguments[0].Values[0];
                        if (httpMethod.Values.Count > 0 && httpMethod.Values[0] != null)
                        {
                            // The boxed value is unboxed as int and cast to the enum. A recorded 1
                            // with "/idx/_search" gives "POST /idx/_search", and a number outside
                            // 0 to 4 prints as the number itself.
                            uri = (((ElasticSearchNetHttpMethod)(int)httpMethod.Values[0]) + " " + uri);
                        }
                    }

                    if (!string.IsNullOrEmpty(uri))
                    {
                        queryDetails.CommandText = uri;
                    }

                    if (webResponse != null)
                    {
                        // Extends the query to the end of GetResponse. With a query timestamp of
                        // 100 and a GetResponse at 150 lasting 30, Duration becomes 150 + 30 - 100
                        // = 80.
                        profiledQuery.Duration = webResponse.Call.Timestamp + webResponse.Call.Duration -
                                                 profiledQuery.Timestamp;
                    }

                    var parentFunction = context.GetById(method.Call.ParentId);
                    var callingFunction = context.GetById(parentFunction.Call.ParentId);
                    // Each step compares against the direct parent, not the previous ancestor.
                    // Consecutive ancestors with the parent's class and method name are removed,
                    // stopping at the first that differs or at a parent id with no method call.
                    while (callingFunction != null && parentFunction.MethodInfo.ClassName == callingFunction.MethodInfo.ClassName &&
                        parentFunction.MethodInfo.MethodName == callingFunction.MethodInfo.MethodName)
                    {
                        context.Trace.Remove(callingFunction.Call, false);

                        callingFunction = context.GetById(callingFunction.Call.ParentId);
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try block, so the client call never stays in the
                // trace beside its replacement.
                context.Trace.Remove(method.Call, true);
            }
        }
    }
}
