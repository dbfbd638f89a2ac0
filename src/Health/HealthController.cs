using System.Windows.Forms;

namespace Torrimex.Health
{
    /// <summary>
    /// Published by the service; nothing calls more than its lifecycle.
    /// </summary>
    public class HealthController : ControllerBase
    {
        public HealthController(Form form)
        {
        }
    }
}
