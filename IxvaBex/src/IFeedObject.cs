namespace IxvaBex
{
    /// <summary>
    /// A message from the service that applies itself to the tray when PipeClient hands it on.
    /// </summary>
    interface IFeedObject
    {
        bool Handle(PipeClient pipe);
    }
}
