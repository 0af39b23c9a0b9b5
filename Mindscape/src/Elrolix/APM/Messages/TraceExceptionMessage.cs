/*
 * Plain record pairing an integer id with an exception's class name.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceExceptionMessage
    {
        public int Id { get; set; }
        public string ClassName { get; set; }
    }
}
