namespace Torrimex.Cip.RemotingInterfaces
{
    /// <summary>
    /// The lifecycle that the service drives on each of its controllers.
    /// </summary>
    public interface IController
    {
        void Start();
        void Stop();
        bool IsRunning { get; }
    }
}
