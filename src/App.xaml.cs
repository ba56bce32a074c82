/*
 * Copies the process command-line arguments into a static list at startup, for other code to read.
 */
using NLog;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace RenleRo;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Empty, not null, before the startup handler runs.
    /// </summary>
    public static List<string> cmdargs = [];
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        cmdargs = new List<string>(e.Args);
    }
}
