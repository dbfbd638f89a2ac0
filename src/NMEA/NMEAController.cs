using System.Windows.Forms;

namespace Torrimex.NMEA
{
    /// <summary>
    /// Published by the service; nothing calls more than its lifecycle.
    /// </summary>
    public class NMEAController : ControllerBase
    {
        public NMEAController(Form form)
        {
        }
    }
}
