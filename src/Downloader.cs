/*
 * Wraps an asynchronous WebClient file download, optionally unpacking the downloaded archive into
 * its own folder through Nsis7zHandler. It also answers small file-system queries: the documents
 * folder, directory creation and existence checks. Results and errors come back only through the
 * Action<object> events, and most are raised from thread pool work items, so subscribers must not
 * assume the caller's thread. _downloading allows one download per instance; it is set once the
 * async start succeeds and cleared in the completion handler.
 */
using System;
using System.Threading;
using System.Net;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;

namespace Ixnevia
{
	public class Downloader	
	{
		private const string kErrorAlreadyDownloading = "already_downloading";
		private const string kErrorDownloadFailedUnknownReason = "download_failed_unknown_reason";
		private const string kErrorFailedToInflate = "failed_to_inflate";

		public event Action<object> onDownloadError;
		public event Action<object> onDownloadProgress;
		public event Action<object> onDownloadComplete;
		public event Action<object> onMyDocumentsPath;
		public event Action<object> onAssurePathExistsResult;
		public event Action<object> onAssurePathExistsError;
		public event Action<object> onDoesExist;
		private bool _downloading = false;
		private string _downloadUrl;
		private string _localFile;
		private WebClient _webClient;
		private bool _inflate;
		public Downloader()
		{
		}
		public void downloadFile(string url, string localFile, bool inflate)
		{
			if (_downloading)
			{
				// A second request while one is running is rejected, and the running download's
				// fields are left untouched.
				FireDownloadErrorEvent(kErrorAlreadyDownloading);
				return;
			}
			try
			{
				_downloadUrl = url;
				_localFile = localFile;
				_inflate = inflate;
				_webClient = new WebClient();
				_webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
				_webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
				_webClient.DownloadFileAsync(new Uri(url), localFile);
				// Set only after DownloadFileAsync returns, so a bad URL that throws in the Uri
				// constructor leaves the instance free for another attempt.
				_downloading = true;
			}
			catch (Exception e)
			{
				FireDownloadErrorEvent(e.Message.ToString());
			}
		}

		public void SetCurrentDirectoryPatch(string extensionId, string version, string pluginDirectory)
		{
			// For extensionId "x", version "1" and pluginDirectory "p" this yields
			// "<LocalApplicationData>\Ixnevia\Extensions\x\1\p\". The change is process-wide, so
			// relative paths used anywhere else will resolve against it.
			string ixneviaPath = string.Format("{0}\\Ixnevia\\Extensions\\{1}\\{2}\\{3}\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), extensionId, version, pluginDirectory);
			Directory.SetCurrentDirectory(ixneviaPath);
		}

		public void getMyDocumentsPath()
		{
			FireMyDocumentsPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		}
		/// <summary>
		/// CreateDirectory also creates missing parent folders and succeeds if the folder already
		/// exists. Either outcome is reported on a pool thread.
		/// </summary>
		public void assurePathExists(string path)
		{
			ThreadPool.QueueUserWorkItem(
				(_) =>
				{
					try
					{
						Directory.CreateDirectory(path);
						if (onAssurePathExistsResult != null)
						{
							onAssurePathExistsResult(path);
						}
					}
					catch (Exception e)
					{
						if (onAssurePathExistsError != null)
						{
							onAssurePathExistsError(e.Message.ToString());
						}
					}
				}
			);	
		}
		/// <summary>
		/// Any exception is swallowed and reported as false. doesFileExist raises the same
		/// onDoesExist event, so overlapping calls cannot be told apart by the event alone.
		/// </summary>
		public void doesDirectoryExist(string path)
		{
			ThreadPool.QueueUserWorkItem(
				(_) =>
				{
					bool result = false;
					try
					{
						result = Directory.Exists(path);
					}
					catch (Exception e)
					{
					}
					finally
					{
						if (onDoesExist != null)
						{
							onDoesExist(result);
						}
					}
				}
			);	
		}
		/// <summary>
		/// Same pattern as doesDirectoryExist but for files; a failure also reports false.
		/// </summary>
		public void doesFileExist(string path)
		{
			ThreadPool.QueueUserWorkItem(
				(_) =>
				{
					bool result = false;
					try
					{
						result = File.Exists(path);
					}
					catch (Exception e)
					{
					}
					finally
					{
						if (onDoesExist != null)
						{
							onDoesExist(result);
						}
					}
				}
			);	
		}

		private void FireDownloadErrorEvent(string reason)
		{
			if (onDownloadError != null)
			{
				ThreadPool.QueueUserWorkItem(
					(_) =>
					{
						onDownloadError(reason);
					}
				);
			}
		}

		private void FireMyDocumentsPath(string path)
		{
			if (onMyDocumentsPath != null)
			{
				ThreadPool.QueueUserWorkItem(
					(_) =>
					{
						onMyDocumentsPath(path);
					}
				);
			}
		}

		private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			_downloading = false;
			// On an error, the error event is raised even without a completion subscriber. In the
			// else branch onDownloadComplete is therefore known to be non-null.
			if (onDownloadComplete != null || e.Error != null)
			{
				if (e.Error != null)
				{
					try
					{
						FireDownloadErrorEvent(e.Error.Message.ToString());
					}
					catch
					{
						FireDownloadErrorEvent(kErrorDownloadFailedUnknownReason);
					}
				}
				else
				{
					if (!_inflate)
					{
						onDownloadComplete(_localFile);
					}
					else
					{
						try
						{
							// Extracts next to the archive. For "C:\d\pkg.7z" the contents go to
							// "C:\d", and that folder, not the file, is reported as complete.
							if (!Nsis7zHandler.Extract(_localFile, Path.GetDirectoryName(_localFile)))
							{
								throw new IOException();
							}
							onDownloadComplete(Path.GetDirectoryName(_localFile));
						}
						catch (Exception inflateError)
						{
							FireDownloadErrorEvent(kErrorFailedToInflate);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike the other events, progress is raised directly on the WebClient callback thread,
		/// and handler exceptions are discarded.
		/// </summary>
		private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			if (onDownloadProgress != null)
			{
				try 
				{
					onDownloadProgress(e.ProgressPercentage);
				}
				catch
				{
				}
			}
		}
	}
}
