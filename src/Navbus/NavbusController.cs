using System.Windows.Forms;
using Torrimex.Cip;

namespace Torrimex.Navbus
{
    /// <summary>
    /// Published by the service; nothing calls more than its lifecycle.
    /// </summary>
    public class NavbusController : ControllerBase
    {
        public NavbusController(Form form, CipController cipController)
        {
        }
    }
}
