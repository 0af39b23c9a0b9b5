/*
 * Maps an exception id to the exception's class name.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledExceptionDetails
    {
        public int ExceptionId { get; set; }
        public string ClassName { get; set; }
    }
}
