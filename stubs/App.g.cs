// Stand-in for what the WinUI XAML compiler generates from src/App.xaml (App.g.i.cs and the program
// entry point). The XAML compiler runs only on Windows, so this file is compiled only off Windows.
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix;

public partial class App
{
    private bool contentLoaded;

    /// <summary>Loads what App.xaml declares: the merged XamlControlsResources.</summary>
    public void InitializeComponent()
    {
        if (contentLoaded)
            return;
        contentLoaded = true;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }
}

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
