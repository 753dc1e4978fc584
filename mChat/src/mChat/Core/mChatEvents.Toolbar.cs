using mChat.Controls.mgsView;
using System.Windows.Forms;

namespace mChat.Core
{
}
