using System;

namespace Mindscape.Elrolix.APM.Messages
{
    /// <summary>
    /// Represents a variable type.
    /// </summary>
    public enum VariableType
    {
        /// <summary>
        /// Unknown / opaque type, should be avoided
        /// </summary>
        VT_UNKNOWN,

        /// <summary>
        /// Void
        /// </summary>
        VT_VOID,

        /// <summary>
        /// Boolean
        /// </summary>
        VT_BOOLEAN,
        /// <summary>
        /// Unsigned 8 bit
        /// </summary>
        VT_BYTE, 

        /// <summary>
        /// Signed 16 bit number
        /// </summary>
        VT_SHORT, 

        /// <summary>
        /// Unsigned 16 bit number
        /// </summary>
        VT_UNSIGNED_SHORT, 

        /// <summary>
        /// Signed 32 bit
        /// </summary>
        VT_INT32, 

        /// <summary>
        /// Unsigned 32 bit
        /// </summary>
        VT_UNSIGNED_INT32, 

        /// <summary>
        /// Signed 64 bit
        /// </summary>
        VT_LONG, 

        /// <summary>
        /// Unsigned 64 bit
        /// </summary>
        VT_UNSIGNED_LONG, 

        /// <summary>
        /// Floating point number
        /// </summary>
        VT_FLOAT,

        /// <summary>
        /// Double precision floating point number
        /// </summary>
        VT_DOUBLE, 
        
        /// <summary>
        /// Varint string
        /// </summary>
        VT_STRING, 

        /// <summary>
        /// Struct, not so useful, use an object instead with proper type info
        /// </summary>
        VT_STRUCT, 

        /// <summary>
        /// Object
        ///
        /// Note: Strings should use the VT_STRING type
        /// </summary>
        VT_OBJECT, 

        /// <summary>
        /// Array type
        /// </summary>
        VT_ARRAY, 

        /// <summary>
        /// Empty string
        /// </summary>
        VT_EMPTYSTRING, 

        /// <summary>
        /// Null string
        /// </summary>
        VT_NULLSTRING, 

        /// <summary>
        /// Null object
        /// </summary>
        VT_NULLOBJECT,

        /// <summary>
        /// Large String
        /// </summary>
        VT_LARGESTRING,

        /// <summary>
        /// Async state machine returned by an async method
        /// </summary>
        AsyncStateMachine
    }
}
