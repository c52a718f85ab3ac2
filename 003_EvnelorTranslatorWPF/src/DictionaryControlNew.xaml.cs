/*
 * A WPF user control that looks up a word and renders its dictionary entry into a rich text box.
 * The entry shows the headword, transcription, numbered meanings grouped by part of speech, quoted
 * examples with speak icons, synonyms and up to five sample sentences, and a list of related words
 * goes beside it. GetDictionaryAndMeanings is the single entry point. Button clicks, the Enter
 * key, a one-second typing timer, clicks on runs, text selection and list double-clicks all feed
 * it text. It runs the service calls on a background task, then builds the inlines on the
 * dispatcher, and a lookup counter discards stale results. Speech goes through the shared
 * SpeakHelper instance, whose Caller and SpeakCompleted event are used to swap speak icons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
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
	/// Interaction logic for DictionaryControlNew.xaml
	/// </summary>
	public partial class DictionaryControlNew : UserControl
	{
		public DictionaryControlNew()
		{
			InitializeComponent();
		}

		#region Dependency properties

		/// <summary>
		/// Lookups read Code for the service calls and TwoLetterCode to decide whether the language
		/// is supported.
		/// </summary>
		public static readonly DependencyProperty SourceLanguageProperty =
			DependencyProperty.Register("SourceLanguage", typeof(Language), typeof(DictionaryControlNew));

		public Language SourceLanguage
		{
			get { return (Language)GetValue(SourceLanguageProperty); }
			set
			{
				// The setter writes only when the new Language differs by the != operator, so
				// assigning the current value changes nothing.
				if (SourceLanguage != value)
				{
					SetValue(SourceLanguageProperty, value);
				}
			}
		}

		public static readonly DependencyProperty TargetLanguageProperty =
			DependencyProperty.Register("TargetLanguage", typeof(Language), typeof(DictionaryControlNew));

		public Language TargetLanguage
		{
			get { return (Language)GetValue(TargetLanguageProperty); }
			set
			{
				if (TargetLanguage != value)
				{
					SetValue(TargetLanguageProperty, value);
				}
			}
		}

		/// <summary>
		/// Set true while a lookup's background task runs, and false when its results render or
		/// when the source language is rejected.
		/// </summary>
		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register("IsBusy", typeof(bool), typeof(DictionaryControlNew));

		public bool IsBusy
		{
			get { return (bool)GetValue(IsBusyProperty); }
			set { SetValue(IsBusyProperty, value); }
		}

		/// <summary>
		/// Holds the text of the last lookup that rendered. GetDictionaryAndMeanings compares
		/// against it to skip repeats, and btnSpeak_Click speaks it when there is no headword.
		/// </summary>
		public string SourceText { get; private set; }

		#endregion

		/// <summary>
		/// Holds the headword returned by the lexical-meaning call for the rendered entry.
		/// btnSpeak_Click prefers it over SourceText, and every clear resets it to empty.
		/// </summary>
		private string _lexicalWord = string.Empty;
		// Each lookup takes the next number, and only the latest one renders its results.
		private int _lookupNumber;
		private readonly SolidColorBrush _grayBrush = Brushes.Gray;
		/// <summary>
		/// Used for synonyms and for the matches highlighted in sample sentences.
		/// </summary>
		private readonly SolidColorBrush _redBrush = new SolidColorBrush(Color.FromRgb(237, 72, 106));
		/// <summary>
		/// Example speak icons show this image when idle and the stop image while their example is
		/// being spoken.
		/// </summary>
		private readonly BitmapImage _blueSpeakBitmap = new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/2019/Sound_24px@2x-1.png"));
		private readonly BitmapImage _stopSpeakBitmap = new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/stop_small.png"));
		private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();

		/// <summary>
		/// Null arguments fall back to the text box text and the current languages, and force
		/// bypasses the repeat check. The method is async void, so callers cannot await it.
		/// Failures that escape the background task's own catches end in a message box.
		/// </summary>
		public async void GetDictionaryAndMeanings(string sourceText = null, Language sourceLang = null, Language targetLang = null, bool force = false)
		{
			_analyticsService?.RecordEvent("Main screen", "Dictionary panel - Use Dictionary");

			try
			{

				// Stopping the typing timer keeps a pending tick from starting a second lookup,
				// and it is also what ends the timer's repeating ticks.
				_timer?.Stop();

				// Only the text box fallback is trimmed; a passed sourceText is used as given and
				// also written back to the box.
				sourceText = sourceText ?? txtSynonyms.Text?.Trim();
				txtSynonyms.Text = sourceText;

				// Repeats are matched case-insensitively after trimming. For example, with
				// SourceText "Run", a timer tick for "run " becomes "RUN" on both sides and
				// returns early when no languages are passed. Enter passes force true and reloads.
				if (!IsVisible || string.IsNullOrWhiteSpace(sourceText)
					|| (sourceText?.Trim().ToUpperInvariant() == SourceText?.Trim().ToUpperInvariant()
						&& ((SourceLanguage == sourceLang && TargetLanguage == targetLang) || (sourceLang == null && targetLang == null))
						&& force == false))
				{
					return;
				}

				var onlineTranslationService = GSP.Get<IOnlineTranslationService>();
				// Without an online service, or when its server check fails, the lookup goes
				// offline.
				var isOfflineTranslate = onlineTranslationService == null || !onlineTranslationService.CheckServerAvailable();

				// The offline path continues only if PurchaseFullVersion1 returns true. Otherwise
				// the lookup ends with the panel untouched.
				if (isOfflineTranslate && !await TranslateHelper.PurchaseFullVersion1(false, true))
				{
					return;
				}


				// When online, the translation service itself is cast to the dictionary service.
				var dictionaryService = isOfflineTranslate
					? GSP.Get<IDictionaryService>()
					: (IDictionaryService)onlineTranslationService;

				if (string.IsNullOrWhiteSpace(sourceText) || dictionaryService == null)
				{
					return;
				}

				// The languages are applied before their codes are read, so the service calls use
				// the requested pair.
				if (sourceLang != null)
				{
					SourceLanguage = sourceLang;
				}

				if (targetLang != null)
				{
					TargetLanguage = targetLang;
				}

				var sourceCode = SourceLanguage?.Code;
				var targetCode = TargetLanguage?.Code;

				// This number is captured by the render callback and compared with the field when
				// that callback runs.
				var lookupNumber = ++_lookupNumber;
				lbDictionary.ItemsSource = null;
				// hack for removing event subscriptions
				var paragraph = rtbSynonymsResult.Document.Blocks.FirstBlock as Paragraph;
				// The old entry is cleared before the new one is fetched, so it disappears at
				// once. Clearing the inlines also drops the old speak images.
				paragraph?.Inlines.Clear();
				_lexicalWord = string.Empty;

				LexicalMeaningResponse lexicalMeaningResponse = null;
				SentencesByWordResponse sentencesByWordResponse = null;

				IEnumerable dictionary = null;

				// Only an English source renders. Any other language, or a null one, shows the
				// notice instead. Because the counter has already advanced, any earlier lookup
				// still in flight is discarded too.
				if (!string.Equals(SourceLanguage?.TwoLetterCode, "en"))
				{
					rtbSynonymsResult.Visibility = Visibility.Hidden;
					txtLanguageNotSupported.Visibility = Visibility.Visible;
					IsBusy = false;
					return;
				}
				rtbSynonymsResult.Visibility = Visibility.Visible;
				txtLanguageNotSupported.Visibility = Visibility.Collapsed;
				IsBusy = true;
				// Only a failure of the lexical-meaning call is recorded here. It hides the
				// meanings section while sentences and the word list can still render.
				Exception exception = null;
				var task = new Task(() =>
				{
					try
					{
						lexicalMeaningResponse = dictionaryService.GetLexicalMeaning(sourceText, sourceCode, targetCode);
					}
					catch (Exception error)
					{
						exception = error;
					}

					// If GetSentencesByWord throws, GetWordDictionary is not called, and both stay
					// null so their sections are skipped.
					try
					{
						sentencesByWordResponse = dictionaryService.GetSentencesByWord(sourceText, sourceCode, targetCode);
						dictionary = dictionaryService.GetWordDictionary(sourceText, sourceCode);
					}
					catch (Exception)
					{
					}
				});
				task.Start();
				// The continuation only queues the rendering with BeginInvoke, so this await
				// finishes before the panel is filled.
				await task.ContinueWith((t1) =>
				{
					// The task body catches its own exceptions, so it normally completes without
					// fault.
					if (t1.IsCompleted && !t1.IsFaulted && !t1.IsCanceled)
					{
						Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
						{
							// A later lookup has cleared the panel; its own results go there.
							if (lookupNumber != _lookupNumber)
							{
								return;
							}

							IsBusy = false;

							// Each entry pairs a part-of-speech name (Key) with its list of
							// meanings (Value).
							var partsOfSpeech = lexicalMeaningResponse?.Result?.PartsOfSpeech;
							if (partsOfSpeech != null && exception == null)
							{
								_lexicalWord = lexicalMeaningResponse?.Result?.Word;
								// The headword is drawn bold, four points larger than the
								// paragraph font, and the transcription two points larger, between
								// slashes.
								paragraph.Inlines.Add(new Run(lexicalMeaningResponse.Result.Word)
								{
									Foreground = Brushes.Black,
									FontWeight = FontWeights.Bold,
									FontSize = paragraph.FontSize + 4
								});

								paragraph.Inlines.Add(new LineBreak());

								if (!string.IsNullOrWhiteSpace(lexicalMeaningResponse.Result.Transcription))

								{
									paragraph.Inlines.Add(new Run("/" + lexicalMeaningResponse.Result.Transcription + "/")
									{
										FontSize = paragraph.FontSize + 2
									});

									paragraph.Inlines.Add(new LineBreak());
								}

								paragraph.Inlines.Add(new LineBreak());

								foreach (var part in partsOfSpeech)
								{
									paragraph.Inlines.Add(new Run(part.Key.ToUpperInvariant())
									{
										Foreground = Brushes.Green,
										FontSize = paragraph.FontSize + 1
									});

									paragraph.Inlines.Add(new LineBreak());
									// Numbering restarts at 1 for each part of speech, and a null
									// meaning is skipped without using a number.
									var index = 1;
									foreach (var meaning in part.Value)
									{
										if (meaning == null)
										{
											continue;
										}

										paragraph.Inlines.Add(new Run($"{index}. ")
										{
											Foreground = Brushes.Black
										});

										if (!string.IsNullOrWhiteSpace(meaning.Meaning))
										{
											// Parentheses and spaces are stripped only from the
											// ends. For example, "(to move fast \"he ran home\")"
											// becomes to move fast "he ran home". The first quote
											// is at 13, so the main meaning is "to move fast " and
											// the example is the 13 characters from index 13 to
											// 25, quotes included.
											var arrMeaning = meaning.Meaning.Trim(new char[] { '(', ')', ' ' });

											int examplePos = arrMeaning.IndexOf('\"');

											// The test is greater than zero, not zero or more, so
											// a meaning that starts with a quote is shown whole
											// with no example split out.
											string mainMeaning = examplePos > 0 ? arrMeaning.Substring(0, examplePos) : arrMeaning;
											paragraph.Inlines.Add(new Run(mainMeaning ?? "")
											{
												Foreground = Brushes.Black
											});

											if (examplePos > 0)
											{
												// line break before example, "Ah, are you stuck?"
												paragraph.Inlines.Add(new LineBreak());

												// The search resumes after each closing quote, so
												// every quoted example gets its own bullet line.
												// Text between examples is not shown.
												while (examplePos > -1)
												{
													// bullet and space
													paragraph.Inlines.Add(new Run(" • ")
													{
														Foreground = Brushes.Black,
														BaselineAlignment = BaselineAlignment.Center
													});

													var closingExampleQuote = arrMeaning.IndexOf('\"', examplePos + 1);
													// An example with no closing quote runs to the end.
													if (closingExampleQuote < 0)
													{
														// Using Length - 1 makes the substring below run
														// through the last character.
														closingExampleQuote = arrMeaning.Length - 1;
													}
													var example = arrMeaning.Substring(examplePos, closingExampleQuote - examplePos + 1);
													paragraph.Inlines.Add(new Run(example)
													{
														Foreground = _grayBrush,
														BaselineAlignment = BaselineAlignment.Center
													});

													// The Tag carries the example text, quotes included,
													// for speakImage_MouseLeftButtonDown to read back.
													var speakImg = new Image
													{
														Source = _blueSpeakBitmap,
														Width = 24,
														Margin = new Thickness(4, 0, 8, 0),
														Tag = example,
														Cursor = Cursors.Hand
													};

													RenderOptions.SetBitmapScalingMode(speakImg, BitmapScalingMode.HighQuality);
													speakImg.MouseLeftButtonDown += speakImage_MouseLeftButtonDown;

													paragraph.Inlines.Add(speakImg);
													paragraph.Inlines.Add(new LineBreak());

													examplePos = arrMeaning.IndexOf('\"', closingExampleQuote + 1);
												}
											}

											paragraph.Inlines.Add(new LineBreak());
										}

										// Entries equal to the looked-up text, after trimming and
										// ignoring case, are dropped. For example, "run, dash" for
										// "Run" leaves " dash", whose leading space the word split
										// below removes.
										var arrSyn = meaning.Syn.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
										var syns = arrSyn.Where(s => !string.IsNullOrWhiteSpace(s) && s.Trim().ToUpperInvariant() != sourceText?.Trim().ToUpperInvariant()).ToArray();

										if (syns.Length != 0)
										{
											paragraph.Inlines.Add(new Run("syn: "));

											for (int s = 0; s < syns.Length; s++)
											{
												var syn = syns[s];
												// Each word of a synonym becomes its own run styled
												// by SourceRunStyle from the control's resources,
												// with plain space runs joining the words of a
												// phrase.
												var words = syn.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
												for (int w = 0; w < words.Length; w++)
												{
													var word = words[w];
													var synonym = new Run(word)
													{
														Style = Resources["SourceRunStyle"] as Style,
														Foreground = _redBrush
													};

													paragraph.Inlines.Add(synonym);

													if (w != words.Length - 1)
													{
														var space = new Run(" ");
														paragraph.Inlines.Add(space);
													}
												}
												// comma and space for next synonym
												if (s != syns.Length - 1)
												{
													var comma = new Run(", ");
													paragraph.Inlines.Add(comma);
												}
											}

											paragraph.Inlines.Add(new LineBreak());
										}

										paragraph.Inlines.Add(new LineBreak());

										index++;
									}
								}
							}

							var sentencesByWord = sentencesByWordResponse?.Result;
							// Sentences render only with no error text and at least one result.
							// The heading is added only when meanings were shown above it.
							if (string.IsNullOrWhiteSpace(sentencesByWordResponse?.Err) && sentencesByWord != null && sentencesByWord.Length > 0)
							{
								if (partsOfSpeech != null && partsOfSpeech.Count > 0)
								{
									paragraph.Inlines.Add(new Run("SAMPLE SENTENCES")
									{
										Foreground = Brushes.Green,
										FontSize = paragraph.FontSize + 1
									});
									paragraph.Inlines.Add(new LineBreak());
									paragraph.Inlines.Add(new LineBreak());
								}

								// At most five sentences are shown, numbered from 1. Each shows
								// the source sentence with the looked-up text highlighted, then
								// its translation in gray.
								for (int i = 0; i < 5; i++)
								{
									if (i >= sentencesByWord.Length)
									{
										break;
									}

									var sentence = sentencesByWord[i];

									paragraph.Inlines.AddRange(HighlightWord(string.Format("{0}. {1}", i + 1, sentence.FromText), sourceText, _redBrush));
									paragraph.Inlines.Add(new LineBreak());
									paragraph.Inlines.Add(new Run(sentence.ToText)
									{
										Foreground = _grayBrush
									});
									paragraph.Inlines.Add(new LineBreak());
									paragraph.Inlines.Add(new LineBreak());
								}
							}

							if (dictionary != null)
							{
								// The word list receives focus and its first item is selected
								// whenever it has any items.
								lbDictionary.Focus();
								lbDictionary.ItemsSource = dictionary;
								if (lbDictionary.Items.Count > 0)
								{
									lbDictionary.SelectedIndex = 0;
								}
							}

							// SourceText is updated only after rendering, so a superseded or
							// unrendered lookup never counts as a repeat.
							SourceText = sourceText;

							// The languages are reapplied here because another call may have
							// changed them while the task ran.
							if (sourceLang != null)
							{
								SourceLanguage = sourceLang;
							}

							if (targetLang != null)
							{
								TargetLanguage = targetLang;
							}
						}));
					}
				});
			}
			catch (TranslateException error)
			{
				// A TranslateException shows only its message, while other exceptions below also
				// show the full exception text.
				MessageBox.Show(
					string.Format("{0} {1}",
						Application.Current.TryFindResource("msgErrorContent"),
						error.Message),
					string.Format("{0}",
						Application.Current.TryFindResource("_loc_alert_title_error")),
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					string.Format("{0} {1}\n{2} {3}",
						Application.Current.TryFindResource("msgErrorContent"),
						ex.Message,
						Application.Current.TryFindResource("msgDetailsContent"),
						ex.ToString()),
					string.Format("{0}",
						Application.Current.TryFindResource("_loc_alert_title_error")),
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Splits text into alternating plain and highlighted runs, matching the word literally and
		/// ignoring case. For "1. Run, run!" and "run", it yields "1. ", "Run", ", ", "run" and
		/// "!". Adjacent or edge matches produce empty runs. The iterator is lazy, so nothing is
		/// built until AddRange enumerates it.
		/// </summary>
		private static IEnumerable<Run> HighlightWord(string text, string word, Brush brush)
		{
			int pos = 0;
			var matches = Regex.Matches(text, Regex.Escape(word), RegexOptions.IgnoreCase);
			foreach (Match match in matches)
			{
				yield return new Run(text.Substring(pos, match.Index - pos));
				yield return new Run(match.Value) { Foreground = brush };
				pos = match.Index + match.Length;
			}

			yield return new Run(text.Substring(pos));
		}

		/// <summary>
		/// Exchanges the two languages so the next lookup goes in the other direction.
		/// </summary>
		public void SwapLangs()
		{
			var tmp = SourceLanguage;
			SourceLanguage = TargetLanguage;
			TargetLanguage = tmp;
		}
		/// <summary>
		/// Toggles speech for an example icon. If SpeakHelper is speaking for any caller, all
		/// speech is cancelled and this icon goes blue. Otherwise the Tag text is spoken with
		/// "en_GB", and on success this icon shows stop and becomes the Caller.
		/// </summary>
		private async void speakImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				var image = sender as Image;
				if (image != null)
				{
					if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
					{
						SpeakHelper.Instance.SpeakAsyncCancelAll();
						image.Source = _blueSpeakBitmap;
					}
					else
					{
						var textToSpeak = image?.Tag?.ToString();
						if (!string.IsNullOrWhiteSpace(textToSpeak))
						{
							var canSpeak = await SpeakHelper.Instance.Speak(textToSpeak, "en_GB");
							if (canSpeak)
							{
								image.Source = _stopSpeakBitmap;
								SpeakHelper.Instance.Caller = image;

								// The handler is removed before it is added, so repeated speaking
								// leaves a single subscription.
								SpeakHelper.Instance.SpeakCompleted -= SpeechSynthesizer_SpeakCompleted;
								SpeakHelper.Instance.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					string.Format("{0} {1}\n{2} {3}",
						Application.Current.TryFindResource("msgErrorContent"),
						ex.Message,
						Application.Current.TryFindResource("msgDetailsContent"),
						ex.ToString()),
					string.Format("{0}",
						Application.Current.TryFindResource("_loc_alert_title_error")),
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Puts the blue icon back on the Caller, but only when the Caller is an Image. The event
		/// can arrive off the UI thread, so the method re-enters itself through Dispatcher.Invoke.
		/// btnClear_Click also calls it directly with null event arguments.
		/// </summary>
		private void SpeechSynthesizer_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
		{
			if (this.CheckAccess())
			{
				var image = SpeakHelper.Instance.Caller as Image;
				if (image != null)
				{
					image.Source = _blueSpeakBitmap;
				}
			}
			else
			{
				this.Dispatcher.Invoke(
					() =>
				{
					SpeechSynthesizer_SpeakCompleted(sender, e);
				});
			}
		}

		/// <summary>
		/// This lookup is not forced, so it is skipped when the text repeats the rendered lookup.
		/// </summary>
		private void btnSynonyms_Click(object sender, RoutedEventArgs e)
		{
			GetDictionaryAndMeanings();
		}

		/// <summary>
		/// Enter forces a lookup. Any other key restarts a one-second timer, created lazily on this
		/// dispatcher, so the lookup fires a second after the last keystroke.
		/// </summary>
		private void txtSynonyms_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				GetDictionaryAndMeanings(null, null, null, true);
			}
			else
			{
				if (_timer == null)
					_timer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, timer_Tick, Dispatcher);

				_timer.Stop();
				_timer.Start();
			}
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			GetDictionaryAndMeanings();
		}

		bool _sourceClicked = false;
		bool _targetClicked = false;
		DispatcherTimer _timer;

		/// <summary>
		/// A non-empty selection starts a lookup only while one of the click flags is set. The
		/// target flag swaps the languages first, and both flags are cleared before the lookup.
		/// </summary>
		private void rtbSynonymsResult_SelectionChanged(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace(rtbSynonymsResult.Selection.Text) && (_sourceClicked || _targetClicked))
			{
                if (_targetClicked)
                {
                    SwapLangs();
                }

                _targetClicked = false;
                _sourceClicked = false;
                txtSynonyms.Text = rtbSynonymsResult.Selection.Text;
                GetDictionaryAndMeanings();
			}
		}

		private void TranslatedRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var run = sender as Run;
			// A run from the translated side swaps the languages so its text is looked up in the
			// other direction.
			if (run != null && !(e.ClickCount < 1))
			{
				SwapLangs();
				txtSynonyms.Text = run.Text;
				GetDictionaryAndMeanings();
			}
		}

		private void SourceRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var run = sender as Run;
			if (run != null && !(e.ClickCount < 1))
			{
				// A source-side run keeps the current languages and looks up its own text.
				txtSynonyms.Text = run.Text;
				GetDictionaryAndMeanings();
			}
		}

		private void imgLanguage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
		}

		private void lbDictionary_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (lbDictionary.SelectedItem != null)
			{
				// The selected entry's ToString text is looked up with the current languages. It
				// is not forced, so the entry already shown is skipped.
				GetDictionaryAndMeanings(lbDictionary.SelectedItem.ToString());
			}
		}

		private void btnClear_Click(object sender, RoutedEventArgs e)
		{
			// Nulling SourceText lets the next lookup of the same word run again.
			this.txtSynonyms.Text = this.SourceText = null;
			lbDictionary.ItemsSource = null;
			var paragraph = rtbSynonymsResult.Document?.Blocks?.FirstBlock as Paragraph;
			paragraph?.Inlines?.Clear();
			_lexicalWord = string.Empty;

			// Active speech is cancelled. When idle, the completion handler is called directly so
			// an example icon left as Caller goes back to blue.
			if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
			{
				SpeakHelper.Instance.SpeakAsyncCancelAll();
			}
			else
			{
				SpeechSynthesizer_SpeakCompleted(SpeakHelper.Instance, null);
			}
		}

		/// <summary>
		/// Speaks the headword, or SourceText when there is none, in the source language. On
		/// success the button is hidden and becomes the Caller. The analytics event is recorded
		/// even when nothing was spoken.
		/// </summary>
		private async void btnSpeak_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var btnSender = sender as Button;
				if (btnSender != null)
				{
					var textToSpeak = string.IsNullOrWhiteSpace(_lexicalWord) ? SourceText : _lexicalWord;
					var language = this.SourceLanguage;

					if (language != null && !string.IsNullOrWhiteSpace(textToSpeak))
					{
						var canSpeak = await SpeakHelper.Instance.Speak(textToSpeak, language);

						if (canSpeak)
						{
							btnSender.Visibility = Visibility.Collapsed;
							SpeakHelper.Instance.Caller = btnSender;

							SpeakHelper.Instance.SpeakCompleted -= SpeechSynthesizer_SpeakCompleted;
							SpeakHelper.Instance.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
						}
					}

					GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "click", "SpeakDictionary", null);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					string.Format("{0} {1}\n{2} {3}",
						Application.Current.TryFindResource("msgErrorContent"),
						ex.Message,
						Application.Current.TryFindResource("msgDetailsContent"),
						ex.ToString()),
					string.Format("{0}",
						Application.Current.TryFindResource("_loc_alert_title_error")),
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void btnSearch_Click(object sender, RoutedEventArgs e)
		{
			// Search always forces the lookup, so it reloads even when the text and languages have
			// not changed.
			GetDictionaryAndMeanings(null, null, null, true);
		}
	}
}
