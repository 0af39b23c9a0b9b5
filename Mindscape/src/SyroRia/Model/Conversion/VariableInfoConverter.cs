/*
 * Converts a wire-protocol VariableInfo into the binary messages VariableInfo. It copies name,
 * class name, type and type argument, then carries each value over in order.
 */
namespace Mindscape.SyroRia.Model.Conversion
{
    using WireProtocol;

    using BinaryVariableInfo = Mindscape.Elrolix.APM.Messages.Binary.VariableInfo;
    using WireVariableInfo = Mindscape.SyroRia.Model.WireProtocol.VariableInfo;

    public static class VariableInfoConverter
    {
        public static BinaryVariableInfo ConvertToBinary(this WireVariableInfo source)
        {
            if (source == null)
            {
                return null;
            }

            var result = new BinaryVariableInfo()
                             {
                                 Name = source.Name,
                                 ClassName = source.ClassName,
                                 Type = source.Type,
                                 TypeArgument = source.TypeArgument
                             };

            // When Values is null, the result simply gets no values.
            if (source.Values != null)
            {
                foreach (var value in source.Values)
                {
                    // Nested wire variables are converted recursively, so a tree of variables
                    // keeps its shape. Any other value, including a null entry, is added
                    // unchanged.
                    if (value is WireVariableInfo)
                    {
                        result.AddValue(ConvertToBinary(value as WireVariableInfo));
                    }
                    else
                    {
                        result.AddValue(value);
                    }
                }
            }

            return result;
        }
    }
}
