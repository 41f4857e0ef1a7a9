// The splash shown while MainPage reads the pictures: how many are done out of how many.
using System;
using System.Globalization;
using System.Windows.Controls;

namespace ImageMap
{
    public partial class PopupSplash : UserControl
    {
        public PopupSplash()
        {
            InitializeComponent();
        }

        // current may run ahead of total, and total may be 0 (nothing counted yet).
        public void UpdateProgress(int current, int total)
        {
            Progress.Text = total > 0 ? string.Format(CultureInfo.CurrentCulture, "{0} / {1}", Math.Min(current, total), total) : string.Empty;
        }
    }
}
