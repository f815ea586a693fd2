namespace CalroVex.EventObserver
{
    /// <summary>
    /// Hands each received packet's args on to the registered listeners.
    /// </summary>
    public interface IEventPublisher
    {
        void RegisterListener(IEventListener listener);
        void NotifyListeners(PublisherEventArgs args);
    }
}
