using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
	[DoNotProfile]
	public class VariableInfo
	{
		/// <summary>
		/// Scalar types keep one value; objects, structs and nested arrays keep child VariableInfo
		/// objects.
		/// </summary>
		private List<object> _values;
		
		public VariableInfo()
		{
			_values = new List<object>();
		}

		public string Name { get; set; }
		public VariableType Type { get; set; }
		public string ClassName { get; set; }
		
		public VariableType TypeArgument { get; set; }
		
		public IList<object> Values { get { return _values; } }

		#region serializes/parse

		public void AddValue(object value)
		{
			// Null values are dropped, so a null variable leaves Values empty and only its type
			// and name are written.
			if(value == null)
			{
				return;
			}

			_values.Add(value);
		}

		public void AddValues(List<object> values)
		{
			_values.AddRange(values);
		}

		/// <summary>
		/// Largest number of characters Parse keeps from a large string; the rest of its length is
		/// only reported as a count.
		/// </summary>
		const short MAX_STRING_LENGTH = 4096;

		/// <summary>
		/// Layout: a two-byte length, then the type byte, the name length byte, the name and the
		/// payload. The length does not count its own two bytes.
		/// </summary>
		public byte[] ToBytes()
		{
			var length = GetByteLength();
			var bytes = new byte[length+2];
			var ms = new MemoryStream(bytes);

			var lengthBytes = BitConverter.GetBytes((Int16)length);
			ms.Write(lengthBytes, 0, 2);
			ms.WriteByte((byte)Type);
			if(!String.IsNullOrEmpty(Name))
			{
				// Names are cut to 200 characters, so their length fits in one byte; GetByteLength
				// uses the same limit.
				ms.WriteByte((byte)Math.Min(200, Name.Length));
				ms.Write(Encoding.ASCII.GetBytes(Name), 0, Math.Min(200, Name.Length));
			}
			else
			{
				ms.WriteByte((byte)0);
			}

			if(_values.Count > 0 || Type == VariableType.VT_NULLOBJECT || Type == VariableType.VT_OBJECT || Type == VariableType.VT_STRUCT || Type == VariableType.VT_ARRAY)
			{
				switch (Type)
				{
					case VariableType.VT_BOOLEAN:
						ms.Write(BitConverter.GetBytes((bool)_values[0]), 0, 1);
						break;
					case VariableType.VT_BYTE:
						ms.WriteByte((byte)_values[0]);
						break;
					case VariableType.VT_SHORT:
						ms.Write(BitConverter.GetBytes((short)_values[0]), 0, 2);
						break;
					case VariableType.VT_UNSIGNED_SHORT:
						ms.Write(BitConverter.GetBytes((ushort)_values[0]), 0, 2);
						break;
					case VariableType.VT_INT32:
						ms.Write(BitConverter.GetBytes((Int32)_values[0]), 0, 4);
						break;
					case VariableType.VT_UNSIGNED_INT32:
						ms.Write(BitConverter.GetBytes((UInt32)_values[0]), 0, 4);
						break;
					case VariableType.VT_FLOAT:
						ms.Write(BitConverter.GetBytes((Single)_values[0]), 0, 4);
						break;
					case VariableType.VT_LONG:
						ms.Write(BitConverter.GetBytes((Int64)_values[0]), 0, 8);
						break;
					case VariableType.VT_UNSIGNED_LONG:
						ms.Write(BitConverter.GetBytes((UInt64)_values[0]), 0, 8);
						break;
					case VariableType.VT_DOUBLE:
						ms.Write(BitConverter.GetBytes((Double)_values[0]), 0, 8);
						break;
					case VariableType.VT_STRING:
						var text = (string)_values[0];
						// The byte count is stored as Int16, so strings over 16383 characters need
						// VT_LARGESTRING.
						ms.Write(BitConverter.GetBytes((Int16)(text.Length * 2)), 0, 2);
						ms.Write(Encoding.Unicode.GetBytes(text), 0, text.Length * 2);
						break;
					case VariableType.VT_LARGESTRING:
						var largeText = (string)_values[0];
						ms.Write(BitConverter.GetBytes(largeText.Length * 2), 0, 4);
						ms.Write(Encoding.Unicode.GetBytes(largeText), 0, largeText.Length * 2);
						break;
					case VariableType.VT_NULLOBJECT:
						ms.Write(BitConverter.GetBytes((Int16)ClassName.Length), 0, 2);
						ms.Write(Encoding.ASCII.GetBytes(ClassName), 0, ClassName.Length);
						ms.WriteByte((byte)0);
						break;
					case VariableType.VT_OBJECT:
						ms.Write(BitConverter.GetBytes((Int16)ClassName.Length), 0, 2);
						ms.Write(Encoding.ASCII.GetBytes(ClassName), 0, ClassName.Length);
						// The child count is a single byte, so one object holds at most 255
						// members.
						ms.WriteByte((byte)_values.Count);
						foreach (VariableInfo vi in _values)
						{
							// Each child carries its own two-byte length prefix, which the reader
							// skips.
							var childBytes = vi.ToBytes();
							ms.Write(childBytes, 0, childBytes.Length);
						}
						break;
					case VariableType.VT_STRUCT:
						ms.Write(BitConverter.GetBytes((Int16)ClassName.Length), 0, 2);
						ms.Write(Encoding.ASCII.GetBytes(ClassName), 0, ClassName.Length);
						ms.WriteByte((byte)_values.Count);
						foreach (VariableInfo vi in _values)
						{
							var childBytes = vi.ToBytes();
							ms.Write(childBytes, 0, childBytes.Length);
						}
						break;
					case VariableType.VT_ARRAY:
						ms.WriteByte((byte)TypeArgument);
						ms.WriteByte((byte)_values.Count);
						switch (TypeArgument)
						{
							case VariableType.VT_BOOLEAN:
							case VariableType.VT_BYTE:
								foreach (object i in _values)
								{
									ms.WriteByte(Convert.ToByte(i));
								}
								break;
							case VariableType.VT_INT32:
								foreach (int i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 4);
								}
								break;
							case VariableType.VT_UNSIGNED_INT32:
								foreach (uint i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 4);
								}
								break;
							case VariableType.VT_FLOAT:
								foreach (float i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 4);
								}
								break;
							case VariableType.VT_SHORT:
								foreach (short i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 2);
								}
								break;
							case VariableType.VT_UNSIGNED_SHORT:
								foreach (ushort i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 2);
								}
								break;
							case VariableType.VT_LONG:
								foreach (long i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 8);
								}
								break;
							case VariableType.VT_UNSIGNED_LONG:
								foreach (ulong i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 8);
								}
								break;
							case VariableType.VT_DOUBLE:
								foreach (double i in _values)
								{
									ms.Write(BitConverter.GetBytes(i), 0, 8);
								}
								break;
							case VariableType.VT_ARRAY:
								foreach (VariableInfo vi in _values)
								{
									var childBytes = vi.ToBytes();
									ms.Write(childBytes, 0, childBytes.Length);
								}
								break;
						}

						break;
				}
			}

			return bytes;
		}

		/// <summary>
		/// The total is counted as an int, so a large string sizes its buffer in full; only the
		/// two-byte length prefix that ToBytes writes is cut to Int16.
		/// </summary>
		internal int GetByteLength()
		{
			// Example: an Int32 named "id" takes 1 + (1 + 2) + 4 = 8 bytes, so ToBytes returns 10.
			int bytes = 1; //type
			bytes += (Int16)(1 + (String.IsNullOrEmpty(Name) ? 0 : Math.Min(200, Name.Length)));

			if(_values.Count > 0 || Type == VariableType.VT_NULLOBJECT || Type == VariableType.VT_OBJECT || Type == VariableType.VT_STRUCT || Type == VariableType.VT_ARRAY)
			{
				switch (Type)
				{
					case VariableType.VT_BOOLEAN:
					case VariableType.VT_BYTE:
						bytes += 1;
						break;
					case VariableType.VT_SHORT:
					case VariableType.VT_UNSIGNED_SHORT:
						bytes += 2;
						break;
					case VariableType.VT_INT32:
					case VariableType.VT_UNSIGNED_INT32:
					case VariableType.VT_FLOAT:
						bytes += 4;
						break;
					case VariableType.VT_LONG:
					case VariableType.VT_UNSIGNED_LONG:
					case VariableType.VT_DOUBLE:
						bytes += 8;
						break;
					case VariableType.VT_STRING:
						bytes += (Int16)(((string)_values[0]).Length * 2 + 2);
						break;
					case VariableType.VT_LARGESTRING:
						bytes += ((string)_values[0]).Length * 2 + 4;
						break;
					case VariableType.VT_OBJECT:
					case VariableType.VT_STRUCT:
						// ClassName plus its two-byte length and one count byte; each child adds
						// its own length and two prefix bytes.
						bytes += (Int16)(ClassName.Length + 3);
						for(int i = 0; i < _values.Count; i++)
						{
							VariableInfo vi = (VariableInfo)_values[i];
							bytes += vi.GetByteLength() + 2;
						}
						break;
					case VariableType.VT_NULLOBJECT:
						bytes += (Int16)(ClassName.Length + 3);
						break;
					case VariableType.VT_ARRAY:
						bytes += 2;
						switch (TypeArgument)
						{
							case VariableType.VT_BOOLEAN:
							case VariableType.VT_BYTE:
								bytes += (Int16)(_values.Count);
								break;
							case VariableType.VT_SHORT:
							case VariableType.VT_UNSIGNED_SHORT:
								bytes += (Int16)(2 * _values.Count);
								break;
							case VariableType.VT_INT32:
							case VariableType.VT_UNSIGNED_INT32:
							case VariableType.VT_FLOAT:
								bytes += (Int16)(4 * _values.Count);
								break;
							case VariableType.VT_LONG:
							case VariableType.VT_UNSIGNED_LONG:
							case VariableType.VT_DOUBLE:
								bytes += (Int16)(8 * _values.Count);
								break;
							case VariableType.VT_ARRAY:
								for(int i = 0; i < _values.Count; i++)
								{
									VariableInfo vi = (VariableInfo)_values[i];
									bytes += vi.GetByteLength() + 2;
								}
								break;
						}
						break;
				}
			}

			return bytes;
		}

		public static VariableInfo Parse(Byte[] payload)
		{
			return Parse(new MemoryStream(payload));
		}

		internal static VariableInfo Parse(MemoryStream ms)
		{
			VariableInfo result = new VariableInfo();
			// Parse starts at the type byte; the caller must skip the two-byte length prefix
			// first.
			result.Type = (VariableType)ms.ReadByte();
			result.Name = ms.ReadShortAsciiString();

			switch (result.Type)
			{
				case VariableType.VT_NULLOBJECT:
					result.ClassName = ms.ReadAsciiString();
					ByteUtils.ReadByte(ms);
					break;
				case VariableType.VT_OBJECT:
				case VariableType.VT_STRUCT:
					result.ClassName = ms.ReadAsciiString();
					result.AddValues(DecodeValues(result, ms));
					break;
				case VariableType.VT_ARRAY:
					result.AddValues(DecodeValues(result, ms));
					break;
				case VariableType.VT_VOID:
					break;
				case VariableType.VT_EMPTYSTRING:
					break;
				case VariableType.VT_NULLSTRING:
					break;
				default:
					result.AddValues(DecodeValues(result, ms));
					break;
			}

			return result;
		}

		private static List<object> DecodeValues(VariableInfo result, MemoryStream stream)
		{
			List<object> values = new List<object>();
			switch (result.Type)
			{
				case VariableType.VT_BOOLEAN:
					values.Add(ByteUtils.ReadBoolean(stream));
					break;
				case VariableType.VT_BYTE:
					values.Add(ByteUtils.ReadByte(stream));
					break;
				case VariableType.VT_DOUBLE:
					values.Add(BitConverter.ToDouble(ByteUtils.Read(stream, 8), 0));
					break;
				case VariableType.VT_FLOAT:
					values.Add(BitConverter.ToSingle(ByteUtils.Read(stream, 4), 0));
					break;
				case VariableType.VT_INT32:
					values.Add(ByteUtils.ReadInt32(stream));
					break;
				case VariableType.VT_LONG:
					values.Add(ByteUtils.ReadInt64(stream));
					break;
				case VariableType.VT_SHORT:
					values.Add(ByteUtils.ReadShort(stream));
					break;
				case VariableType.VT_STRING:
					values.Add(ByteUtils.ReadUnicodeString(stream));
					break;
				case VariableType.VT_LARGESTRING:
					var length = ByteUtils.ReadInt32(stream);
					var text = Encoding.Unicode.GetString(ByteUtils.Read(stream, length));
					// The text is kept only up to MAX_STRING_LENGTH characters, and the omitted size is
					// added as a note in the text.
					values.Add(text.Length > MAX_STRING_LENGTH ? text.Substring(0, MAX_STRING_LENGTH) + String.Format(" (+ {0} more bytes)", length - MAX_STRING_LENGTH * 2) : text);
					break;
				case VariableType.VT_UNSIGNED_INT32:
					values.Add(BitConverter.ToUInt32(ByteUtils.Read(stream, 4), 0));
					break;
				case VariableType.VT_UNSIGNED_LONG:
					values.Add(BitConverter.ToUInt64(ByteUtils.Read(stream, 8), 0));
					break;
				case VariableType.VT_UNSIGNED_SHORT:
					values.Add(BitConverter.ToUInt16(ByteUtils.Read(stream, 2), 0));
					break;
				case VariableType.VT_OBJECT:
				case VariableType.VT_STRUCT:
					var count = ByteUtils.ReadByte(stream);
					for(int i = 0; i < count; i++)
					{
						// Skips the child's two-byte length prefix, since Parse begins at the type
						// byte.
						stream.ReadByte();
						stream.ReadByte();
						values.Add(VariableInfo.Parse(stream));
					}
					break;
				case VariableType.VT_ARRAY:
					var elementType = (VariableType)ByteUtils.ReadByte(stream);
					result.TypeArgument = elementType;
					var elementCount = ByteUtils.ReadByte(stream);
					switch (elementType)
					{
						case VariableType.VT_BOOLEAN:
						case VariableType.VT_SHORT:
						case VariableType.VT_UNSIGNED_SHORT:
						case VariableType.VT_UNSIGNED_INT32:
						case VariableType.VT_FLOAT:
						case VariableType.VT_LONG:
						case VariableType.VT_UNSIGNED_LONG:
						case VariableType.VT_DOUBLE:
							var element = new VariableInfo { Type = elementType };
							for(int i = 0; i < elementCount; i++)
							{
								values.AddRange(DecodeValues(element, stream));
							}
							break;
						case VariableType.VT_BYTE:
							for(int i = 0; i < elementCount; i++)
							{
								values.Add(ByteUtils.ReadByte(stream));
							}
							break;
						case VariableType.VT_INT32:
							for(int i = 0; i < elementCount; i++)
							{
								values.Add(ByteUtils.ReadInt32(stream));
							}
							break;
						case VariableType.VT_ARRAY:
							for(int i = 0; i < elementCount; i++)
							{
								stream.ReadByte();
								stream.ReadByte();
								values.Add(VariableInfo.Parse(stream));
							}
							break;
					}
					break;
			}

			return values;
		}

		#endregion
	}
}
