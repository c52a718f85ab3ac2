using System;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// SoundPlayer with a cancellable awaited play that raises SoundFinished when the file's length
    /// has elapsed or playback is stopped.
    /// </summary>
    public class SoundPlayerEx : SoundPlayer
    {
        private CancellationTokenSource _tokenSource;
        private CancellationToken _ct;
        private bool _playingAsync = false;
        public bool PlayingAsync => _playingAsync;
        public event EventHandler SoundFinished;

        #region Ctor
        public SoundPlayerEx() : base() { }

        public SoundPlayerEx(string soundLocation) : base(soundLocation) { }

        #endregion

        public async Task PlayAsync()
        {
            // Ignored when no location is set or a play is already running.
            if ((!string.IsNullOrWhiteSpace(SoundLocation)) && !_playingAsync)
            {
                _tokenSource = new CancellationTokenSource();
                _ct = _tokenSource.Token;
                // The loop keeps its own token, so a play started after Stop does not hide the
                // cancellation from a loop that has not exited yet.
                var ct = _ct;

                _playingAsync = true;

                await Task.Run(async () =>
                {
                    try
                    {
                        // Play does not report when it ends, so the end is inferred by polling the
                        // clock every 10 ms until the file's length has passed.
                        double lenMs = SoundInfo.GetSoundLength(this.SoundLocation);
                        DateTime stopAt = DateTime.Now.AddMilliseconds(lenMs);

                        Play();
                        while (DateTime.Now < stopAt)
                        {
                            ct.ThrowIfCancellationRequested();
                            await Task.Delay(10);
                        }

                    }
                    catch (Exception)
                    {
                        // Reached on cancellation or when reading the length fails. A play that
                        // has already been followed by a new one leaves the new sound playing.
                        if (ct == _ct)
                            base.Stop();
                    }
                    finally
                    {
                        // A play cancelled by Stop was already reported there.
                        if (!ct.IsCancellationRequested)
                            OnSoundFinished();
                    }
                }, _ct);
            }
        }

        /// <summary>
        /// Hides SoundPlayer.Stop, so it runs only through a SoundPlayerEx reference. During an
        /// async play it only cancels, and the loop then stops the sound. SoundFinished fires here
        /// only, not again from the loop's finally.
        /// </summary>
        public void Stop()
        {
            if (_playingAsync)
            {
                _tokenSource.Cancel();
            }
            else
            {
                base.Stop();
            }

            OnSoundFinished();
        }

        protected virtual void OnSoundFinished()
        {
            _playingAsync = false;
            SoundFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
