/*
 * Estimates the primary screen's taskbar size and edge from the gap between the screen bounds and
 * the Windows Forms working area.
 */
using System.Windows.Forms;
namespace Evnelor.Translator.WPF
{
    public class TaskBar
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public TaskBarLocation Location { get; set; }

        public override string ToString()
        {
            return $"{Width}x{Height}, {Location}";
        }

        public static TaskBar GetPrimaryTaskBar()
        {
            TaskBar t = new TaskBar();
            t.Location = TaskBarLocation.BOTTOM;
            // Equal widths mean a horizontal bar: bounds 1920x1080 with working area 1920x1040
            // give a 1920x40 bar at BOTTOM. With no reserved space, height is 0 and BOTTOM stays.
            if (Screen.PrimaryScreen.WorkingArea.Width == Screen.PrimaryScreen.Bounds.Width)
            {
                t.Height = Screen.PrimaryScreen.Bounds.Height - Screen.PrimaryScreen.WorkingArea.Height;
                t.Width = Screen.PrimaryScreen.Bounds.Width;
                if (Screen.PrimaryScreen.WorkingArea.Top > 0)
                    t.Location = TaskBarLocation.TOP;
            }
            else
            {
                // Otherwise the bar is vertical, and a working area starting right of zero puts it
                // on the left edge.
                t.Width = Screen.PrimaryScreen.Bounds.Width - Screen.PrimaryScreen.WorkingArea.Width;
                t.Height = Screen.PrimaryScreen.Bounds.Height;
                if (Screen.PrimaryScreen.WorkingArea.Left > 0)
                    t.Location = TaskBarLocation.LEFT;
                else
                    t.Location = TaskBarLocation.RIGHT;
            }
            return t;
        }
    }
}
