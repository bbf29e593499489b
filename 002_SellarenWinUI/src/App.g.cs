using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>
/// The entry point the XAML compiler generates for App.xaml: it checks the process can host XAML,
/// sets up the COM wrappers, and starts the application on a dispatcher thread.
/// </summary>
public static class Program
{
    [DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    private static void Main(string[] args)
    {
        XamlCheckProcessRequirements();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            DispatcherQueueSynchronizationContext context = new(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}

/// <summary>What the XAML compiler generates from App.xaml: InitializeComponent.</summary>
partial class App : Application
{
    private bool _contentLoaded;

    /// <summary>Loads App.xaml, with its resources, into this application once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///App.xaml"));
    }
}
