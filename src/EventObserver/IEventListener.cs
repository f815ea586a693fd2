namespace CalroVex.EventObserver
{
    /// <summary>
    /// Receives the args of each packet that a publisher hands on.
    /// </summary>
    public interface IEventListener
    {
        void OnNotification(IEventPublisher publisher, PublisherEventArgs args);
    }
}
