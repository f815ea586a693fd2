namespace CalroVex.EventObserver
{
    /// <summary>
    /// What a received packet was sorted as; Unset where it was not.
    /// </summary>
    public enum RxMessageTypes
    {
        Unset,
        Ack,
        Nak,
        Accept,
        Status,
        Response,
        CallBackOnly
    }
}
