/*
 * Three-step action: Prepare and Execute each report success as a bool, and Rollback returns
 * nothing.
 */
namespace Mindscape.SyroRia.Services.Messaging
{
    public interface IMessageAction
    {
        bool Prepare();
        bool Execute();
        void Rollback();
    }
}
