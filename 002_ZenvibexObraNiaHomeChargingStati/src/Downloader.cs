/*
 * Downloads files over WebRequest into a download directory, extracts zip archives and checks
 * installed files against a folder tree. BeginZipDownload empties the directory and starts an
 * asynchronous request. Its callback, DownloadSoftware, saves the response and reports the outcome
 * through DownloadStopped with an InstallationErrorCode. DownloadFile does the same synchronously,
 * returns the saved path, and arms a one-minute timer whose tick asks Alerter for a station
 * restart once the stopwatch passes ten minutes. ExtractZipFile and VerifyFilesExist are static
 * and do not touch instance state.
 */
using System;
using System.Net;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Diagnostics;
using System.Threading;
using OpenNETCF;
using OpenNETCF.WindowsCE;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using OpenNETCF.Drawing;
using System.Runtime.CompilerServices;



namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    public class Downloader
    {
        #region InstallationErrorCode enum
        /// <summary>
        /// Several names are aliases that share a value; for example, ExtractingZipFileFailed and
        /// ErrorDuringExtracting are both 6. A switch therefore cannot list both as separate cases.
        /// </summary>
        public enum InstallationErrorCode
        {
            OK = 0,
            ExceptionDuringDownload = 3,
            CouldNotReadHttpRequest = 4,
            CouldNotSaveFile = 5,
            ErrorDuringExtracting = 6,
            ErrorDuringFileVerification = 7,
            NoError = OK,
            ExtractingZipFileFailed = ErrorDuringExtracting,
            FileVerificationFailed = ErrorDuringFileVerification,
        }
        #endregion

        #region Download Stopped event handler
        public delegate void DownloadStoppedHandler(object sender, DownloadStoppedEventArgs e);

        public class DownloadStoppedEventArgs : EventArgs
        {
            public InstallationErrorCode ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
            public string ZipFileName { get; set; }
        }

        /// <summary>
        /// With no subscribers attached, the outcome of an asynchronous download is not delivered
        /// anywhere.
        /// </summary>
        private void OnDownloadStopped(InstallationErrorCode errorCode, string errorMessage, string fileName)
        { 
            if (DownloadStopped != null)
                DownloadStopped(this, new DownloadStoppedEventArgs() { ErrorCode = errorCode, ErrorMessage = errorMessage, ZipFileName = fileName });
        }
        #endregion

        // An event that clients can use to be notified whenever the
        // download stopped
        public event DownloadStoppedHandler DownloadStopped;


        private string _url = "";
        private string _downloadDir = "";
        /// <summary>
        /// Created with an infinite due time, so it never fires until DownloadFile sets a
        /// one-minute period. DownloadFile disposes and clears it when finished.
        /// </summary>
        private System.Threading.Timer _downloadTimer = null;
        /// <summary>
        /// Set true in DownloadFile's finally block, so a tick that is already queued returns
        /// without sending an alert.
        /// </summary>
        private bool _downloadFinished = false;
        /// <summary>
        /// Measures how long the download has run, for the ten-minute limit checked in
        /// DownloadTimer_Tick.
        /// </summary>
        private Stopwatch _downloadWatch = new Stopwatch();

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public Downloader( string url, string downloadDir )
		{
            _url = url;
            _downloadDir = downloadDir;
		}
		
		/// <summary>
		/// Returns 0 once the request has started, or 2 (a value not in InstallationErrorCode) if
		/// any step throws. The real result arrives later through DownloadStopped. The station
		/// state is marked Downloading and written to file only after the request is issued.
		/// </summary>
		public int BeginZipDownload() 
		{
            WebRequest request = null;

            _downloadTimer = new System.Threading.Timer(DownloadTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);

            try
            {
                _log.Info("BeginZipDownload for " + _url);
                // Deleting and recreating the directory means the callback saves into an empty
                // folder.
                if (Directory.Exists (_downloadDir)) Utils.DeleteRecursively(_downloadDir);
	            Directory.CreateDirectory (_downloadDir);
	            request = WebRequest.Create(_url);
	            request.Credentials = CredentialCache.DefaultCredentials;
	
                request.BeginGetResponse(new AsyncCallback(DownloadSoftware), request);
                
                StationState.Current.SwInstallation.Status=SwInstallationStatusEnum.Downloading;
                StationState.Current.SwInstallation.StartedLocalTime = DateTime.Now;
                StationState.Current.WriteToFile(_log);

	            return (int) InstallationErrorCode.OK;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
	            return 2;
            }
		}
		
		
		/// <summary>
		/// Runs on the thread that completes the asynchronous request, so DownloadStopped handlers
		/// also run there. A request that is not an HttpWebRequest is reported as
		/// CouldNotReadHttpRequest. Any exception is reported as ExceptionDuringDownload, with the
		/// exception text as the message.
		/// </summary>
		private void DownloadSoftware( IAsyncResult asyncResult ) 
		{
			Stream strm = null;
            System.Net.WebResponse resp = null;
            try
            {
                HttpWebRequest hwr = asyncResult.AsyncState as HttpWebRequest;
                if (hwr == null)
                {
                    OnDownloadStopped(Downloader.InstallationErrorCode.CouldNotReadHttpRequest, "Could not read HttpWebRequest", "");
                    return;
                }
                resp = hwr.EndGetResponse(asyncResult);

                string sResponse = ((System.Net.HttpWebResponse)resp).StatusDescription;
                _log.Info("Response status: {0}", sResponse);
                long totalBytes = resp.ContentLength;
                strm = resp.GetResponseStream();            // to get content after downloading

                // The file name is the text after the last '/'; for example, ".../fw/update.zip"
                // gives "update.zip".
                string fileName = _url.Substring(_url.LastIndexOf('/') + 1);
                string saveToFile = System.IO.Path.Combine(_downloadDir, fileName);

                if (SaveStreamToFile(strm, saveToFile))
                {
                    OnDownloadStopped(Downloader.InstallationErrorCode.OK, "", saveToFile);
                }
                else
                {
                    OnDownloadStopped(Downloader.InstallationErrorCode.CouldNotSaveFile, "Could not save file.", saveToFile);
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                OnDownloadStopped(Downloader.InstallationErrorCode.ExceptionDuringDownload, ex.ToString(), "");
            }
            finally
            {
                if (strm != null) strm.Close();
                if (resp != null) resp.Close();
            }
		}
		
		
		/// <summary>
		/// Copies the stream in 4 KB chunks until Read returns 0. FileMode.Create truncates any
		/// existing file of that name. On an exception it returns false and leaves whatever was
		/// already written. The caller still owns dataStream and closes it.
		/// </summary>
		public static bool SaveStreamToFile( Stream dataStream, string fileName )
		{
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(fileName, FileMode.Create);
                byte[] buffer = new byte[4096];
                int bytesRead;

                while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    fileStream.Write(buffer, 0, bytesRead);

                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally
            {
                if (fileStream != null) fileStream.Close();
            }
		}
		
		
		/// <summary>
		/// Returns false at the first entry whose path is not relative, or on any exception. Files
		/// extracted before that point stay in outFolder. The password is applied only when it is
		/// not empty.
		/// </summary>
		public static bool ExtractZipFile( string zipFilename, string password, string outFolder ) 
		{
			ZipFile zipFile = null;
			FileStream fs = null;
			Stream zipStream = null;
			try 
			{
	            fs = File.OpenRead(zipFilename);
	            zipFile = new ZipFile(fs);
	            if (!String.IsNullOrEmpty( password) ) 
	            {
	            	zipFile.Password = password;
	            }
	            
	            // i counts every entry, directories included, so the logged progress is over all
	            // entries; for example, entry 150 of 300 logs "50.0%".
	            double total = zipFile.Count; 
	            long i = 0;
	            
	            foreach (ZipEntry zipEntry in zipFile) 
	            {
	            	i++;
	                if (!zipEntry.IsFile) continue; // Ignore directories
	
	                // Zip entry names use '/', which is converted so that IsRelativeEntryPath and
	                // Path.Combine see platform separators.
	                String entryFileName = zipEntry.Name.Replace('/', Path.DirectorySeparatorChar);
	                if (!IsRelativeEntryPath(entryFileName))
	                {
	                	_log.Error("Zip entry " + zipEntry.Name + " points outside of " + outFolder);
	                	return false;
	                }
	
	                byte[] buffer = new byte[4096];     // 4K is optimum
	                zipStream = zipFile.GetInputStream( zipEntry );
	
	                // Manipulate the output filename here as desired.
	                String fullZipToPath = Path.Combine(outFolder, entryFileName);
	                string directoryName = Path.GetDirectoryName(fullZipToPath);
	                // Example: with an empty outFolder and the entry "a.txt", the directory name
	                // is empty and no folder is created.
	                if (directoryName.Length > 0 && !Directory.Exists(directoryName)) 
	                	Directory.CreateDirectory(directoryName);
	
	                _log.Debug("{1:##.0%} done: extracting to {0}", fullZipToPath, i/total);
	                
	                // Reports memory every 300 entries, counted the same way as the progress
	                // above.
	                if (i % 300 == 0) 
	                {
	                	Utils.MemoryReport(_log);
	                }

	                // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
	                // of the file, but does not waste memory.
	                // The "using" will close the stream even if an exception occurs.
	                using (FileStream streamWriter = File.Create(fullZipToPath)) 
	                {
	                    StreamUtils.Copy(zipStream, streamWriter, buffer);
	                }
	            }
	        }
			catch (Exception ex) 
			{
				_log.ErrorException("", ex);
				return false;
			}
            finally 
            {
                if (zipFile != null)
                {
                    // With IsStreamOwner set, Close also closes fs, and the later fs.Close on the
                    // already closed stream has no effect. zipStream at this point is the input
                    // stream of the last entry opened.
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close(); // Ensure we release resources
                }
                if (fs != null) fs.Close();
                if (zipStream != null) zipStream.Close();
            }
			return true;
		}
		
		/// <summary>
		/// Rejects empty names, rooted paths, any ':' and any segment equal to ".." after trimming.
		/// A rooted second argument would make Path.Combine ignore outFolder. Example: "sub/../x"
		/// fails on its ".." segment, while "a..b" passes.
		/// </summary>
		private static bool IsRelativeEntryPath( string entryFileName )
		{
			if (entryFileName.Length == 0 || Path.IsPathRooted(entryFileName) || entryFileName.IndexOf(':') >= 0)
				return false;
			foreach (string part in entryFileName.Split(Path.DirectorySeparatorChar))
			{
				if (part.Trim() == "..") return false;
			}
			return true;
		}

		/// <summary>
		/// Checks only the subfolders of the root returned by Utils.GetInstallationFilesData; files
		/// listed directly on the root are not checked. Returns false at the first missing folder
		/// or file, or on any exception.
		/// </summary>
		public static bool VerifyFilesExist()
		{
			try
			{
				InstFolder allFiles = Utils.GetInstallationFilesData();
				for (int i = 0; i < allFiles.Folders.Count; i++) 
				{
					bool b = VerifyFolder(allFiles.Folders[ i ]);
					if (!b) return false;
				}
			}
			catch (Exception ex) 
			{
				_log.ErrorException( "Exception while verifying installation files list: ", ex);
				return false;
			}
			return true;
		}

		
		/// <summary>
		/// Works depth-first. It checks that the folder exists, then each listed file, then
		/// recurses into subfolders, and stops at the first failure. Exceptions are logged with the
		/// folder name and give false.
		/// </summary>
		private static bool VerifyFolder( InstFolder sourceFolder ) 
		{
			try
			{
				Utils.Info(_log, "Verifying folder: " + sourceFolder.FullName); 
				if (!Directory.Exists( sourceFolder.FullName )) 
				{
					_log.Error("Folder " + sourceFolder.FullName + " doesn't exist");
					return false;
				}
				foreach( InstFile fileId in sourceFolder.Files ) 
				{
					if (! File.Exists( fileId.FullName )) 
					{
						_log.Error("File " + fileId.FullName + " doesn't exist");
						return false;
					}
				}
				foreach (InstFolder folder in sourceFolder.Folders) 
				{
					bool b = VerifyFolder(folder);
					if (!b) return false;
				}
				return true;
			}
			catch (Exception ex) 
			{
				_log.ErrorException("VerifyFolder(sourceFolder = " + sourceFolder.FullName +"): ", ex);
				return false;
			}
			
		}
		
		
		
		/// <summary>
		/// Once elapsed time exceeds ten minutes, it sends a RestartRequest alert, and sends it
		/// again on every later tick until _downloadFinished is set.
		/// </summary>
		private void DownloadTimer_Tick(object notUsed)
		{
            if (_downloadFinished) return;

            _log.Debug("DownloadTimer_Tick");
            if (_downloadWatch.Elapsed.TotalMinutes > 10)
            {
                _log.Error("Download didn't finish within allotted time. Station will restart.");
                Alerter.Instance.SendAlert(Alerter.AlertEnum.RestartRequest, "Download didn't finish within allotted time.", _log);
            }
		}

        /// <summary>
        /// Downloads the specified file to the downloads folder
        /// </summary>
        /// <param name="url"></param>
        /// <returns>If successful, path to downloaded file is returned, otherwise empty string</returns>
        public string DownloadFile(string url)
        {
            // Returns the saved path, or an empty string when saving fails or anything throws. The
            // file is saved into _downloadDir, which this method does not create.
            string downloadedFile = string.Empty;
            Stream strm = null;
            System.Net.WebResponse resp = null;
            try
            {
                Utils.Info(_log, "Downloading File " + url);

                WebRequest request = WebRequest.Create(url);
                request.Credentials = CredentialCache.DefaultCredentials;

                _downloadFinished = false;
                _downloadWatch.Start();
                if (_downloadTimer == null)
                    _downloadTimer = new System.Threading.Timer(DownloadTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
                // The first tick comes 60 seconds after the start and then every 60 seconds after
                // that, so the restart alert first goes out around the tenth tick.
                _downloadTimer.Change(60*1000, 60 * 1000);

                resp = request.GetResponse();
                string sResponse = ((System.Net.HttpWebResponse)resp).StatusDescription;
                _log.Info("response status: {0}", sResponse);
                long totalBytes = resp.ContentLength;
                strm = resp.GetResponseStream();            // to get content after downloading

                string fileName = url.Substring(url.LastIndexOf('/') + 1);
                string saveToFile = System.IO.Path.Combine(_downloadDir, fileName);

                if (SaveStreamToFile(strm, saveToFile))
                {
                    downloadedFile = saveToFile;
                    _log.Info("File downloaded to " + _downloadDir);
                }
                else
                {
                    _log.Error("File {0} could not be downloaded.", fileName);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
            finally
            {
                // Set before the timer is disposed, so a tick already in progress returns early.
                // The timer is null afterwards, which lets a later call create a new one.
                _downloadFinished = true;
                if (_downloadTimer != null)
                {
                    _downloadTimer.Change(-1, -1);
                    _downloadTimer.Dispose();
                    _downloadTimer = null;
                }
                if (strm != null) strm.Close();
                if (resp != null) resp.Close();
            }
            return downloadedFile;
        }
    }
}
