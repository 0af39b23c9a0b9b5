/*
 * Marks calls as known-library calls when their class name is one of a fixed set of library
 * classes or starts with one of a few namespace prefixes.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
	public class MarkKnownLibraries : ITraceTransformer
	{
		/// <summary>
		/// These are exact, case-sensitive class-name matches, looked up with one hash probe before
		/// any prefix scan.
		/// </summary>
		private static readonly HashSet<string> KnownLibraryClasses = new HashSet<string>
		{
			"Amazon.Runtime.AmazonWebServiceClient",
			"Castle.Windsor.WindsorContainer",
			"Castle.MicroKernel.DefaultKernel",
			"Dapper.SqlMapper",
			"Nest.ElasticClient",
			"Jil.JSON",
			"Mindscape.LightSpeed.UnitOfWork",
			"Mindscape.LightSpeed.Linq.LinqQueryProvider",
			"Newtonsoft.Json.Linq.JObject",
			"Newtonsoft.Json.Linq.JArray",
			"Newtonsoft.Json.JsonConvert",
			"Ardalis.ListStartupServices.ShowAllServicesMiddleware",
		};

		/// <summary>
		/// Each entry is compared against the start of the class name with an ordinal StartsWith.
		/// The entry without a trailing dot also matches longer names that begin with those
		/// characters.
		/// </summary>
		private static readonly HashSet<string> KnownLibraryNamespaces = new HashSet<string>
		{
			"StackExchange.",
			"Microsoft.EntityFrameworkCore.",
			"Swashbuckle.AspNetCore.Swagger",
		};

		public bool Handles(MethodPair method)
		{
			if (KnownLibraryClasses.Contains(method.MethodInfo.ClassName))
			{
				return true;
			}

			foreach (var knownLibraryNamespace in KnownLibraryNamespaces)
			{
				if (method.MethodInfo.ClassName.StartsWith(knownLibraryNamespace, StringComparison.Ordinal))
				{
					return true;
				}
			}

			return false;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			// Only the source is changed; the call keeps its place, timing and parent in the
			// trace.
			method.Call.Source = MethodCallSource.KnownLibrary;
		}
	}
}
