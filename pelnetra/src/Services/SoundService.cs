/*
 * Plays an alarm sound file a given number of times with a two-second gap between plays. When the
 * file is missing it falls back to repeated system beeps. Each new playback stops the previous one
 * and registers a fresh TaskCompletionSource under a lock. That task finishes when the last repeat
 * ends, and it is canceled by Stop, by a media failure, or, in the file path, by CancelRepeat at
 * the next pause or at the end of the pause in progress. The MediaPlayer is created and torn
 * down on the WPF dispatcher, so Application.Current must exist.
 */
using System;
using System.IO;
using System.Media;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace pelnetra.Services
{
    [SupportedOSPlatform("windows")]
    public class SoundService
    {
        private MediaPlayer _currentPlayer;
        /// <summary>
        /// Checked by the beep loop and at each MediaEnded; setting it does not cut off the sound
        /// that is currently playing.
        /// </summary>
        private bool _cancelRepeat;
        /// <summary>
        /// Task of the playback in progress, null when idle; read and replaced only while holding
        /// _playbackSync.
        /// </summary>
        private TaskCompletionSource<bool> _playbackTcs;
        private readonly object _playbackSync = new object();

        public SoundService() { }

        public void Play(double volume, int repeatCount, string soundFileName = "sound.wav")
        {
            // Fire and forget: the returned task, including its cancellation, is discarded.
            _ = PlayAsync(volume, repeatCount, soundFileName);
        }

        public Task PlayAsync(double volume, int repeatCount, string soundFileName = "sound.wav")
        {
            return PlayWithMediaPlayer(volume, repeatCount, soundFileName);
        }

        public bool IsPlaying
        {
            get
            {
                // True from the moment a playback registers its task until that task is completed
                // or canceled.
                lock (_playbackSync) return _playbackTcs != null;
            }
        }

        public void TestPlay(double volume)
        {
            _ = PlayWithMediaPlayer(volume, 1, "sound.wav");
        }

        public void Stop()
        {
            StopCurrentPlayback(true);
        }

        public void CancelRepeat()
        {
            _cancelRepeat = true;
        }

        private Task PlayWithMediaPlayer(double volume, int repeatCount, string soundFileName)
        {
            // Cancels any earlier playback first, so a caller still awaiting it gets a canceled
            // task instead of waiting forever.
            StopCurrentPlayback(true);
            _cancelRepeat = false;

            // A repeat count of 0 or less still plays once.
            repeatCount = Math.Max(1, repeatCount);

            // 재생 완료를 대기할 수 있도록 TCS 등록
            var playbackTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // lock or the dispatcher callback that completes the task.
            lock (_playbackSync)
            {
                _playbackTcs = playbackTcs;
            }

            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Sound files are looked up in a sound folder next to the executable.
            string soundPath = Path.Combine(exeFolder, "sound", soundFileName);

            if (!File.Exists(soundPath))
            {
                // Missing file: beeps repeatCount times, 2 seconds apart, on a pool thread; with 3
                // repeats the task completes after about 6 seconds. A Stop or a new Play cancels
                // this task, and the loop then stops beeping.
                Task.Run(async () =>
                {
                    for (var i = 0; i < repeatCount; i++)
                    {
                        if (_cancelRepeat || playbackTcs.Task.IsCompleted) break;
                        SystemSounds.Beep.Play();
                        await Task.Delay(2000);
                    }
                    TryCompletePlayback(playbackTcs);
                });
                return playbackTcs.Task;
            }

            // Invoke runs synchronously on the UI thread, which owns the MediaPlayer, so the
            // player exists before this method returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _currentPlayer = new MediaPlayer();
                try
                {
                    _currentPlayer.Open(new Uri(soundPath, UriKind.Absolute));
                    _currentPlayer.Volume = volume;

                    // Counts replays after the first play. With repeatCount 3, the ends at
                    // playedCount 0 and 1 each trigger a replay and the end at playedCount 2
                    // completes, giving three plays.
                    int playedCount = 0;
                    _currentPlayer.MediaEnded += async (s, e) =>
                    {
                        if (_cancelRepeat)
                        {
                            StopCurrentPlayback(true);
                            return;
                        }

                        await Task.Delay(2000);

                        // During the delay, Stop or a new Play may have cleared or replaced the
                        // player, and this handler then leaves it alone; a CancelRepeat during the
                        // delay stops this playback as at the top of the handler.
                        if (_currentPlayer != s) return;
                        if (_cancelRepeat)
                        {
                            StopCurrentPlayback(true);
                            return;
                        }

                        if (playedCount < repeatCount - 1)
                        {
                            playedCount++;
                            _currentPlayer.Position = TimeSpan.Zero;
                            _currentPlayer.Play();
                        }
                        else
                        {
                            // 마지막 재생 완료
                            bool canceled = _cancelRepeat;
                            // Completing before stopping means StopCurrentPlayback(false) finds no
                            // task to touch, and the awaiter sees success.
                            if (!canceled)
                                TryCompletePlayback(playbackTcs);
                            StopCurrentPlayback(canceled);
                            if (canceled)
                                TryCompletePlayback(playbackTcs, true);
                        }
                    };

                    _currentPlayer.MediaFailed += (s, e) =>
                    {
                        StopCurrentPlayback(true);
                        TryCompletePlayback(playbackTcs, true);
                    };

                    _currentPlayer.Play();
                }
                catch (Exception)
                {
                    TryCompletePlayback(playbackTcs, true);
                }
            });

            return playbackTcs.Task;
        }

        private void StopCurrentPlayback(bool cancelTask = true)
        {
            // The player is stopped on the UI thread; the task is handled afterwards under the
            // lock.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_currentPlayer != null)
                {
                    _currentPlayer.Stop();
                    _currentPlayer.Close();
                    _currentPlayer = null;
                }
            });

            lock (_playbackSync)
            {
                // With cancelTask false, the current task is left for the caller to complete.
                if (cancelTask)
                {
                    _playbackTcs?.TrySetCanceled();
                    _playbackTcs = null;
                }
            }
        }

        private void TryCompletePlayback(TaskCompletionSource<bool> tcs, bool canceled = false)
        {
            lock (_playbackSync)
            {
                // Only the task that is still current may be completed; late events from a
                // replaced playback are ignored.
                if (_playbackTcs == tcs)
                {
                    // 취소된 경우
                    if (canceled) _playbackTcs.TrySetCanceled();
                    else _playbackTcs.TrySetResult(true);
                    _playbackTcs = null;
                }
            }
        }
    }
}
