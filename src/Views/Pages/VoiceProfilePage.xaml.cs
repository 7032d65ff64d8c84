/*
 * Code-behind that takes its view model from the app's service container and pushes view-model
 * events straight into named controls. The constructor resolves the view model, sets it as
 * DataContext and subscribes the handlers once. Each navigation to the page then calls OnActivated
 * on the view model. Item clicks in the profile list are forwarded to the view model's select
 * command.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.ViewModels;
using Serilog;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// Voice Profile page: record voice + test TTS playback.
    /// </summary>
    public sealed partial class VoiceProfilePage : Page
    {
        private VoiceProfileViewModel _viewModel;
        public VoiceProfileViewModel ViewModel => _viewModel;

        public VoiceProfilePage()
        {
            this.InitializeComponent();
            // Throws if the current application is not App or the container returns no
            // VoiceProfileViewModel, so the page never runs without a view model.
            _viewModel = (Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService(typeof(VoiceProfileViewModel)) as VoiceProfileViewModel
                ?? throw new InvalidOperationException("VoiceProfileViewModel not found");
            DataContext = _viewModel;
            WireUpBindings();
            Log.Information("VoiceProfilePage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _viewModel.OnActivated();
        }

        /// <summary>
        /// Each hookup is skipped without error when its named control is missing or has another
        /// type. Controls keep their markup values until the view model first raises the matching
        /// event.
        /// </summary>
        private void WireUpBindings()
        {
            // Wire up recording timer
            if (this.FindName("RecordingTimer") is TextBlock timerBlock)
            {
                // Example: 75 seconds elapsed of a 3-minute maximum shows 01:15 / 03:00. The
                // escaped colons are literal separators in the TimeSpan format.
                _viewModel.RecordingTimeUpdated += (sender, times) =>
                    timerBlock.Text = $"{times.Elapsed:mm\\:ss} / {times.Max:mm\\:ss}";
            }

            // Wire up recording progress
            if (this.FindName("RecordingProgress") is ProgressBar progBar)
            {
                // Progress is given in seconds, including fractions, so the bar's range has to be
                // in seconds too.
                _viewModel.RecordingProgressUpdated += (sender, elapsed) =>
                    progBar.Value = elapsed.TotalSeconds;
            }

            // Wire up recording status
            if (this.FindName("RecordingStatus") is TextBlock statusBlock)
            {
                _viewModel.StatusMessageChanged += (sender, msg) => statusBlock.Text = msg;
            }

            // Wire up playback status
            if (this.FindName("PlaybackStatus") is TextBlock playStatusBlock)
            {
                _viewModel.PlaybackStatusChanged += (sender, msg) => playStatusBlock.Text = msg;
            }

            // Wire up profile name display
            if (this.FindName("CurrentProfileName") is TextBlock profileNameBlock)
            {
                _viewModel.CurrentProfileUpdated += (sender, name) =>
                    profileNameBlock.Text = string.IsNullOrEmpty(name) ? "No profile selected" : name;
            }

            // Wire up voices count; the event follows every reload of the list.
            if (this.FindName("VoicesCount") is TextBlock countBlock)
            {
                _viewModel.VoicesAvailabilityChanged += (sender, hasVoices) =>
                    countBlock.Text = $"{_viewModel.VoiceProfiles.Count} voices";
            }

            // Wire up voices availability banner
            if (this.FindName("NoVoicesBanner") is Border banner)
            {
                // This is a second subscriber to the same event. The banner is visible only when
                // the flag reports no voices.
                _viewModel.VoicesAvailabilityChanged += (sender, hasVoices) =>
                    banner.Visibility = hasVoices ? Visibility.Collapsed : Visibility.Visible;
            }

            // Wire up button states
            if (this.FindName("StartRecordButton") is Button startBtn &&
                this.FindName("StopRecordButton") is Button stopBtn)
            {
                _viewModel.RecordingStateChanged += (sender, isRecording) =>
                {
                    // The two buttons are kept in opposite states, so only one of start and stop
                    // is enabled at a time. Both buttons must be found for either to be wired.
                    startBtn.IsEnabled = !isRecording;
                    stopBtn.IsEnabled = isRecording;
                };
            }

            if (this.FindName("PlayTestButton") is Button playBtn &&
                this.FindName("StopPlayButton") is Button stopPlayBtn)
            {
                _viewModel.PlaybackStateChanged += (sender, isPlaying) =>
                {
                    // Playback buttons follow the same rule: only one of play and stop is enabled
                    // at a time.
                    playBtn.IsEnabled = !isPlaying;
                    stopPlayBtn.IsEnabled = isPlaying;
                };
            }

            Log.Information("VoiceProfilePage bindings wired");
        }

        /// <summary>
        /// Clicking a profile makes it the voice in use.
        /// </summary>
        private void VoiceProfilesList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Clicks on items of any other type are ignored.
            if (e.ClickedItem is VoiceProfileItem profile)
                _viewModel.SelectVoiceCommand.Execute(profile);
        }
    }
}
