// The slider of MainPage's refresh panel (local:PhoneSlider): a plain Slider.
using System.Windows.Controls;

namespace ImageMap
{
    public class PhoneSlider : Slider
    {
    }
}
