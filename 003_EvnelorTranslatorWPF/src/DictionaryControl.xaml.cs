/*
 * Looks up a word and fills a rich-text panel with its headword, transcription, numbered meanings,
 * quoted examples, synonyms and sample sentences, plus a list box of related dictionary words.
 * Typing (after a one-second pause), Enter, the button, clicked word runs, text selection and list
 * double-clicks all go through GetDictionaryAndMeanings. It uses the online service when the
 * server answers, otherwise the offline dictionary service. Service calls run on a background
 * task, and the results are drawn back on the dispatcher. A lookup counter lets only the newest
 * call fill the panel. The speech handlers share SpeakHelper.Instance, store the image or button
 * that started speaking in its Caller, and restore the icons when SpeakCompleted fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Логика взаимодействия для DictionaryControl.xaml
    /// </summary>
    public partial class DictionaryControl : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// Registered without metadata, so it has no default value and no change callback; code
        /// reads it through the SourceLanguage wrapper.
        /// </summary>
        public static readonly DependencyProperty SourceLanguageProperty = DependencyProperty.Register("SourceLanguage", typeof(Language), typeof(DictionaryControl));
        public Language SourceLanguage
        {
            get { return (Language) GetValue(SourceLanguageProperty); }
            set
            {
                // Compares with != against the current value and calls SetValue only on a
                // difference, so reassigning the same language does nothing.
                if (SourceLanguage != value)
                {
                    SetValue(SourceLanguageProperty, value);
                }
            }
        }

        /// <summary>
        /// Same registration and guarded setter as SourceLanguage; SwapLangs exchanges the two
        /// through these setters.
        /// </summary>
        public static readonly DependencyProperty TargetLanguageProperty = DependencyProperty.Register("TargetLanguage", typeof(Language), typeof(DictionaryControl));
        public Language TargetLanguage
        {
            get { return (Language) GetValue(TargetLanguageProperty); }
            set
            {
                if (TargetLanguage != value)
                {
                    SetValue(TargetLanguageProperty, value);
                }
            }
        }
        #endregion

        /// <summary>
        /// Resolved once, in the constructor, through GSP.Get.
        /// </summary>
        IMainWindow _mainWindow;
        /// <summary>
        /// Created on the first non-Return key in txtSynonyms and restarted on every key after
        /// that. GetDictionaryAndMeanings stops it on entry, so each pause in typing starts one
        /// lookup.
        /// </summary>
        DispatcherTimer _timer;
        /// <summary>
        /// Headword returned by the last successful lexical lookup, and empty otherwise.
        /// btnSpeak_Click speaks it in place of SourceText, and SpeechSynthesizer_SpeakCompleted
        /// shows btnSpeakSource only when it is non-empty.
        /// </summary>
        string _lexicalWord = string.Empty;
        // Each lookup takes the next number, and only the latest one fills the panel.
        int _lookupNumber;
        /// <summary>
        /// Read by rtbSynonymsResult_SelectionChanged: a selection starts a lookup only while one
        /// of these is set, and a set _targetClicked swaps the languages first. Both are cleared
        /// there.
        /// </summary>
        bool _sourceClicked = false;
        bool _targetClicked = false;
        /// <summary>
        /// Text of the last lookup that finished rendering. It is compared, trimmed and
        /// upper-cased, to skip repeat lookups, is written only at the end of the dispatcher
        /// callback, and is reset to null by btnClear_Click.
        /// </summary>
        public string SourceText { get; private set; }

#pragma warning disable S1144 // Unused private types or members should be removed
        /// <summary>
        /// Output colours: gray for the transcription, blue for synonyms and translated sentences,
        /// brown for quoted examples and source sentences, and red-orange for the "syn:" label.
        /// </summary>
        SolidColorBrush _grayBrush = Brushes.Gray;
        SolidColorBrush _blueBrush = new SolidColorBrush(new Color { A = 255, R = 49, G = 143, B = 179 });
        SolidColorBrush _brownBrush = new SolidColorBrush(new Color { A = 255, R = 146, G = 105, B = 59 });
        SolidColorBrush _redOrangeBrush = new SolidColorBrush(Color.FromArgb(255, 225, 105, 91));

        /// <summary>
        /// Pack URIs into the Translator.WPF assembly's Resources folder. The blue icon marks an
        /// example that can be spoken, and the stop icon replaces it while that example is being
        /// spoken.
        /// </summary>
        BitmapImage _blueSpeakBitmap = new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/Volume-24.png"));
        BitmapImage _orangeSpeakBitmap = new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/Volume-24-orange.png"));
        BitmapImage _stopSpeakBitmap = new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/stop_small.png"));

        public DictionaryControl()
        {
            InitializeComponent();
            // Takes IMainWindow from the GSP locator when the control is built.
            _mainWindow = GSP.Get<IMainWindow>();
        }

        /// <summary>
        /// Null arguments mean: use the trimmed text of txtSynonyms and keep the current languages.
        /// force runs the lookup even when the text matches SourceText. Being async void, callers
        /// get control back at the first await and cannot observe completion; exceptions before the
        /// dispatched draw are shown here in a message box.
        /// </summary>
        public async void GetDictionaryAndMeanings(string sourceText = null, Language sourceLang = null, Language targetLang = null, bool force = false)
        {
            try
            {
                // Stops a pending debounce so the timer does not start a second lookup just after
                // this one.
                _timer?.Stop();

                // Only the text-box fallback is trimmed; a passed sourceText goes through as
                // given. Writing it back keeps the box in sync, for example after a list
                // double-click.
                sourceText = sourceText ?? txtSynonyms.Text?.Trim();
                txtSynonyms.Text = sourceText;
                
                // Обновляем только если не совпали
                if (IsVisible && !string.IsNullOrWhiteSpace(sourceText) &&
                    (force
                    || $"{sourceText?.Trim().ToUpperInvariant()}" != $"{SourceText?.Trim().ToUpperInvariant()}"
                    || ((sourceLang != SourceLanguage || targetLang != TargetLanguage) && (sourceLang != null || targetLang != null))
                    ))
                {
                    // Reached only while the control is visible and the text is not blank, and
                    // then only when forced, when the text differs case-insensitively from
                    // SourceText, or when a non-null language argument differs from the current
                    // pair. Example: SourceText "Run" and typed " run " both become "RUN", so
                    // without force nothing happens.
                    var onlineTranslationService = GSP.Get<IOnlineTranslationService>();
                    // Offline when no online service is registered or CheckServerAvailable returns
                    // false; this check runs on the UI thread before any await.
                    bool isOfflineTranslate = onlineTranslationService == null || !onlineTranslationService.CheckServerAvailable();
                    MainWindowNew mainWindow = Application.Current.MainWindow as MainWindowNew;
                    // On the offline path the lookup goes ahead only if
                    // TranslateHelper.PurchaseFullVersion1(false, true) returns true; otherwise it
                    // returns and leaves the panel unchanged.
                    if (isOfflineTranslate && !await TranslateHelper.PurchaseFullVersion1(false, true))
                    {
                        return;
                    }

                    // The online service is called through the same GetLexicalMeaning,
                    // GetSentencesByWord and GetWordDictionary methods as the offline one. If the
                    // chosen service is null, nothing further happens.
                    var dictionaryService = isOfflineTranslate ? GSP.Get<IDictionaryService>() : onlineTranslationService;
                    if (!string.IsNullOrWhiteSpace(sourceText) && dictionaryService != null)
                    {
                        // Languages are applied before the codes are read, so the task uses the
                        // new pair. The codes are copied into locals because dependency properties
                        // can only be read on the dispatcher thread.
                        if (sourceLang != null) SourceLanguage = sourceLang;
                        if (targetLang != null) TargetLanguage = targetLang;
                        var sourceCode = SourceLanguage?.Code;
                        var targetCode = TargetLanguage?.Code;
                        // Example: typing starts lookup 3, and Enter then starts lookup 4. When
                        // 3's results arrive, 3 != 4, so they are dropped and 4's fill the panel.
                        var lookupNumber = ++_lookupNumber;
                        // The old output is cleared and the speaker button hidden at once. Both
                        // progress indicators stay visible until the matching callback hides them.
                        lbDictionary.ItemsSource = null;
                        Paragraph paragraph = rtbSynonymsResult.Document.Blocks.FirstBlock as Paragraph;
                        paragraph.Inlines.Clear();
                        _lexicalWord = string.Empty;
                        btnSpeakSource.Visibility = Visibility.Hidden;
                        dictionaryProgress.Visibility = dictionaryProgress2.Visibility = Visibility.Visible;
                        LexicalMeaningResponse lexicalMeaningResponse = null;
                        SentencesByWordResponse sentencesByWordResponse = null;
                        IEnumerable dictionary = null;
                        Exception exception = null;
                        // A failure in GetLexicalMeaning is kept in exception, which suppresses
                        // the meanings section but still lets sentences and the word list load.
                        // GetSentencesByWord and GetWordDictionary share one try block, so a
                        // failure in the first also skips the second, and that error is dropped.
                        // These locals are captured and later read on the UI thread.
                        var task1 = new Task(() =>
                        {
                            try
                            {
                                lexicalMeaningResponse = dictionaryService.GetLexicalMeaning(sourceText, sourceCode, targetCode);
                            }
                            catch (Exception e)
                            {
                                exception = e;
                            }
                            try
                            {
                                sentencesByWordResponse = dictionaryService.GetSentencesByWord(sourceText, sourceCode, targetCode);
                                dictionary = dictionaryService.GetWordDictionary(sourceText, sourceCode);
                            }
                            catch (Exception)
                            {
                                //into nothing
                            }
                        });
                        task1.Start();
                        // The task catches its own errors, so it normally completes without fault.
                        // The continuation only queues the drawing with BeginInvoke and does not
                        // wait for it, so this await ends before the panel is filled. Exceptions
                        // raised inside the queued action do not reach this method's catch blocks.
                        await task1.ContinueWith(t1 =>
                        {
                            if (t1.IsCompleted && !t1.IsFaulted && !t1.IsCanceled)
                            {
                                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                                {
                                    // A later lookup has cleared the panel; its own results go there.
                                    if (lookupNumber != _lookupNumber) return;
                                    // Progress is hidden only by the current lookup, so a stale
                                    // callback cannot hide the spinner of a newer one.
                                    dictionaryProgress.Visibility = dictionaryProgress2.Visibility = Visibility.Hidden;
                                    // Meanings are drawn only when the response carries
                                    // PartsOfSpeech and GetLexicalMeaning did not throw.
                                    if (lexicalMeaningResponse?.Result?.PartsOfSpeech != null && exception == null)
                                    {
                                        _lexicalWord = lexicalMeaningResponse?.Result?.Word;
                                        btnSpeakSource.Visibility = Visibility.Visible;
                                        // The headword is drawn bold, 4 points larger than the
                                        // paragraph font. The transcription, if present, is
                                        // wrapped in slashes, 2 points larger and gray.
                                        paragraph.Inlines.Add(new Run(lexicalMeaningResponse.Result.Word) { Foreground = Brushes.Black, FontWeight = FontWeights.Bold, FontSize = paragraph.FontSize + 4 });
                                        paragraph.Inlines.Add(new LineBreak());
                                        if (!string.IsNullOrWhiteSpace(lexicalMeaningResponse.Result.Transcription))
                                        {
                                            paragraph.Inlines.Add(new Run($"/{lexicalMeaningResponse.Result.Transcription}/") { Foreground = _grayBrush, FontSize = paragraph.FontSize + 2 });
                                            paragraph.Inlines.Add(new LineBreak());
                                        }
                                        paragraph.Inlines.Add(new LineBreak());
                                        foreach (var po in lexicalMeaningResponse.Result.PartsOfSpeech)
                                        {
                                            // Each part-of-speech key becomes an upper-cased green
                                            // heading, followed by numbered entries. A null entry
                                            // is skipped without using up a number.
                                            paragraph.Inlines.Add(new Run(po.Key.ToUpperInvariant()) { Foreground = Brushes.Green, FontSize = paragraph.FontSize - 1, FontWeight = FontWeights.Bold });
                                            paragraph.Inlines.Add(new LineBreak());
                                            int count = 1;
                                            foreach (var posElement in po.Value)
                                            {
                                                if (posElement == null) continue;

                                                paragraph.Inlines.Add(new Run($"{count}. ") { Foreground = Brushes.Black });
                                                if (!string.IsNullOrWhiteSpace(posElement.Meaning))
                                                {
                                                    // Parentheses and spaces are trimmed from both ends.
                                                    // Text before the first quote is the gloss, and each
                                                    // quoted segment becomes a bullet with a speaker
                                                    // icon. Example: (to move fast "he runs" "run home")
                                                    // trims to a string with a quote at 13, so the gloss
                                                    // is "to move fast ". The first segment runs from 13
                                                    // to 21, and the next search from 22 finds the quote
                                                    // at 23. If the meaning starts with a quote,
                                                    // quoteIndex is 0, and the whole string is shown as
                                                    // a plain gloss.
                                                    var meaningString = posElement.Meaning.Trim('(', ')', ' ');
                                                    var quoteIndex = meaningString.IndexOf('"');
                                                    var secondPart = quoteIndex > 0 ? meaningString.Substring(0, quoteIndex) : meaningString;
                                                    paragraph.Inlines.Add(new Run($"{ secondPart}") { Foreground = Brushes.Black });
                                                    if (quoteIndex > 0)
                                                    {
                                                        paragraph.Inlines.Add(new LineBreak());
                                                        while (quoteIndex > -1)
                                                        {
                                                            paragraph.Inlines.Add(new Run(" • ") { Foreground = Brushes.Black, BaselineAlignment = BaselineAlignment.Center });
                                                            var nextQuoteIndex = meaningString.IndexOf('"', quoteIndex + 1);
                                                            // A quote with no closing quote runs to the end.
                                                            if (nextQuoteIndex < 0) nextQuoteIndex = meaningString.Length - 1;
                                                            var part = meaningString.Substring(quoteIndex, (nextQuoteIndex - quoteIndex) + 1);
                                                            paragraph.Inlines.Add(new Run($"{part}") { Foreground = _brownBrush, FontWeight = FontWeights.Bold, BaselineAlignment = BaselineAlignment.Center });

                                                            // The Tag holds the quoted segment, quote marks
                                                            // included. speakImage_MouseLeftButtonDown reads it
                                                            // back to speak it.
                                                            var speakImage = new Image
                                                            {
                                                                Source = _blueSpeakBitmap,
                                                                Width = 12,
                                                                Margin = new Thickness(4, 0, 8, 0),
                                                                Tag = part,
                                                                Cursor = Cursors.Hand,
                                                            };
                                                            // Sets high-quality scaling for the bitmap drawn at
                                                            // a width of 12.
                                                            RenderOptions.SetBitmapScalingMode(speakImage, System.Windows.Media.BitmapScalingMode.HighQuality);
                                                            speakImage.MouseLeftButtonDown += speakImage_MouseLeftButtonDown;
                                                            paragraph.Inlines.Add(speakImage);
                                                            // The search restarts after the closing quote. With
                                                            // an unclosed quote, nextQuoteIndex is the last
                                                            // index, so this search starts at Length, returns -1
                                                            // and ends the loop.
                                                            quoteIndex = meaningString.IndexOf('"', nextQuoteIndex + 1);
                                                        }
                                                    }
                                                    paragraph.Inlines.Add(new LineBreak());
                                                }

                                                // Syn is split on commas. Blank entries, and entries
                                                // equal to the looked-up text once trimmed and
                                                // upper-cased, are dropped. Example: "fast, quick ,
                                                // run" looked up as "run" keeps "fast" and " quick "
                                                // and renders "syn: fast, quick".
                                                string[] synonyms = posElement.Syn.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                                var synonymsFiltered = synonyms.Where(s => !string.IsNullOrWhiteSpace(s) && $"{s?.Trim().ToUpperInvariant()}" != $"{sourceText?.Trim().ToUpperInvariant()}").ToArray();
                                                if (synonymsFiltered.Length > 0)
                                                {
                                                    paragraph.Inlines.Add(new Run("syn: ") { Foreground = _redOrangeBrush });
                                                    for (int i = 0; i < synonymsFiltered.Length; i++)
                                                    {
                                                        var synonym = synonymsFiltered[i];
                                                        Run run;
                                                        // Each word of a synonym gets its own Run, styled
                                                        // with SourceRunStyle from this control's Resources.
                                                        // Splitting on spaces also drops the leading and
                                                        // trailing spaces, and single spaces and ", " are
                                                        // put back between the pieces.
                                                        var synonymParts = synonym.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                                        for (int j = 0; j < synonymParts.Length; j++)
                                                        {
                                                            var synonymPart = synonymParts[j];
                                                            run = new Run(synonymPart)
                                                            {
                                                                Style = Resources["SourceRunStyle"] as Style,
                                                                Foreground = _blueBrush,
                                                                FontWeight = FontWeights.Bold,
                                                            };
                                                            paragraph.Inlines.Add(run);
                                                            // end not last element
                                                            if (j != synonymParts.Length - 1)
                                                            {
                                                                run = new Run(" ");
                                                                paragraph.Inlines.Add(run);
                                                            }
                                                        }
                                                        // end not last element
                                                        if (i != synonymsFiltered.Length - 1)
                                                        {
                                                            run = new Run(", ");
                                                            paragraph.Inlines.Add(run);
                                                        }
                                                    }
                                                    paragraph.Inlines.Add(new LineBreak());
                                                }
                                                paragraph.Inlines.Add(new LineBreak());
                                                count++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no meanings the speaker still shows. btnSpeak_Click
                                        // then falls back to SourceText, which is set at the end
                                        // of this callback.
                                        btnSpeakSource.Visibility = Visibility.Visible;
                                    }

                                    // sentences
                                    if (sentencesByWordResponse != null && string.IsNullOrWhiteSpace(sentencesByWordResponse.Err) && sentencesByWordResponse.Result != null)
                                    {
                                        // Sentences are drawn only when Err is blank and Result is
                                        // not null; the loop shows at most the first five.
                                        paragraph.Inlines.Add(new Run("SAMPLE SENTENCES") { Foreground = Brushes.Green, FontSize = paragraph.FontSize - 1, FontWeight = FontWeights.Bold });
                                        paragraph.Inlines.Add(new LineBreak());
                                        paragraph.Inlines.Add(new LineBreak());
                                        for (int i = 0; i < 5; i++)
                                        {
                                            if (i >= sentencesByWordResponse.Result.Length)
                                            {
                                                break;
                                            }
                                            var item = sentencesByWordResponse.Result[i];
                                            paragraph.Inlines.Add(new Run($"{i + 1}. {item.FromText}") { Foreground = _brownBrush, FontWeight = FontWeights.Bold });
                                            paragraph.Inlines.Add(new LineBreak());
                                            paragraph.Inlines.Add(new Run($"{item.ToText}") { Foreground = _blueBrush, FontWeight = FontWeights.Bold });
                                            paragraph.Inlines.Add(new LineBreak());
                                            paragraph.Inlines.Add(new LineBreak());
                                        }
                                    }

                                    // A null dictionary leaves the list empty, as cleared at the
                                    // start. Otherwise the list takes focus and selects its first
                                    // item, if any.
                                    if (dictionary != null)
                                    {
                                        lbDictionary.Focus();
                                        lbDictionary.ItemsSource = dictionary;
                                        if (lbDictionary.Items.Count > 0)
                                            lbDictionary.SelectedIndex = 0;
                                    }

                                    // SourceText and the languages are committed only here, after
                                    // drawing. A lookup that is dropped as stale, or whose task
                                    // faulted, leaves SourceText as it was, so asking again for
                                    // the same text still runs.
                                    SourceText = sourceText;
                                    if (sourceLang != null) SourceLanguage = sourceLang;
                                    if (targetLang != null) TargetLanguage = targetLang;
                                }));
                            }
                        });
                    }
                }
            }
            catch (TranslateException error)
            {
                // A TranslateException shows only its message. Other exceptions below add the full
                // details. The texts come from resources through TryFindResource, and the "" +
                // turns a missing title into an empty string.
                MessageBox.Show(string.Format("{0} {1}", Application.Current.TryFindResource("msgErrorContent"), error.Message), "" + Application.Current.TryFindResource("msgErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}", Application.Current.TryFindResource("msgErrorContent"), ex.Message, Application.Current.TryFindResource("msgDetailsContent"), ex.ToString()), "" + Application.Current.TryFindResource("msgErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exchanges the pair through the guarded setters. It does not start a lookup itself; its
        /// callers follow it with GetDictionaryAndMeanings.
        /// </summary>
        public void SwapLangs()
        {
            var temp = SourceLanguage;
            SourceLanguage = TargetLanguage;
            TargetLanguage = temp;
        }

        /// <summary>
        /// Works as a toggle. If the synthesizer is speaking anything, all speech is cancelled and
        /// this icon goes back to blue. Otherwise the image's Tag is spoken with the fixed "en_GB"
        /// voice argument. On success the icon becomes the stop icon, the image is stored as
        /// Caller, and the completion handler is detached and reattached, so it is attached only
        /// once.
        /// </summary>
        private async void speakImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var speakImage = sender as Image;
                if (speakImage != null)
                {
                    var state = SpeakHelper.Instance.State;
                    if (state == System.Speech.Synthesis.SynthesizerState.Speaking)
                    {
                        SpeakHelper.Instance.SpeakAsyncCancelAll();
                        speakImage.Source = _blueSpeakBitmap;
                    }
                    else
                    {
                        var part = speakImage?.Tag?.ToString();
                        if (!string.IsNullOrWhiteSpace(part))
                        {
                            var result = await SpeakHelper.Instance.Speak(part, "en_GB", null);
                            if (result)
                            {
                                speakImage.Source = _stopSpeakBitmap;
                                SpeakHelper.Instance.Caller = speakImage;
                                SpeakHelper.Instance.SpeakCompleted -= SpeechSynthesizer_SpeakCompleted;
                                SpeakHelper.Instance.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}", Application.Current.TryFindResource("msgErrorContent"), ex.Message, Application.Current.TryFindResource("msgDetailsContent"), ex.ToString()), "" + Application.Current.TryFindResource("msgErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The event may arrive off the UI thread; if so, the handler runs itself again there
        /// through Dispatcher.Invoke. Clear and stop also call it directly, with null arguments, to
        /// reset the icons. It restores Caller's icon if Caller is an Image, hides the stop button,
        /// and shows the speaker only when _lexicalWord is not empty.
        /// </summary>
        private void SpeechSynthesizer_SpeakCompleted(object sender, System.Speech.Synthesis.SpeakCompletedEventArgs e)
        {
            if (CheckAccess())
            {
                var speakImage = SpeakHelper.Instance.Caller as Image;
                if (speakImage != null)
                    speakImage.Source = _blueSpeakBitmap;
                btnStopSpeakSource.Visibility = Visibility.Collapsed;
                btnSpeakSource.Visibility = string.IsNullOrWhiteSpace(_lexicalWord) ? Visibility.Collapsed : Visibility.Visible;
                btnSpeakSource.IsEnabled = true;
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    SpeechSynthesizer_SpeakCompleted(sender, e);
                }));
            }
        }

        /// <summary>
        /// Runs itself again on the dispatcher thread when called from another thread, since
        /// IsVisible and the language properties must be read there.
        /// </summary>
        private void mainWindow_LanguagePairChanged(Language arg1, Language arg2)
        {
            if (CheckAccess())
            {
                if (!IsVisible && SourceLanguage != null && TargetLanguage != null)
                    return;
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    mainWindow_LanguagePairChanged(arg1, arg2);
                }));
            }
        }

        private void btnDictionaryLangs_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSynonyms_Click(object sender, RoutedEventArgs e)
        {
            // Not forced, so pressing the button for unchanged text does nothing.
            GetDictionaryAndMeanings(null, null, null, false);
        }

        private void txtSynonyms_KeyDown(object sender, KeyEventArgs e)
        {
            // Return forces a lookup even for the same text. Any other key restarts the one-second
            // timer. Example: typing "cat" quickly restarts it at each key, and the lookup fires
            // one second after "t".
            if (e.Key == Key.Return)
                GetDictionaryAndMeanings(null, null, null, true);
            else
            {
                if (_timer == null)
                    _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, timer_Tick, Dispatcher);
                _timer.Stop();
                _timer.Start();
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // The timer is not stopped here; GetDictionaryAndMeanings stops it on entry, so each
            // pause in typing causes a single tick.
            GetDictionaryAndMeanings(null, null, null, false);
        }

        private void rtbSynonymsResult_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Acts only when the selection is not blank and one of the click flags is set. The
            // target flag swaps the languages before the selected text is looked up.
            if (!string.IsNullOrWhiteSpace(rtbSynonymsResult.Selection.Text) && (_sourceClicked || _targetClicked))
            {
                if (_targetClicked)
                    SwapLangs();
                _targetClicked = false;
                _sourceClicked = false;
                txtSynonyms.Text = rtbSynonymsResult.Selection.Text;
                GetDictionaryAndMeanings(null, null, null, false);
            }
        }

        private void TranslatedRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var run = sender as Run;
            // ClickCount >= 1 holds for any click. The swap makes the clicked translated word the
            // source, so it is looked up in the reverse direction.
            if (run != null && e.ClickCount >= 1)
            {
                SwapLangs();
                txtSynonyms.Text = run.Text;
                GetDictionaryAndMeanings(null, null, null, false);
            }
        }

        private void SourceRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var run = sender as Run;
            if (run != null && e.ClickCount >= 1)
            {
                // Looks up the clicked word in the current direction.
                txtSynonyms.Text = run.Text;
                GetDictionaryAndMeanings(null, null, null, false);
            }
        }

        private void imgLanguage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void lbDictionary_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lbDictionary.SelectedItem != null)
            {
                // The item's ToString becomes sourceText, which GetDictionaryAndMeanings also
                // writes into the text box.
                GetDictionaryAndMeanings(lbDictionary.SelectedItem.ToString(), null, null, false);
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Setting SourceText to null makes the next lookup of the same word run again.
            txtSynonyms.Text = SourceText = null;
            lbDictionary.ItemsSource = null;
            (rtbSynonymsResult.Document?.Blocks?.FirstBlock as Paragraph)?.Inlines?.Clear();
            _lexicalWord = string.Empty;
            // If speech is running it is cancelled; otherwise the completion handler is called
            // directly so the icons and buttons reset. Both speak buttons are then collapsed
            // regardless.
            if (SpeakHelper.Instance.State == System.Speech.Synthesis.SynthesizerState.Speaking)
                SpeakHelper.Instance.SpeakAsyncCancelAll();
            else
                SpeechSynthesizer_SpeakCompleted(SpeakHelper.Instance, null);
            btnStopSpeakSource.Visibility = btnSpeakSource.Visibility = Visibility.Collapsed;
        }

        private async void btnSpeak_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                if (button != null)
                {
                    // Speaks the headword from the last response, or SourceText when there was
                    // none, in SourceLanguage; nothing is spoken without both.
                    var text = string.IsNullOrWhiteSpace(_lexicalWord) ? SourceText : _lexicalWord;
                    var lang = SourceLanguage;
                    if (lang != null && !string.IsNullOrWhiteSpace(text))
                    {
                        var result = await SpeakHelper.Instance.Speak(text, lang, null);
                        if (result)
                        {
                            // On success the clicked button hides, btnSpeakSource is disabled, and
                            // the stop button shows only when the clicked button is
                            // btnSpeakSource. The completion handler later undoes this.
                            button.Visibility = Visibility.Collapsed;
                            btnSpeakSource.IsEnabled = false;
                            btnStopSpeakSource.Visibility = button == btnSpeakSource ? Visibility.Visible : Visibility.Collapsed;
                            SpeakHelper.Instance.Caller = button;
                            SpeakHelper.Instance.SpeakCompleted -= SpeechSynthesizer_SpeakCompleted;
                            SpeakHelper.Instance.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
                        }
                    }
                    // Recorded for every click from a Button, whether or not anything was spoken.
                    GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "click", "SpeakDictionary");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}", Application.Current.TryFindResource("msgErrorContent"), ex.Message, Application.Current.TryFindResource("msgDetailsContent"), ex.ToString()), "" + Application.Current.TryFindResource("msgErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnStopSpeak_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is speaking, the completion handler is called directly so the buttons
            // still return to their idle state.
            if (SpeakHelper.Instance.State == System.Speech.Synthesis.SynthesizerState.Speaking)
                SpeakHelper.Instance.SpeakAsyncCancelAll();
            else
                SpeechSynthesizer_SpeakCompleted(SpeakHelper.Instance, null);
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "click", "StopSpeakDictionary");
        }
#pragma warning restore S1144 // Unused private types or members should be removed
    }
}
