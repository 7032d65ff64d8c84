/*
 * A WinUI page that gets its analytics view model from the app's service provider, makes it the
 * data context and calls its activation hook on each navigation to the page. Four export handlers
 * share one pattern: disable the clicked button, await the matching view model export, log any
 * exception instead of letting it escape, then re-enable the button. The page can't be built
 * unless the service container already holds the view model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.ViewModels;
using Serilog;
using System;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// Analytics Page
    /// Handles analytics display and export functionality
    ///
    /// Responsibilities:
    /// - Display daily analytics stats (shares, follows, gifts, chats)
    /// - Handle Export buttons (CSV, XLSX, JSON, PDF)
    /// - Update UI based on AnalyticsViewModel
    /// </summary>
    public sealed partial class AnalyticsPage : Page
    {
        private readonly AnalyticsViewModel _viewModel;

        public AnalyticsPage()
        {
            this.InitializeComponent();

            var app = Application.Current as App;
            // The throw covers three null cases: the current application isn't App, its Services
            // is null, or the service lookup returns nothing or another type.
            _viewModel = app?.Services?.GetService(typeof(AnalyticsViewModel)) as AnalyticsViewModel
                ?? throw new InvalidOperationException("AnalyticsViewModel not found");

            // Setting DataContext after InitializeComponent lets XAML bindings resolve against the
            // view model from here on.
            this.DataContext = _viewModel;

            Log.Information("AnalyticsPage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // This runs on every navigation to the page, not only the first, so OnActivated may be
            // called many times on the same view model instance.
            _viewModel.OnActivated();
        }

        /// <summary>
        /// Handle Export XLSX button click
        /// Calls AnalyticsViewModel.ExportXlsxAsync()
        /// </summary>
        private async void OnExportXlsxClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                Log.Information("Export XLSX clicked");
                // While disabled the button raises no clicks, so a second export of the same
                // format can't start before this await finishes.
                ExportXlsxButton.IsEnabled = false;

                await _viewModel.ExportXlsxAsync();

                Log.Information("Export XLSX completed");
            }
            catch (Exception ex)
            {
                // Because the handler is async void, an exception that escaped here would have no
                // awaiting caller and would go to the UI context. Catching it means failures only
                // reach the log.
                Log.Error(ex, "Error exporting XLSX");
            }
            finally
            {
                // Runs on success and failure alike, so the button never stays disabled after an
                // error.
                ExportXlsxButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handle Export PDF button click
        /// Calls AnalyticsViewModel.ExportPdfAsync()
        /// </summary>
        private async void OnExportPdfClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                Log.Information("Export PDF clicked");
                ExportPdfButton.IsEnabled = false;

                await _viewModel.ExportPdfAsync();

                Log.Information("Export PDF completed");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting PDF");
            }
            finally
            {
                ExportPdfButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handle Export CSV button click
        /// Calls AnalyticsViewModel.ExportCsvAsync()
        /// </summary>
        private async void OnExportCsvClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                Log.Information("Export CSV clicked");
                ExportCsvButton.IsEnabled = false;

                // Unlike the XLSX and PDF handlers, no completion message is logged after this
                // await.
                await _viewModel.ExportCsvAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting CSV");
            }
            finally
            {
                ExportCsvButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handle Export JSON button click
        /// Calls AnalyticsViewModel.ExportJsonAsync()
        /// </summary>
        private async void OnExportJsonClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                Log.Information("Export JSON clicked");
                ExportJsonButton.IsEnabled = false;

                await _viewModel.ExportJsonAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting JSON");
            }
            finally
            {
                ExportJsonButton.IsEnabled = true;
            }
        }
    }
}
