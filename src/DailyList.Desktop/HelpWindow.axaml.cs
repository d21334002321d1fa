/*
 * Avalonia window with no code of its own beyond loading its paired XAML markup.
 */
using Avalonia.Controls;

namespace DailyList.Desktop
{
    public sealed partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            // Builds the controls declared in the window's AXAML file.
            InitializeComponent();
        }
    }
}
