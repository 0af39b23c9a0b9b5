/*
 * Decodes one typed, named value from a wire stream, recursing for object, struct and nested-array
 * members. Each value starts with a type byte and a name with a one-byte length. The type then
 * decides whether a class name, a scalar, a member list or an array follows. The public Parse
 * starts at depth 0, and DecodeValues calls back into the private Parse for each nested member, so
 * one stream position advances through the whole tree.
 */
using System.IO;
using Mindscape.Elrolix.APM.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Mindscape.SyroRia.Model.WireProtocol
{
    public class VariableInfo : WireProtocolSerializableEntity
    {
        /// <summary>
        /// Empty returns this one shared instance, so any change made to it is seen by every
        /// caller.
        /// </summary>
        private static VariableInfo _empty = new VariableInfo() { Name = "null", Type = VariableType.VT_NULLOBJECT };
        /// <summary>
        /// Byte cap for VT_LARGESTRING text: for a declared length of 10000, 4096 bytes are read
        /// and " (+ 5904 more bytes)" is appended.
        /// </summary>
        internal const short MAX_STRING_LENGTH = 4096;

        public VariableInfo()
        {
            _values = new List<object>();
        }

        public static VariableInfo Empty
        {
            get
            {
                return _empty;
            }
        }

        public string Name { get; set; }

        public VariableType Type { get; set; }

        public string ClassName { get; set; }

        private List<object> _values;
        /// <summary>
        /// Multiple values necessary for handling arrays of types
        /// </summary>
        public IList<object> Values
        {
            get
            {
                return _values;
            }
        }

        public VariableType TypeArgument { get; set; }

        public void AddValues(IList<object> values)
        {
            _values.AddRange(values);
        }

        internal static VariableInfo Parse(MemoryStream stream)
        {
            return Parse(stream, 0);
        }

        /// <summary>
        /// Create a variable from a sequence of bytes.
        /// </summary>
        /// <param name="stream">Produce variable information from the given bytes</param>
        /// <returns>A newly create variable from the input bytestream</returns>
        private static VariableInfo Parse(MemoryStream stream, int depth)
        {
            try
            {
                // Guards against deeply nested input: running low on stack becomes
                // InvalidDataException instead of an uncatchable stack overflow; depth is used
                // only in the message.
                RuntimeHelpers.EnsureSufficientExecutionStack();
            }
            catch (InsufficientExecutionStackException)
            {
                throw new InvalidDataException(string.Format("Variable nesting too deep at depth {0}", depth));
            }

            VariableInfo result = new VariableInfo();

            result.Type = (VariableType)result.ReadByte(stream);
            result.Name = result.ReadShortAsciiString(stream);

            switch (result.Type)
            {
                case VariableType.VT_VOID:
                    break;
                case VariableType.VT_OBJECT:
                case VariableType.VT_STRUCT:
                    // The name is the ClassName
                    result.ClassName = result.ReadAsciiString(stream);

                    result.AddValues(DecodeValues(result, stream, depth));
                    break;
                // These types carry no value bytes after the name.
                case VariableType.VT_NULLOBJECT:
                case VariableType.VT_NULLSTRING:
                case VariableType.VT_EMPTYSTRING:
                    break;
                default:
                    // Covers scalars and arrays; a type byte with no matching case in DecodeValues
                    // yields no values and consumes nothing further.
                    result.AddValues(DecodeValues(result, stream, depth));
                    break;
            }

            return result;
        }

        private static List<object> DecodeValues(VariableInfo result, MemoryStream stream, int depth)
        {
            var values = new List<object>();

            switch (result.Type)
            {
                case VariableType.VT_BOOLEAN:
                    values.Add(result.ReadBoolean(stream));
                    break;

                case VariableType.VT_BYTE:
                    values.Add(result.ReadByte(stream));
                    break;

                case VariableType.VT_DOUBLE:
                    // These types go through the static Read with a fresh array instead of the
                    // per-thread caches.
                    values.Add(BitConverter.ToDouble(Read(stream, 8), 0));
                    break;

                case VariableType.VT_FLOAT:
                    values.Add(BitConverter.ToSingle(Read(stream, 4), 0));
                    break;

                case VariableType.VT_INT32:
                    values.Add(result.ReadInt32(stream));
                    break;

                case VariableType.VT_LONG:
                    values.Add(result.ReadInt64(stream));
                    break;

                case VariableType.VT_SHORT:
                    values.Add(result.ReadShort(stream));
                    break;

                case VariableType.VT_STRING:
                    values.Add(result.ReadUnicodeString(stream));
                    break;

                case VariableType.VT_LARGESTRING:
                    int length = result.ReadInt32(stream);
                    // Only the first 4096 bytes are decoded, as UTF-16 if the second byte is zero
                    // and as UTF-8 otherwise.
                    values.Add(result.ReadUnicodeString(stream, MAX_STRING_LENGTH) + " (+ " + (length - MAX_STRING_LENGTH) + " more bytes)");
                    break;

                case VariableType.VT_UNSIGNED_INT32:
                    values.Add(BitConverter.ToUInt32(Read(stream, 4), 0));
                    break;

                case VariableType.VT_UNSIGNED_LONG:
                    values.Add(BitConverter.ToUInt64(Read(stream, 8), 0));
                    break;

                case VariableType.VT_UNSIGNED_SHORT:
                    values.Add(BitConverter.ToUInt16(Read(stream, 2), 0));
                    break;

                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:

                    // The member count is one byte, so there are at most 255 members; two bytes
                    // before each member are skipped unread before the nested parse.
                    byte memberCount = result.ReadByte(stream);
                    int newDepth = depth + 1;
                    for (int i = 0; i < memberCount; i++)
                    {
                        stream.ReadByte();
                        stream.ReadByte();

                        values.Add(Parse(stream, newDepth));
                    }

                    break;
                case VariableType.VT_ARRAY:
                    // The element type is kept in TypeArgument so DebugPrintVariable can render
                    // the elements; the size is one byte, so there are at most 255 elements.
                    var arrayType = (VariableType)result.ReadByte(stream);
                    result.TypeArgument = arrayType;
                    var arraySize = result.ReadByte(stream);


                    // Only byte and nested-array elements are read; for any other element type the
                    // list stays empty and no element bytes are consumed.
                    switch (arrayType)
                    {
                        case VariableType.VT_BYTE:
                            for (int i = 0; i < arraySize; i++)
                            {
                                values.Add(result.ReadByte(stream));
                            }
                            break;

                        case VariableType.VT_ARRAY:
                            for (int i = 0; i < arraySize; i++)
                            {
                                stream.ReadByte();
                                stream.ReadByte();
                                // Each nested array element is a full VariableInfo after two
                                // skipped bytes, parsed one level deeper.
                                values.Add(Parse(stream, depth + 1));
                            }
                            break;
                    }

                    break;
            }

            return values;
        }
    }
}
