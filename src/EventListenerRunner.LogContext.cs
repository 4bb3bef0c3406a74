/*
 * Adds a constructor to the event listener log context that records the listener id and passes the
 * optional application id to the base context.
 */
namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    partial class EventListenerRunner
    {
        partial class EventListenerLogContext
        {
            public EventListenerLogContext(int eventListenerId, int? applicationId)
                : base(applicationId: applicationId)
            {
                this.EventListenerId = eventListenerId;
            }
        }
    }
}
