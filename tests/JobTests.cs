/*
 * Integration tests for Downloader and VorbisAudio, with a fresh fixture per test. The constructor
 * makes a random temp folder and starts an HttpListener on a free loopback port, which Serve
 * answers from the test output directory. Listen creates the object under test and queues every
 * event it raises as "name: value" text. Until reads that queue up to a wanted event, and
 * VolumeBecomes polls the system wave-out volume. Dispose closes the listener, which ends Serve,
 * and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Ixnevia.Tests
{
	public class JobTests : IDisposable
	{
		/// <summary>
		/// Serve appends the request's absolute path, which starts with "/", so "/archive.7z"
		/// becomes ".../bin/" + "/archive.7z".
		/// </summary>
		private static readonly string kData = AppDomain.CurrentDomain.BaseDirectory + "/";
		/// <summary>
		/// Event handlers add to this from whatever thread raises them; Until takes from it with a
		/// timeout.
		/// </summary>
		private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _url;

		[DllImport("winmm.dll")]
		private static extern int waveOutGetVolume(IntPtr device, out uint volume);

		public JobTests()
		{
			Directory.CreateDirectory(_folder);
			// Port 0 lets the OS pick a free port; it is read and released so the HttpListener can
			// take it.
			var port = new TcpListener(IPAddress.Loopback, 0);
			port.Start();
			_url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
			port.Stop();
			_listener.Prefixes.Add(_url);
			_listener.Start();
			// Runs on its own thread because GetContext blocks.
			new Thread(Serve).Start();
		}

		public void Dispose()
		{
			_listener.Close();
			Directory.Delete(_folder, true);
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					// Blocks until a request arrives; once Dispose closes the listener this
					// throws, and the empty catch ends the thread.
					var context = _listener.GetContext();
					string file = kData + context.Request.Url.AbsolutePath;
					// The 200 ms delay keeps a download running, which the already_downloading
					// check in DownloadReportsASecondCallAndAFailedUrl depends on.
					Thread.Sleep(200);
					context.Response.StatusCode = File.Exists(file) ? 200 : 404;
					context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : new byte[0], false);
				}
			}
			catch (Exception)
			{
			}
		}

		private T Listen<T>(Func<T> create)
		{
			// Cleared before create runs, so the target finds no SynchronizationContext on this
			// thread when it is constructed.
			SynchronizationContext.SetSynchronizationContext(null);
			T target = create();
			foreach (var info in typeof(T).GetEvents())
			{
				string name = info.Name;
				// Each event must be an Action<object>, or AddEventHandler throws; a null value
				// gives "name: ", as the "onStopped: " checks expect.
				info.AddEventHandler(target, (Action<object>)(value => _events.Add(name + ": " + value)));
			}
			return target;
		}

		private string Until(string name)
		{
			// Events before the match are consumed too; with "onDownloadProgress: 50" then
			// "onDownloadComplete: x" queued, Until("onDownloadComplete") returns both lines
			// joined by "\n", and Substring(1) drops the leading "\n".
			string lines = "", line;
			do
			{
				// Each wait allows 10 s; a timeout fails the test.
				Assert.True(_events.TryTake(out line, 10000));
				lines += "\n" + line;
			}
			while (!line.StartsWith(name));
			return lines.Substring(1);
		}

		private static bool VolumeBecomes(uint expected)
		{
			uint volume = 0;
			// Device zero; a return of 0 means success, and the value packs the left channel in
			// the low word and the right in the high word, so 0x3FFF3FFF is 0x3FFF on both. Polls
			// for up to 5 s.
			return SpinWait.SpinUntil(() => waveOutGetVolume(IntPtr.Zero, out volume) == 0 && volume == expected, 5000);
		}

		[Fact]
		public void DownloadSavesTheServedBytesWithProgress()
		{
			string file = Path.Combine(_folder, "copy.7z");
			Listen(() => new Downloader()).downloadFile(_url + "archive.7z", file, false);
			string lines = Until("onDownloadComplete");
			Assert.EndsWith("onDownloadComplete: " + file, lines);
			// Progress may come before completion, so it is already in lines, or after it, so it
			// is waited for.
			Assert.StartsWith("onDownloadProgress: ", lines.Contains("Progress") ? lines : Until("onDownloadProgress"));
			Assert.Equal(File.ReadAllBytes(kData + "archive.7z"), File.ReadAllBytes(file));
		}

		[Fact]
		public void DownloadWithInflateUnpacksIntoTheFolder()
		{
			var downloader = Listen(() => new Downloader());
			downloader.downloadFile(_url + "archive.7z", Path.Combine(_folder, "archive.7z"), true);
			// With inflate on, completion reports the folder the archive was unpacked into, not
			// the archive path.
			Assert.EndsWith("onDownloadComplete: " + _folder, Until("onDownloadComplete"));
			Assert.Equal("packed text\n", File.ReadAllText(Path.Combine(_folder, "folder", "file.txt")));
			downloader.downloadFile(_url + "tone.ogg", Path.Combine(_folder, "tone.ogg"), true);
			// An Ogg file is not an archive, so unpacking it must fail.
			Assert.Contains("failed_to_inflate", Until("onDownloadError"));
		}

		[Fact]
		public void DownloadReportsASecondCallAndAFailedUrl()
		{
			var downloader = Listen(() => new Downloader());
			downloader.downloadFile(_url + "missing", Path.Combine(_folder, "missing"), false);
			downloader.downloadFile(_url + "archive.7z", Path.Combine(_folder, "second"), false);
			// The second call arrives while the first is still being served, so its rejection is
			// the first error; the first call's 404 comes later.
			Assert.EndsWith("onDownloadError: already_downloading", Until("onDownloadError"));
			Assert.Contains("404", Until("onDownloadError"));
		}

		[Fact]
		public void MyDocumentsPathIsReported()
		{
			Listen(() => new Downloader()).getMyDocumentsPath();
			Assert.Equal("onMyDocumentsPath: " + Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Until("onMyDocumentsPath"));
		}

		[Fact]
		public void AssurePathExistsCreatesParentsOrReportsWhyNot()
		{
			var downloader = Listen(() => new Downloader());
			string path = Path.Combine(_folder, "a", "b");
			downloader.assurePathExists(path);
			// The prefix matches both onAssurePathExistsResult and onAssurePathExistsError.
			Assert.Equal("onAssurePathExistsResult: " + path, Until("onAssurePathExists"));
			Assert.True(Directory.Exists(path));
			File.WriteAllText(Path.Combine(_folder, "file"), "");
			// A folder cannot be created under a file, so this must report an error.
			downloader.assurePathExists(Path.Combine(_folder, "file", "c"));
			Assert.StartsWith("onAssurePathExistsError: ", Until("onAssurePathExists"));
		}

		[Fact]
		public void ExistsTellsFoldersFromFiles()
		{
			var downloader = Listen(() => new Downloader());
			downloader.doesDirectoryExist(_folder);
			Assert.Equal("onDoesExist: True", Until("onDoesExist"));
			downloader.doesFileExist(_folder);
			Assert.Equal("onDoesExist: False", Until("onDoesExist"));
		}

		[Fact]
		public void SetCurrentDirectoryPatchGoesToThePluginFolder()
		{
			// The plugin folder for name "test", version "1.0"; version "2.0" is not created, so
			// the second call throws.
			string plugin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia", "Extensions", "test", "1.0", "plugin");
			Directory.CreateDirectory(plugin);
			string old = Directory.GetCurrentDirectory();
			try
			{
				new Downloader().SetCurrentDirectoryPatch("test", "1.0", "plugin");
				Assert.Equal(plugin, Directory.GetCurrentDirectory());
				Assert.Throws<DirectoryNotFoundException>(() => new Downloader().SetCurrentDirectoryPatch("test", "2.0", "plugin"));
			}
			finally
			{
				// The current directory is process-wide, so it is restored even when an assert
				// fails.
				Directory.SetCurrentDirectory(old);
			}
		}

		[Fact]
		public void PlayRunsForTheFileLengthOrReportsAMissingFile()
		{
			var audio = Listen(() => new VorbisAudio());
			var watch = Stopwatch.StartNew();
			audio.play(kData + "tone.ogg");
			Thread.Sleep(300);
			// 25 is expected to give 0x3FFF on each channel, about a quarter of 0xFFFF.
			audio.setVolume(25);
			Assert.True(VolumeBecomes(0x3FFF3FFF));
			Assert.Equal("onStopped: ", Until("onStopped"));
			// Playback runs in the background; elapsed time bounds how long the tone took to play
			// out.
			Assert.InRange(watch.ElapsedMilliseconds, 1000, 3000);
			audio.play(kData + "none.ogg");
			Assert.Contains("none.ogg", Until("onError"));
		}

		[Fact]
		public void PlayAgainAndStopEndPlaybackAtOnce()
		{
			var audio = Listen(() => new VorbisAudio());
			audio.play(kData + "tone.ogg");
			Thread.Sleep(300);
			var watch = Stopwatch.StartNew();
			// Starting play again stops the current playback first and raises onStopped; the watch
			// starts after the first sleep, so 300–800 ms covers the second sleep plus stop.
			audio.play(kData + "tone.ogg");
			Assert.Equal("onStopped: ", Until("onStopped"));
			Thread.Sleep(300);
			audio.stop();
			Assert.Equal("onStopped: ", Until("onStopped"));
			Assert.InRange(watch.ElapsedMilliseconds, 300, 800);
		}

		[Fact]
		public void SetVolumeBeforePlaySetsTheDevice()
		{
			// The volume reaches the device even with nothing playing; 50 gives 0x7FFF per
			// channel.
			Listen(() => new VorbisAudio()).setVolume(50);
			Assert.True(VolumeBecomes(0x7FFF7FFF));
		}
	}
}
