using System.Windows.Forms;
using System.Media;
using System.Web.Script.Serialization;

namespace Milezo
{
}
