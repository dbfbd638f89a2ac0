using Torrimex.Cip;

namespace Torrimex.USBRestart
{
    /// <summary>
    /// Published by the service; nothing calls more than its lifecycle.
    /// </summary>
    public class USBRestartController : ControllerBase
    {
        public USBRestartController(CipController cipController)
        {
        }
    }
}
