/*
 * Plain data holder for one main-menu entry: its text, an SVG string and a bindable command.
 */
using System.Windows.Input;

namespace BralaDex.Controls
{
    public class MainMenuItem
    {
        public string Text { get; set; }


        public string Svg { get; set; }

        public ICommand Command { get; set; }
    }
}
