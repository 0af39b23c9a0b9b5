/*
 * A profiled call linked by QueryId to its query information.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledQueryCall : ProfiledCall
    {
        public int QueryId { get; set; }
    }
}
