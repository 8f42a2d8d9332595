/*
 * Base window that sets its icon from Assets/DalmeTix.ico beside the executable.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace DalmeTix;

public abstract class DalmeTixWindow : Window
{
    protected DalmeTixWindow()
    {
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "DalmeTix.ico"));
    }
}
