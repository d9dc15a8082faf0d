/*
 * Plays Ogg Vorbis files through one NAudio WaveOut reused for every track. Loading and starting
 * run on the thread pool, and the last requested volume is reapplied on each play. Errors and
 * stops are reported through events queued on pool threads.
 */
using System;
using System.Threading;
using NAudio.Vorbis;
using NAudio.Wave;

namespace Ixnevia
{
	public class VorbisAudio	
	{
		private bool _playing = false; 
		private WaveOut _waveOut = new WaveOut(); 
		private int _currentVolume = 100;
		private VorbisWaveReader _audioFile;

		public event Action<object> onStopped;
		public event Action<object> onError;

		public VorbisAudio()
		{
			_waveOut.PlaybackStopped += _waveOut_PlaybackStopped;
		}

		public void play(string file)
		{
			if (_playing)
			{
				// Stopping first lets the same WaveOut be initialised again; it also raises
				// PlaybackStopped.
				stop();
			}

			ThreadPool.QueueUserWorkItem(
				(_) =>
				{
					try
					{
						// Releases the previous track's reader before replacing it.
						_audioFile?.Dispose();
						_audioFile = new VorbisWaveReader(file); 
						_waveOut.Init(_audioFile);
						setVolume(_currentVolume);
						_waveOut.Play();
						_playing = true;
					}
					catch (Exception e)
					{
						FireErrorEvent(e.Message.ToString());
					}
				}
			);
		}

		public void stop()
		{
			try
			{
				_waveOut.Stop();
			}
			catch (Exception e)
			{
				FireErrorEvent(e.Message.ToString());
			}
		}

		public void setVolume(int volume)
		{
			_currentVolume = volume;
			ThreadPool.QueueUserWorkItem(
				(_) =>
				{
					try
					{
						// Maps the 0–100 scale to NAudio's 0–1 range, e.g. 50 becomes 0.5f.
						_waveOut.Volume = (float)volume / 100;
					}
					catch (Exception e)
					{
						FireErrorEvent(e.Message.ToString());
					}
				}
			);
		}

		private void FireErrorEvent(string reason)
		{
			if (onError != null)
			{
				ThreadPool.QueueUserWorkItem(
					(_) =>
					{
						onError(reason);
					}
				);
			}
		}

		private void _waveOut_PlaybackStopped(object sender, StoppedEventArgs e)
		{
			// Derived from the output's actual state rather than simply set to false.
			_playing = _waveOut.PlaybackState == PlaybackState.Playing;
			if (onStopped != null)
			{
				ThreadPool.QueueUserWorkItem(
					(_) =>
					{
						onStopped(null);
					}
				);
			}
		}
	}
}
