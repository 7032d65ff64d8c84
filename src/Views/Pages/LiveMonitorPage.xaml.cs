using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.Models;
using LiveAIHost.ViewModels;
using Serilog;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// Code-behind for LiveMonitorPage
    /// </summary>
    public sealed partial class LiveMonitorPage : Page
    {
        private LiveMonitorViewModel _viewModel = null!;

        /// <summary>
        /// Required cache mode keeps this instance across navigations, so the constructor, DI
        /// lookup and Loaded subscription run only once.
        /// </summary>
        public LiveMonitorPage()
        {
            this.InitializeComponent();

            // Cache page state to prevent reinitialization on navigation
            NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;

            // Get ViewModel from DI
            _viewModel = (Application.Current as App)?.Services.GetService(typeof(LiveMonitorViewModel)) as LiveMonitorViewModel
                ?? throw new InvalidOperationException("LiveMonitorViewModel not found");

            // Set DataContext
            DataContext = _viewModel;

            // Wire up bindings
            WireUpBindings();

            // Activate ViewModel after all bindings are set up
            Loaded += async (s, e) =>
            {
                // Loaded fires each time the page enters the visual tree, and OnNavigatedTo also
                // calls OnActivated, so one visit can activate the view model twice.
                Log.Information("LiveMonitorPage Loaded event - delaying OnActivated");
                await Task.Delay(100); // Small delay to ensure all bindings are established
                Log.Information("LiveMonitorPage Loaded delay complete, calling OnActivated");
                _viewModel.OnActivated();
            };

            Log.Information("LiveMonitorPage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Runs before Loaded, so this activation comes first and the delayed one follows about
            // 100 ms later.
            _viewModel.OnActivated();
        }

        /// <summary>
        /// Nothing is torn down on leaving; the cached page keeps its view model.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        private void WireUpBindings()
        {
            Serilog.Log.Information("LiveMonitorPage bindings wired");
        }

        /// <summary>
        /// Handle Process Button click
        /// </summary>
        private async void ProcessButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the queue item's Id, set by the item template.
            if (sender is Button { Tag: string itemId })
                await _viewModel.ProcessQueueItemAsync(itemId);
        }

        /// <summary>
        /// Handle Skip Button click
        /// </summary>
        private async void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string itemId })
                await _viewModel.SkipQueueItemAsync(itemId);
        }

        /// <summary>
        /// Handle Delete History Button click
        /// </summary>
        private async void DeleteHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.DeleteHistoryAsync();
        }
    }
}
