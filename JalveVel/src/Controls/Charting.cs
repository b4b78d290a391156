using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace JalveVel.Controls
{
}
