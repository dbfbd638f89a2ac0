using System.Windows.Forms;

namespace Torrimex.NCS
{
    /// <summary>
    /// Published by the service; nothing calls more than its lifecycle.
    /// </summary>
    public class NCSController : ControllerBase
    {
        public NCSController(Form form)
        {
        }
    }
}
