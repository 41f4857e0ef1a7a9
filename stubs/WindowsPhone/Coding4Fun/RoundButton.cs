// Stand-in for Coding4Fun's phone toolkit RoundButton: a plain Button (no rendering).
using System.Windows.Controls;

namespace Coding4Fun.Phone.Controls
{
    public class RoundButton : Button
    {
    }
}
