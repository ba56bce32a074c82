/*
 * Declares a WPF user control that builds its visual content when constructed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Windows.Threading;

namespace RenleRo.Balloons
{
    public partial class MyBalloon : UserControl
    {
        public MyBalloon()
        {
            InitializeComponent();
        }
    }
}
