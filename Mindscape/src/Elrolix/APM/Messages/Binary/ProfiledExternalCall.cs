/*
 * A profiled call linked by CallId to its external call information.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledExternalCall : ProfiledCall
    {
        public int CallId { get; set; }
    }
}
