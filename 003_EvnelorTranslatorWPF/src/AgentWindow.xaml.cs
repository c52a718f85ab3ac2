/*
 * Runs a small popup window that translates the main window's source text and lets the user pick
 * source and target languages, switching between a short translate view and a taller language
 * list. Setting IsOpen to true resets the layout, keeps the window inside the screen's working
 * area and records analytics. Opening the list animates the height up and moves the window up if
 * it would pass the bottom of the screen. Translate checks server availability and paid status in
 * the background, then checks limits and runs the online or offline translator on the dispatcher
 * and on a task, writing the result back to the main window. StaysOpen is forced to true during
 * translation and language selection so that losing focus does not close the popup, and it is
 * restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Evnelor.Translator.Common;
using Point = System.Drawing.Point;
using Size = System.Windows.Size;

namespace Evnelor.Translator.WPF
{
    public partial class AgentWindow : WindowBase, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Raised through OnPropertyChanged; the constructor makes the window its own DataContext,
        /// so bindings to IsBusy follow it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _isBusy;

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged; Translate sets it
        /// to true at the start and to false on each exit path.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private bool _isOpen;

        /// <summary>
        /// Visibility and the opening steps run only when the value actually changes, but an
        /// analytics event is recorded on every set, so setting true twice records "Shown" twice.
        /// </summary>
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen != value)
                {
                    _isOpen = value;

                    Visibility = _isOpen ? Visibility.Visible : Visibility.Collapsed;

                    if (_isOpen)
                    {
                        // The SizeChanged handler is detached while ResetToDefault sets the height
                        // back to TRANSLATE_HEIGHT, so that this reset does not also run
                        // RelocateWindowIfNeed.
                        SizeChanged -= AgentWindow_SizeChanged;
                        ResetToDefault(true);

                        // Topmost is forced to true around Show and Activate to bring the window
                        // to the front, then falls back to the pinned state.
                        Topmost = true;
                        Show();
                        Activate();
                        Topmost = _staysOpen;

                        SizeChanged += AgentWindow_SizeChanged;
                    }
                }

                if (_isOpen)
                {
                    _analyticsService?.RecordEvent("Agent", "Shown", new Dictionary<string, object>
                    {
                        {"language_from", _mainWindow.SourceLanguage?.Name},
                        {"language_to", _mainWindow.TargetLanguage?.Name}
                    });
                }
                else
                    _analyticsService?.RecordEvent("Agent", "Close");
            }
        }

        /// <summary>
        /// Position in device-independent units. The getter truncates Left and Top to int. The
        /// setter clamps the point into the working area of the screen that contains it, using the
        /// converted pixel point to find that screen.
        /// </summary>
        public Point Location
        {
            get => new Point((int)Left, (int)Top);
            set
            {
                InvalidateArrange();
                InvalidateMeasure();
                InvalidateVisual();

                // ActualWidth and ActualHeight are NaN or 0 before the first layout, so the set
                // Width and Height are used instead.
                double width = (!double.IsNaN(ActualWidth) && ActualWidth != 0) ? ActualWidth : Width;
                double height = (!double.IsNaN(ActualHeight) && ActualHeight != 0) ? ActualHeight : Height;

                double x = value.X;
                double y = value.Y;

                Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(new Point(ConvertHelper.TransformToPixels(x), ConvertHelper.TransformToPixels(y)));

                // The left edge is clamped first and the right edge second. Example: if the
                // working area right converts to 1920 and the width is 300, a requested X of 1800
                // gives Left = min(1620, 1800) = 1620. A window wider than the area takes the
                // second result.
                Left = Math.Max(ConvertHelper.TransformFromPixels(rect.Left), value.X);
                Left = Math.Min(ConvertHelper.TransformFromPixels(rect.Right) - width, Left);

                Top = Math.Max(ConvertHelper.TransformFromPixels(rect.Top), value.Y);
                Top = Math.Min(ConvertHelper.TransformFromPixels(rect.Bottom) - height, Top);

                Evnelor.Translator.Services.Logger.Log?.Info($"Show Agent Params L: left - {Left}, top - {Top}");
            }
        }

        /// <summary>
        /// Same clamping as Location, but the value is in screen pixels. It picks the screen
        /// directly, and each coordinate is converted from pixels before clamping; AnimateResize
        /// and AniHeight_Completed use the getter to find the current screen.
        /// </summary>
        public Point PixelLocation
        {
            get
            {
                return new Point(ConvertHelper.TransformToPixels(Left), ConvertHelper.TransformToPixels(Top));
            }

            set
            {
                InvalidateArrange();
                InvalidateMeasure();
                InvalidateVisual();

                double width = (!double.IsNaN(ActualWidth) && ActualWidth != 0) ? ActualWidth : Width;
                double height = (!double.IsNaN(ActualHeight) && ActualHeight != 0) ? ActualHeight : Height;

                Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(value);

                Left = Math.Max(ConvertHelper.TransformFromPixels(rect.Left), ConvertHelper.TransformFromPixels(value.X));
                Left = Math.Min(ConvertHelper.TransformFromPixels(rect.Right) - width, Left);

                Top = Math.Max(ConvertHelper.TransformFromPixels(rect.Top), ConvertHelper.TransformFromPixels(value.Y));
                Top = Math.Min(ConvertHelper.TransformFromPixels(rect.Bottom) - height, Top);

                Evnelor.Translator.Services.Logger.Log?.Info($"Show Agent Params PL: left - {Left}, top - {Top}");
            }
        }

        /// <summary>
        /// Also sets Topmost, so a pinned window stays above other windows and is not closed by
        /// popupWindow_Deactivated.
        /// </summary>
        public bool StaysOpen
        {
            get => _staysOpen;
            set => _staysOpen = Topmost = value;
        }

        #endregion Properties

        #region Private fields & Services

        /// <summary>
        /// 300 ms, shared by the storyboard and every key frame in AnimateResize.
        /// </summary>
        private readonly TimeSpan _animationDuration = new TimeSpan(0, 0, 0, 0, 300);
        /// <summary>
        /// Height of the translate view; ResetToDefault restores it.
        /// </summary>
        private const double TRANSLATE_HEIGHT = 129;
        /// <summary>
        /// Height of the language list view; AnimateResize animates to it and AniHeight_Completed
        /// fixes it in place.
        /// </summary>
        private const double SELECT_HEIGHT = 389;
        private readonly MainWindowNew _mainWindow;
        private readonly ImageSourceConverter _imageSourceConverter = new ImageSourceConverter();
        private readonly Evnelor.Translator.Common.IAnalyticsService _analyticsService
                                               = Evnelor.Translator.Common.GSP.Get<Evnelor.Translator.Common.IAnalyticsService>();

        /// <summary>
        /// Set by topBorder_MouseDown and read once by the next topBorder_MouseMove.
        /// </summary>
        private bool _mouseDown;
        /// <summary>
        /// True when the list was opened from the source language image. LanguageFilter and
        /// selectControl_SelectionChanged use it to decide which language is being chosen.
        /// </summary>
        private bool _sourceLanguageChanged;
        private bool _staysOpen = true;

        #endregion Private fields & Services

        #region Constructor

        /// <summary>
        /// The main window must be registered in GSP as a MainWindowNew before this window is
        /// built, because its AllLanguages is read right away as the list source.
        /// </summary>
        public AgentWindow()
        {
            DataContext = this;
            InitializeComponent();

            Topmost = true;
            Deactivated += popupWindow_Deactivated;
            SizeChanged += AgentWindow_SizeChanged;

            selectControl.btnClose.Click += btnCloseSelect_Click;
            translateControl.imgSourceLanguage.MouseLeftButtonDown += imgLanguage_MouseLeftButtonDown;
            translateControl.imgTargetLaguage.MouseLeftButtonDown += imgLanguage_MouseLeftButtonDown;
            translateControl.PreviewKeyDown += translateControl_PreviewKeyDown;

            _mainWindow = GSP.Get<IMainWindow>() as MainWindowNew;

            selectControl.FilterPredicate = LanguageFilter;
            selectControl.ItemsSource = _mainWindow.AllLanguages;
            selectControl.SelectionChanged += selectControl_SelectionChanged;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// While the source language is being picked, every item is shown. While the target is
        /// being picked, Language items with a null or empty Code are hidden, and items that are
        /// not a Language pass.
        /// </summary>
        private bool LanguageFilter(object item)
        {
            if (_sourceLanguageChanged)
            {
                return true;
            }
            else
            {
                var language = item as Language;
                return language == null || !String.IsNullOrEmpty(language.Code);
            }
        }

        /// <summary>
        /// Skips the first layout (previous height 0) and changes of 1 unit or less. Example: a
        /// change from 129 to 389 gives a diff of 260, so the window is relocated.
        /// </summary>
        public void AgentWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double diff = Math.Abs(e.NewSize.Height - e.PreviousSize.Height);

            if (e.PreviousSize.Height != 0 && diff > 1)
                RelocateWindowIfNeed(GetScreenRect());
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the reset has run at Render priority. It shows the
        /// translate view, sets the short height and clamps the position for the new size.
        /// </summary>
        public void ResetToDefault(bool restoreHeight = true)
        {
            Dispatcher?.Invoke(
                new Action(() =>
                    {
                        Height = TRANSLATE_HEIGHT;

                        selectControl.Visibility = Visibility.Hidden;
                        translateControl.Visibility = Visibility.Visible;

                        // Update layout and keep the window inside the screen
                        InvalidateArrange();
                        InvalidateMeasure();
                        InvalidateVisual();
                        // Assigning Location its own value reruns the setter's clamping against
                        // the new height.
                        Location = new Point(Location.X, Location.Y);

                        // Do this to avoid clumsy look when resize
                        SizeToContent = SizeToContent.Manual;
                        // Switching SizeToContent to Manual and back makes WPF size the window to
                        // its content again after the fixed Height assignment.
                        SizeToContent = SizeToContent.WidthAndHeight;
                    }), System.Windows.Threading.DispatcherPriority.Render);

            Thread.Sleep(10);
        }

        /// <summary>
        /// Clears any running Height and Top animations, then animates the height from the current
        /// value to SELECT_HEIGHT over 300 ms. FillBehavior.Stop drops the animated value at the
        /// end, which is why AniHeight_Completed sets Height itself.
        /// </summary>
        public void AnimateResize()
        {
            BeginAnimation(HeightProperty, null);
            BeginAnimation(TopProperty, null);

            // Get current height
            double currentHeight = (!double.IsNaN(ActualHeight) && ActualHeight != 0) ? ActualHeight : Height;

            // Animation setup
            Storyboard storyboard = new Storyboard
            {
                Duration = _animationDuration
            };

            DoubleAnimationUsingKeyFrames ani = new DoubleAnimationUsingKeyFrames
            {
                Duration = _animationDuration,
                FillBehavior = FillBehavior.Stop
            };
            ani.Completed += AniHeight_Completed;
            ani.KeyFrames.Add(new EasingDoubleKeyFrame(currentHeight, KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 0))));
            ani.KeyFrames.Add(new EasingDoubleKeyFrame(SELECT_HEIGHT, KeyTime.FromTimeSpan(_animationDuration)));
            Storyboard.SetTarget(ani, this);
            Storyboard.SetTargetProperty(ani, new PropertyPath(HeightProperty));
            storyboard.Children.Add(ani);

            // Move window to make sure it fits on screen
            double potentialTop = GetWindowTop(this);
            Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(PixelLocation);

            // Example: with the working area bottom converting to 1040, a current height of 129
            // and a top of 800, potentialBottom = 1040 - 389 = 651 and diff = 149, so Top animates
            // from 800 to 651.
            double potentialBottom = ConvertHelper.TransformFromPixels(rect.Bottom) - Math.Max(currentHeight, SELECT_HEIGHT);
            double diff = potentialTop - potentialBottom;

            if (diff > 0)
            {
                DoubleAnimationUsingKeyFrames aniTop = new DoubleAnimationUsingKeyFrames
                {
                    Duration = _animationDuration,
                    FillBehavior = FillBehavior.Stop
                };
                aniTop.KeyFrames.Add(new EasingDoubleKeyFrame(potentialTop, KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 0))));
                aniTop.KeyFrames.Add(new EasingDoubleKeyFrame(potentialTop - diff, KeyTime.FromTimeSpan(_animationDuration)));
                Storyboard.SetTarget(aniTop, this);
                Storyboard.SetTargetProperty(aniTop, new PropertyPath(TopProperty));
                storyboard.Children.Add(aniTop);
            }

            // SnapshotAndReplace takes over from any animation still holding these properties; the
            // last argument makes the storyboard controllable.
            storyboard.Begin(this, HandoffBehavior.SnapshotAndReplace, true);
        }

        /// <summary>
        /// Returns without doing anything if either language is null or the source text is blank.
        /// Otherwise the work runs in stages across a background task, the dispatcher and a second
        /// task.
        /// </summary>
        public async Task Translate()
        {
            if (_mainWindow.SourceLanguage != null && _mainWindow.TargetLanguage != null)
            {
                string translateText = _mainWindow.SourceText;
                string sourceCode = _mainWindow.SourceLanguage.Code;
                string targetCode = _mainWindow.TargetLanguage.Code;

                if (string.IsNullOrWhiteSpace(translateText))
                    return;

                IsBusy = true;

                // Holds the window open while message boxes or purchase prompts take focus; each
                // exit path restores the saved value.
                var temp = StaysOpen;
                StaysOpen = true;

                var onlineTranslationService = GSP.Get<IOnlineTranslationService>();
                var settingsService = GSP.Get<ISettingsService>();

                bool isOfflineTranslate = false;
                bool fullVersion = false;
                Exception error = null;


                // Server availability and paid status are fetched off the UI thread. A failure of
                // GetIsPaidVersion is stored in error instead of faulting the task, and it later
                // blocks the translation step.
                var prepareTask = Task.Run(async () =>
                {
                    isOfflineTranslate = onlineTranslationService == null || !onlineTranslationService.CheckServerAvailable();
                    try
                    {
                        fullVersion = await settingsService.GetIsPaidVersion();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

                // The continuation only queues the UI work with BeginInvoke, so the awaited task,
                // and Translate with it, completes before that work has run.
                await prepareTask.ContinueWith(t1 =>
                    {
                        if(t1.IsCompleted && !t1.IsFaulted && !t1.IsCanceled)
                        {
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(async () =>
                            {
                                // Offline translation needs a source language code, so a blank
                                // code shows an information message and stops.
                                if (isOfflineTranslate && string.IsNullOrWhiteSpace(sourceCode))
                                    {
                                        MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("_loc_offline_translate_auto_language_error")}", $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                                        StaysOpen = temp;
                                        IsBusy = false;

                                        return;
                                    }

                                    // Offline translation is only for the paid version; the
                                    // purchase prompt's result decides whether to go on.
                                    if (isOfflineTranslate && !fullVersion)
                                    {
                                        fullVersion = await TranslateHelper.PurchaseFullVersion1(linkClick: false, needDemo: true);
                                        if (!fullVersion)
                                        {
                                            StaysOpen = temp;
                                            IsBusy = false;

                                            return;
                                        }
                                    }

                                    if (!isOfflineTranslate)
                                    {
                                        // Limits are checked only for online translation; a
                                        // non-null result counts as an error and skips the
                                        // translation.
                                        error = await TranslateHelper.CheckLimits(_mainWindow.BackensterConfig, translateText, sourceCode, targetCode, fullVersion);
                                    }

                                    TranslateResponse translateResponse = null;
                                    if (error == null)
                                    {
                                        // The online service is used when the server answered;
                                        // otherwise the offline service comes from GSP.
                                        ITranslationService translationService = !isOfflineTranslate ? (ITranslationService)onlineTranslationService : GSP.Get<IOfflineTranslationService>();

                                        // Runs the blocking Translate call off the UI thread; an
                                        // exception is stored in error so the result handler can
                                        // show it.
                                        Task task = new Task(() =>
                                        {
                                            try
                                            {
                                                translateResponse = translationService.Translate(translateText, sourceCode, targetCode);
                                            }
                                            catch (Exception ex)
                                            {
                                                error = ex;
                                            }
                                        });
                                        task.Start();

                                        await task.ContinueWith(t2 =>
                                        {
                                            if(t2.IsCompleted && !t2.IsFaulted && !t2.IsCanceled)
                                            {
                                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                                                {
                                                    // Marks whether the result came from the offline
                                                    // service and records the target code before the
                                                    // response is processed.
                                                    if (translateResponse != null)
                                                    {
                                                        translateResponse.IsOffline = isOfflineTranslate;
                                                        translateResponse.To = targetCode;
                                                    }
                                                    string translateResult = translateResponse?.TranslatedText;

                                                    // The target text and history get the result only when
                                                    // there was no error and the result is not blank.
                                                    if (error == null && !string.IsNullOrWhiteSpace(translateResult))
                                                    {
                                                        TranslateHelper.ProcessTranslateResponse(translateResponse, _mainWindow.BackensterConfig);

                                                        _mainWindow.TargetText = translateResult;
                                                        _mainWindow.AddHistoryItem(_mainWindow.SourceText, translateResult, translateResponse.From, translateResponse.Transliteration);
                                                    }
                                                    else if (error != null)
                                                    {
                                                        // A failed translation clears the old result and is shown to the user.
                                                        _mainWindow.TargetText = string.Empty;
                                                        MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("msgErrorContent")} {error.Message}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }

                                                    StaysOpen = temp;
                                                    IsBusy = false;
                                                }));
                                            }
                                        });
                                    }

                                    // Reached on every path that gets this far, including when
                                    // error was already set and the translation block was skipped.
                                    // This can happen before the queued result handler runs, which
                                    // restores the same two values again.
                                    StaysOpen = temp;
                                    IsBusy = false;
                            }));
                        }
                    });
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reads Window's non-public _actualTop field by reflection; if the field were not found,
        /// GetValue on the null FieldInfo would throw.
        /// </summary>
        private double GetWindowTop(Window window)
        {
            FieldInfo fieldInfo = typeof(Window).GetField("_actualTop", BindingFlags.NonPublic | BindingFlags.Instance);
            return (double)fieldInfo.GetValue(window);
        }

        /// <summary>
        /// Once the Stop animation ends, Height is set to SELECT_HEIGHT for good. Top is then moved
        /// up if the bottom edge would fall below the working area, for example a top of 700 with a
        /// bottom limit of 651 becomes 651.
        /// </summary>
        private void AniHeight_Completed(object sender, EventArgs e)
        {
            // Need to set these to null then set the value, otherwise the window will not be draw correctly
            BeginAnimation(HeightProperty, null);
            BeginAnimation(TopProperty, null);

            Height = SELECT_HEIGHT;

            // Check if window out of bound after height resize
            double potentialTop = GetWindowTop(this);
            Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(PixelLocation);

            double potentialBottom = ConvertHelper.TransformFromPixels(rect.Bottom) - SELECT_HEIGHT;
            if (potentialBottom < potentialTop)
                Top = potentialBottom;
        }

        /// <summary>
        /// Flips the pin, swaps the pinned or unpinned icon to match and records the new state.
        /// </summary>
        private void btnTopmost_Click(object sender, RoutedEventArgs e)
        {
            StaysOpen = !StaysOpen;
            string imgPath = StaysOpen ? "pack://application:,,,/Translator.WPF;component/Resources/pinned.png"
                                       : "pack://application:,,,/Translator.WPF;component/Resources/unpinned.png";
            imgTopmost.Source = _imageSourceConverter.ConvertFromString(imgPath) as ImageSource;
            _analyticsService?.RecordEvent("Agent", StaysOpen ? "Pine on" : "Pine off");
        }

        /// <summary>
        /// Restores the main window if it is minimized, then brings it to the front.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Agent", "Click Main button");

            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }
            _mainWindow.Activate();
        }

        /// <summary>
        /// Resets to the translate view before hiding, so the next open starts from the short
        /// layout; IsOpen false also records "Close".
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            ResetToDefault();
            IsOpen = false;
        }

        /// <summary>
        /// Leaves the language list by restoring the translate view and height, without closing the
        /// window.
        /// </summary>
        private void btnCloseSelect_Click(object sender, RoutedEventArgs e) => ResetToDefault();

        private void imgLanguage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The flag is set before anything else, because LanguageFilter and the selection
            // handler both read it.
            _sourceLanguageChanged = sender == translateControl.imgSourceLanguage;
            selectControl.SelectedItem = _sourceLanguageChanged ? _mainWindow.SourceLanguage : _mainWindow.TargetLanguage;

            selectControl.Visibility = Visibility.Visible;
            translateControl.Visibility = Visibility.Hidden;

            // The list is made visible before the height grows, so it appears as the window
            // expands.
            AnimateResize();
            _analyticsService?.RecordEvent("Agent",
                                         _sourceLanguageChanged ? "Agent:  Click List language from"
                                                            : "Agent:  Click List language to");
        }

        /// <summary>
        /// Closes the popup on focus loss unless it is pinned or held open by Translate or the
        /// selection handler.
        /// </summary>
        private void popupWindow_Deactivated(object sender, EventArgs e)
        {
            if (!StaysOpen)
                IsOpen = false;
        }

        /// <summary>
        /// Pins the window while applying the choice. A source choice turns off auto-detect and is
        /// applied even if it is null. A target choice is applied only when it has a non-blank
        /// Code.
        /// </summary>
        private void selectControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var temp = StaysOpen;
            StaysOpen = true;

            Language newLanguage = selectControl.SelectedItem as Language;
            if (_sourceLanguageChanged)
            {
                _analyticsService?.RecordEvent("Agent", " List Language - Choice Language",
                                                new Dictionary<string, object> { { "language_from", newLanguage?.Name } });
                _mainWindow.GlobalTextAutodetect = false;
                _mainWindow.SourceLanguage = newLanguage;
            }
            else if (!string.IsNullOrWhiteSpace(newLanguage?.Code))
            {
                _analyticsService?.RecordEvent("Agent", " List Language - Choice Language",
                                                new Dictionary<string, object> { { "language_to", newLanguage?.Name } });
                _mainWindow.TargetLanguage = newLanguage;
            }

            // Goes back to the translate view before the pin is restored.
            btnCloseSelect_Click(sender, null);
            StaysOpen = temp;
            if (!_sourceLanguageChanged)
            {
                // Update and wait for all process
                InvalidateArrange();
                InvalidateMeasure();
                InvalidateVisual();
                // Only a target change starts a translation. It is queued at ApplicationIdle, so
                // it runs after the layout work and the view change.
                Dispatcher.BeginInvoke(new Action(async () => await Translate()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            _analyticsService?.RecordEvent("Agent", "Languages initialized",
                                                new Dictionary<string, object> { {_sourceLanguageChanged ? "language_from" : "language_to", newLanguage?.Name } });
        }

        private void topBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records whether the left button was pressed on the top border, so only presses that
            // start there can drag.
            _mouseDown = e.LeftButton == MouseButtonState.Pressed;
        }

        private void topBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _mouseDown)
            {
                // DragMove blocks until the button is released; the flag is then cleared, so later
                // moves need a new press on the border.
                DragMove();
            }
            _mouseDown = false;
        }

        /// <summary>
        /// Enter queues Translate at ApplicationIdle; the key is not marked handled, so the control
        /// still receives it.
        /// </summary>
        private async void translateControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                InvalidateArrange();
                InvalidateMeasure();
                InvalidateVisual();
                await Dispatcher.BeginInvoke(new Action(async () => await Translate()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the given name; the callers here pass only "IsBusy".
        /// </summary>
        protected void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }


        #endregion Private Methods
    }
}
