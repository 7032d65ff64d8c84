/*
 * Entry point. Velopack's startup handling runs first with auto-apply on, so a downloaded update
 * can be installed before the UI starts. XAML then starts on this STA thread with a dispatcher
 * synchronization context, so awaits in App and MainWindow resume on the UI thread.
 */
#pragma warning disable 436
namespace LiveAIHost
{
    /// <summary>
    /// Program class.
    /// </summary>
    public static class Program
    {
        [global::System.STAThreadAttribute]
        private static void Main(string[] args)
        {
            global::Velopack.VelopackApp.Build()
                .SetAutoApplyOnStartup(true)
                .Run();
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
                new global::LiveAIHost.App();
            });
        }
    }
    partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// These fields are read and set by App.xaml.cs.
        /// </summary>
        private global::Microsoft.UI.Xaml.Window _window;
        private readonly global::Microsoft.Extensions.DependencyInjection.ServiceProvider _serviceProvider;
        private Services.IBackendProcessManager _backendManager;
    }
}
#pragma warning restore 436
