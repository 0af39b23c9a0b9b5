namespace Mindscape.SyroRia.Model.WireProtocol
{
    /// <summary>
    /// Enumerates the supported string encoding types
    /// </summary>
    public enum EncodingType
    {
        /// <summary>
        /// Unknown encoding type
        /// </summary>
        Unknown, 

        /// <summary>
        /// Unicode encoding
        /// </summary>
        Unicode, 

        /// <summary>
        /// BigEndianUnicode encoding
        /// </summary>
        BigEndianUnicode, 

        /// <summary>
        /// Ascii encoding
        /// </summary>
        ASCII, 

        /// <summary>
        /// UTF7 encoding
        /// </summary>
        UTF7, 

        /// <summary>
        /// UTF8 encoding
        /// </summary>
        UTF8, 

        /// <summary>
        /// UTF32 encoding
        /// </summary>
        UTF32
    }
}
