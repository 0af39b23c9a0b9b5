/*
 * Exception type for conversion failures, with the standard constructors, including the one that
 * rebuilds it from serialized data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace Mindscape.Elrolix.APM.Exceptions
{
	[Serializable]
	public class ConversionException : Exception
	{
		public ConversionException() { }
		public ConversionException(string message) : base(message) { }
		public ConversionException(string message, Exception innerException) : base(message, innerException) { }
		protected ConversionException(SerializationInfo info, StreamingContext context) : base(info, context) { } 
	}
}
