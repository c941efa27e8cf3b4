using System.Windows;

namespace Nuggets.Analytics.Environment
{
    /// <summary>
    /// The primary screen's size for a WPF app. WPF has no colour-depth property, so the depth
    /// comes from Windows Forms, which the analyzer loads in either case.
    /// </summary>
    public class WpfEnvironment
    {
        public int ScreenWidth { get; private set; }
        public int ScreenHeight { get; private set; }
        public int ScreenColorDepth { get; private set; }

        public WpfEnvironment()
        {
            ScreenWidth = (int)SystemParameters.PrimaryScreenWidth;
            ScreenHeight = (int)SystemParameters.PrimaryScreenHeight;
            ScreenColorDepth = new WinFormsEnvironment().ScreenColorDepth;
        }
    }
}
