namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using System.Collections.Generic;

    using Mindscape.Elrolix4Net.Attributes;

    /// <summary>
    /// Describes schema requirements.
    /// </summary>
    [DoNotProfile]
    public static class TraceDetailsSchemaManager
    {
        /// <summary>
        /// Provides information about schema for version 1.
        /// </summary>
        private static readonly TraceDetailsSections[] Version1SchemaSections = new[]
            { 
                TraceDetailsSections.Header, 
                TraceDetailsSections.MethodInfo, 
                TraceDetailsSections.QueryInfo, 
                TraceDetailsSections.ExternalInfo, 
                TraceDetailsSections.ExceptionsInfo, 
                TraceDetailsSections.MethodCalls, 
                TraceDetailsSections.QueryCalls, 
                TraceDetailsSections.ExternalCalls, 
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob
            };

        /// <summary>
        /// Provides information about schema for version 7.
        /// </summary>
        private static readonly TraceDetailsSections[] Version7SchemaSections = new[]
            { 
                TraceDetailsSections.Header, 
                TraceDetailsSections.MethodInfo, 
                TraceDetailsSections.QueryInfo, 
                TraceDetailsSections.ExternalInfo, 
                TraceDetailsSections.ExceptionsInfo, 
                TraceDetailsSections.MethodCalls, 
                TraceDetailsSections.QueryCalls, 
                TraceDetailsSections.ExternalCalls, 
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob,
                TraceDetailsSections.Tags
            };

        /// <summary>
        /// Maps version numbers to readers that understand how to read a payload.
        /// </summary>
        private static readonly IDictionary<short, IVersionedTraceDetailsReader> VersionedTraceDetailsReaders =
            new Dictionary<short, IVersionedTraceDetailsReader>
                {
                    { 1, new TraceDetailsReaderVersionOne() },
                    { 2, new TraceDetailsReaderVersionTwo() },
                    { 3, new TraceDetailsReaderVersionThree() },
                    { 4, new TraceDetailsReaderVersionFour() },
                    { 5, new TraceDetailsReaderVersionFive() },
                    { 6, new TraceDetailsReaderVersionSix() },
                    { 7, new TraceDetailsReaderVersionSeven() }
                };

        /// <summary>
        /// Maps version numbers to writers that understand how to write a payload.
        /// </summary>
        private static readonly IDictionary<short, IVersionedTraceDetailsWriter> VersionedTraceDetailsWriters =
            new Dictionary<short, IVersionedTraceDetailsWriter>
                {
                    { 1, new TraceDetailsWriterVersionOne() },
                    { 2, new TraceDetailsWriterVersionTwo() },
                    { 3, new TraceDetailsWriterVersionThree() },
                    { 4, new TraceDetailsWriterVersionFour() },
                    { 5, new TraceDetailsWriterVersionFive() },
                    { 6, new TraceDetailsWriterVersionSix() },
                    { 7, new TraceDetailsWriterVersionSeven() }
                };

        /// <summary>
        /// Schema version one
        /// </summary>
        private const short Version1 = 1;

        /// <summary>
        /// Schema version two
        /// </summary>
        private const short Version2 = 2;

        /// <summary>
        /// Schema version three
        /// </summary>
        private const short Version3 = 3;

        /// <summary>
        /// Schema version four
        /// </summary>
        private const short Version4 = 4;

        /// <summary>
        /// Schema version five
        /// </summary>
        private const short Version5 = 5;

        /// <summary>
        /// Schema version six
        /// </summary>
        private const short Version6 = 6;

        /// <summary>
        /// Schema version seven
        /// </summary>
        private const short Version7 = 7;
        
        /// <summary>
        /// Default schema
        /// </summary>
        public const short DefaultVersion = Version7;

        /// <summary>
        /// Minimum schema
        /// </summary>
        public const short MinimumVersion = Version1;

        /// <summary>
        /// Maximum schema
        /// </summary>
        public const short MaximumVersion = Version7;

        /// <summary>
        /// Lenght of the payload header
        /// </summary>
        internal const int PayloadHeaderLength = 8;

        /// <summary>
        /// Minimum length of the trace details header, in bytes, for version 1.
        /// </summary>
        internal const int HeaderMinimumLengthV1 = 35;

        /// <summary>
        /// Minimum length of the trace details header, in bytes, for version 3.
        /// </summary>
        internal const int HeaderMinimumLengthV3 = 39;

        /// <summary>
        /// Minimum length of the trace details header, in bytes, for version 5.
        /// </summary>
        internal const int HeaderMinimumLengthV5 = 47;

        /// <summary>
        /// Minimum length of the trace details header, in bytes, for version 6.
        /// </summary>
        internal const int HeaderMinimumLengthV6 = 55;

        /// <summary>
        /// Minimum length of the trace details header, in bytes, for version 7.
        /// </summary>
        internal const int HeaderMinimumLengthV7 = 59;

        /// <summary>
        /// Returns the schema describing the requested version.
        /// </summary>
        public static TraceDetailsSections[] GetSchema(short version)
        {
            // Out-of-range versions are replaced by DefaultVersion rather than rejected.
            version = ValidateVersion(version);
            switch (version)
            {
                case Version1:
                case Version2:
                case Version3:
                case Version4:
                case Version5:
                case Version6:
                    // Versions 1 to 6 share one section list, so their differences lie in the
                    // per-version readers and writers, not in section order.
                    return Version1SchemaSections;

                case Version7:
                    // Version 7 only appends Tags after Blob, so every earlier section keeps its
                    // position.
                    return Version7SchemaSections;
            }

            // This is reached only if a version between MinimumVersion and MaximumVersion has no
            // case above.
            throw new NotSupportedException(string.Format("Non supported version: {0} encountered", version));
        }

        /// <summary>
        /// Returns the appropriate reader for decoding trace details
        /// </summary>
        public static IVersionedTraceDetailsReader GetReader(short version)
        {
            version = ValidateVersion(version);
            // One shared reader instance serves every call for a version, so a reader must not
            // keep per-payload state.
            return VersionedTraceDetailsReaders[version];
        }

        /// <summary>
        /// Gets the appropriate writer for encoding trace details.
        /// </summary>
        public static IVersionedTraceDetailsWriter GetWriter(short version)
        {
            version = ValidateVersion(version);
            // As with readers, one writer instance per version is shared by all callers.
            return VersionedTraceDetailsWriters[version];
        }

        /// <summary>
        /// Returns the minimum length of the payload, including the length of the preamble.
        /// </summary>
        public static int GetMinimumLength(short version)
        {
            // The length is eight header bytes plus two bytes for each section after Header.
            // Version 7 has 14 sections, giving 8 + 26 = 34, plus 59 = 93. Version 1 has 13
            // sections, giving 8 + 24 + 35 = 67.
            var sectionLength = PayloadHeaderLength + (2 * (GetSchema(version).Length - 1));
            // This switches on the caller's version, not the validated one. A version outside 1..7
            // gets the default schema's section count above but then reaches the throw below.
            switch (version)
            {
                case Version1:
                case Version2:
                    return sectionLength + HeaderMinimumLengthV1;

                case Version3:
                case Version4:
                    return sectionLength + HeaderMinimumLengthV3;

                case Version5:
                    return sectionLength + HeaderMinimumLengthV5;

                case Version6:
                    return sectionLength + HeaderMinimumLengthV6;

                case Version7:
                    return sectionLength + HeaderMinimumLengthV7;
            }

            throw new NotSupportedException(string.Format("Non supported version: {0} encountered", version));
        }

        private static short ValidateVersion(short version)
        {
            // Values below MinimumVersion or above MaximumVersion, including zero and negatives,
            // fall back to DefaultVersion without any error.
            if (version < MinimumVersion || version > MaximumVersion)
            {
                version = DefaultVersion;
            }

            return version;
        }
    }
}
