using System.Windows.Forms;

namespace Nuggets.Analytics.Environment
{
    /// <summary>
    /// The primary screen's size and colour depth, as Windows Forms reports them.
    /// </summary>
    public class WinFormsEnvironment
    {
        public int ScreenWidth { get; private set; }
        public int ScreenHeight { get; private set; }
        public int ScreenColorDepth { get; private set; }

        public WinFormsEnvironment()
        {
            Screen screen = Screen.PrimaryScreen;
            ScreenWidth = screen.Bounds.Width;
            ScreenHeight = screen.Bounds.Height;
            ScreenColorDepth = screen.BitsPerPixel;
        }
    }
}
