/*
 * Runs a one-shot command-line client that sends the recordings in a DSP folder to a server and
 * brings the processed result back into the same folder. Main goes through a fixed sequence: read
 * two arguments, check connectivity and the MySQL library, get a MAC-based identity and a session
 * ID, zip the .wav files and stereo.txt, register the pair in MySQL, ask the server to prepare a
 * folder, and upload the zip over FTP. At the first failing step it prints a message, in most
 * steps writes error.txt, and calls Environment.Exit(1). Once the upload is done, autocal.txt is
 * polled in the background while Main blocks on the result download. The completion handler
 * renames the result by size, and Main then extracts it. Static fields hold the shared paths, the
 * cookie-keeping HTTP client, the identity values and two timers whose handlers can end the
 * process.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;
using System.Net.NetworkInformation;


namespace stereo
{
    class Program
    {
        //*****Uknown Parameters*************
        static string UrlWithParameters;
        /// <summary>
        /// Filled from the first two command-line arguments and sent to stereo.php as c_parameter1
        /// and c_parameter2.
        /// </summary>
        static string Parameter1;
        static string Parameter2;
        //***********************************

        static string Ftp_Url = Environment.GetEnvironmentVariable("PELNEVAN_FTP_URL") ?? "ftp://203.0.113.10/";
        /// <summary>
        /// Both base URLs must end with '/', because relative paths such as "stereo/sessionid.php"
        /// and "user-" are appended to them directly.
        /// </summary>
        static string URL = Environment.GetEnvironmentVariable("PELNEVAN_URL") ?? "http://203.0.113.10/";
        /// <summary>
        /// Every file the program reads or writes lives under this folder in the user profile; the
        /// backslash separators tie these paths to Windows.
        /// </summary>
        static string DSP_Folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Pelnevan\\GLMv2\\DSP";
        /// <summary>
        /// Set once in Main, then used together as the client identity in the database row, the FTP
        /// path and the autocal query.
        /// </summary>
        static string MACADDRESS;
        static string SESSIONID;
        static string GLM_UserFolder_stereo = DSP_Folder + "\\GLM_UserFolder(stereo)";
        static string File_ToUpload_zip = DSP_Folder + "\\ToUpload(stereo).zip";
        static string File_ToDownload_zip = DSP_Folder + "\\ToDownload.zip";
        static string File_Error_TXT = DSP_Folder + "\\error.txt";
        static string File_DownloadingFile_cld = DSP_Folder + "\\DownloadingFile.cld";
        static string File_Autocal_TXT = DSP_Folder + "\\autocal.txt";
        static DirectoryInfo directory;
        /// <summary>
        /// A single instance is shared by the session, makedir and result requests, so cookies set
        /// by one request are sent on the later ones.
        /// </summary>
        static WebClientWithCookies client = new WebClientWithCookies();
        /// <summary>
        /// A separate client, because a WebClient runs one operation at a time and the main client
        /// is busy with the result download while autocal.txt is being polled.
        /// </summary>
        static WebClient clientAutoclTXT = new WebClient();
        static System.Timers.Timer timerDLAutocal = new System.Timers.Timer();
        static System.Timers.Timer timerCheckInternet = new System.Timers.Timer();
        #region Methods
        static void SetParams(string param1, string param2)//*************************************************************Set Parameters
        {
            Parameter1 = param1;
            Parameter2 = param2;
        }
        /// <summary>
        /// Creating a connection forces the runtime to load the MySql assembly; if the assembly
        /// cannot be loaded, the call throws and Main reports the library as missing.
        /// </summary>
        static void CheckMysqlDataDLL()
        {
            MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection();
            conn.Dispose();
        }
        /// <summary>
        /// Elapsed fires on thread-pool threads, so the check runs alongside Main until
        /// client_DownloadFileCompleted disables the timer.
        /// </summary>
        static void SetTimerCheckInternet(int tick)//**********************************Set Timer for check internet
        {
            timerCheckInternet.Elapsed += new ElapsedEventHandler(OnTimedEvent_timerCheckInternet);
            timerCheckInternet.Interval = tick;
            timerCheckInternet.Enabled = true;
        }
        /// <summary>
        /// File.CreateText overwrites any existing file, so error.txt only ever holds the latest
        /// message.
        /// </summary>
        static void CreateErrorTXT(string path, string message)//##########################Create error.txt
        {
            using (StreamWriter sw = File.CreateText(path))
            {
                sw.WriteLine(message);
            }
        }
        /// <summary>
        /// Copies the .wav files and stereo.txt into a staging folder, zips that folder, and
        /// removes it again. Any exception collapses to false.
        /// </summary>
        static bool CreateZipFile(string dspFolder, string glmUserFolder, string zipFile)
        {
            try
            {
                directory = Directory.CreateDirectory(glmUserFolder);
                
                foreach (string file in Directory.GetFiles(dspFolder))
                {
                    // The comparisons are case-sensitive, so a file ending in ".WAV" is not
                    // copied.
                    if (Path.GetExtension(file) == ".wav" || Path.GetFileName(file) == "stereo.txt")
                    {
                        File.Copy(file, Path.Combine(glmUserFolder, Path.GetFileName(file)), true);
                    }
                }

                // ZipFile.CreateFromDirectory throws if the target already exists, so a zip left
                // from an earlier run is removed first.
                if (File.Exists(zipFile))
                {
                    File.Delete(zipFile);
                }
                 
                // With includeBaseDirectory set to true, every entry sits under a top-level
                // "GLM_UserFolder(stereo)/" folder.
                ZipFile.CreateFromDirectory(glmUserFolder, zipFile, CompressionLevel.Fastest, true);

                if (Directory.Exists(glmUserFolder))
                {
                    Directory.Delete(glmUserFolder, true);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the address of the first interface, in enumeration order, that is up, is Wi-Fi
        /// or Ethernet, and has a hardware address. The suffix (W) or (E) records which kind it
        /// was.
        /// </summary>
        static string GetMac()
        {
            string mac = "NoMacAddress";
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) && (n.OperationalStatus == OperationalStatus.Up))
                {
                    // PhysicalAddress.ToString gives the hex digits without separators, and an
                    // empty string when the interface has no address.
                    if (n.GetPhysicalAddress().ToString() != "")
                    {
                        mac = n.GetPhysicalAddress().ToString()+"(W)";
                        return mac;
                    }
                }
                else if ((n.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && (n.OperationalStatus == OperationalStatus.Up))
                {
                    if (n.GetPhysicalAddress().ToString() != "")
                    {
                        mac = n.GetPhysicalAddress().ToString()+"(E)";
                        return mac;
                    }
                }
            }
            // Falls back to "NoMacAddress" when no matching interface is up, so several such
            // machines would share one identity.
            return mac;
        }
        static string GetSessionID()
        {
            // The response body is taken verbatim as the session ID. The request goes through
            // WebClientWithCookies, so it is a POST and any cookie it returns is kept for later
            // calls.
            return client.DownloadString(URL + "stereo/sessionid.php");
        }
        static bool InsertOrUpdateDB(string MacAddress, string SessionId)
        {
            // The host, user and password come from environment variables, with built-in fallbacks
            // when those are unset.
            string Host = Environment.GetEnvironmentVariable("PELNEVAN_DB_HOST") ?? "db-host.example";
            int Port = 3306;
            string Database = "PelnevanCloud";
            string Username = Environment.GetEnvironmentVariable("PELNEVAN_DB_USER") ?? "root";
            string Password = Environment.GetEnvironmentVariable("PELNEVAN_DB_PASSWORD") ?? "<DB_PASSWORD>";

            string ConnectionString = "Server=" + Host + ";" + "Port=" + Port + ";" + "Database=" + Database +
                ";" + "Uid=" + Username + ";" + "password=" + Password + ";";

            MySqlConnection conn = new MySqlConnection(ConnectionString);
            MySqlCommand cmd = conn.CreateCommand();

            // The MAC and session ID are bound as parameters of the SP_Insert call rather than
            // spliced into the SQL text.
            string sp = "call SP_Insert(@MacAddress,@SessionId)";

            cmd.CommandText = sp;
            cmd.Parameters.AddWithValue("@MacAddress", MacAddress);
            cmd.Parameters.AddWithValue("@SessionId", SessionId);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The finally block disposes the command and connection on both the success and
                // the failure path.
                cmd.Dispose();
                conn.Dispose();
            }
        }
        /// <summary>
        /// Streams the file to an FTP path built from the identity, in 20 KB chunks, and reports
        /// progress on the console. Any exception returns false.
        /// </summary>
        static bool Upload(string fileToUpload, string ftpURL, string MacAddress, string sessionId)//****************************Upload file via FTP
        {
            try
            {
                FileInfo fi = new FileInfo(fileToUpload);
                // For example, this yields "<ftp
                // base>user-<hex>(E)/<session>/ToUpload(stereo).zip", with the folder placed under
                // the MAC and session ID.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpURL + "user-" + MacAddress + "/" + sessionId + "/" + fi.Name);

                request.Method = "STOR";

                request.Credentials = new NetworkCredential("ftpusers", "");
                Stream ftpStream = request.GetRequestStream();
                FileStream file = File.OpenRead(fileToUpload);

                int length = 1024 * 20;
                byte[] buffer = new byte[length];
                int bytesRead = 0;
                int total = 0;
                int p = 0;
                do
                {

                    bytesRead = file.Read(buffer, 0, length);
                    ftpStream.Write(buffer, 0, bytesRead);
                    total = total + bytesRead;
                    // The 100L keeps the product in long, so large files don't overflow int.
                    // Example: 40960 of 102400 bytes gives 40. A zero-length file makes this
                    // divide by zero, and the catch turns that into false.
                    p = (int)(total * 100L / fi.Length);

                    Console.WriteLine("uploaded {0} of {1} bytes. {2} % completed...", total, fi.Length, p);

                } while (bytesRead != 0);

                file.Close();
                ftpStream.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes any autocal.txt in the folder, then starts an asynchronous download and returns
        /// at once. The session ID is read from the static field, not from a parameter.
        /// </summary>
        static void DownloadAutocalTxt(string url,string pathDSPFolder,string pathAutocalTxt)//********************Download AutcalCal text
        {
            string[] files = Directory.GetFiles(pathDSPFolder);
            foreach (string f in files)
            {
                if (f.Contains("autocal.txt"))
                {
                    File.Delete(f);
                }
            }
            // The new file appears only when this background download finishes; the timer handler
            // skips its tick while this download is still running.
            clientAutoclTXT.DownloadFileAsync(new Uri(url + "stereo/autocal.php?c_session="+ SESSIONID), pathAutocalTxt);

        }
        static void SetTimerDLAutocal(int tick)//**********************************Set Timer for download autocal
        {
            timerDLAutocal.Elapsed += new ElapsedEventHandler(OnTimedEvent_timerDLAutocal);
            timerDLAutocal.Interval = tick;
            timerDLAutocal.Enabled = true;
        }
        /// <summary>
        /// Example: "…/stereo.php", "a", "b" gives
        /// "…/stereo.php?c_parameter1=a&amp;c_parameter2=b". The values are appended as given,
        /// without URL encoding.
        /// </summary>
        static string SetUrlParameters(string url,string param1,string param2)//***********************Set url parameters
        {
            return url + "?c_parameter1=" + param1 + "&c_parameter2=" + param2;
        }
        #region Calibration
        /// <summary>
        /// Clears earlier results from the DSP folder, then blocks until the result download from
        /// the given URL has finished into downloadigFile.
        /// </summary>
        static void CalibrateAndDownload(string dspFolder,string url,string downloadigFile)//***********calibration
        {
            string[] files = Directory.GetFiles(dspFolder);
            foreach (string f in files)
            {
                if ((f.Contains("ToDownload.zip")) || (f.Contains("DownloadingFile.cld")) || (f.Contains(".gra")) || 
                    (f.Contains(".grr")) || (f.Contains(".grs")) || (f.Contains(".gtd")) || (f.Contains(".tt")) ||
                    ((f.Contains("txt")) && (!f.Contains("autocal.txt")) && (!f.Contains("stereo.txt"))))
                {
                    File.Delete(f);
                }
            }
            // The handlers are attached here; Main calls this method only once, so each handler is
            // registered once.
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Program.DownloadProgressCallback);
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(Program.client_DownloadFileCompleted);
            Task wait_download = client.DownloadFileTaskAsync(new Uri(url), downloadigFile);
            // Blocking here keeps Main from reaching the unzip step before the download has
            // finished.
            wait_download.Wait();
        }
        #endregion
        /// <summary>
        /// Extracts every entry into the destination folder, overwriting existing files. It returns
        /// false if any entry would resolve outside that folder or if any I/O step fails.
        /// </summary>
        static bool UnzipFilesToDsp(string pathZipFile,string pathDestinationFolder)//********************unzip files to correct Folder
        {
            try
            {
                string destinationRoot = Path.GetFullPath(string.IsNullOrEmpty(pathDestinationFolder) ? "." : pathDestinationFolder);
                // The trailing separator makes the prefix test exact. For example, "C:\x\DSP\"
                // does not accept "C:\x\DSPold\a.txt", which a bare "C:\x\DSP" would.
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }
                using (ZipArchive archive = ZipFile.OpenRead(pathZipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string destinationPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                        // GetFullPath resolves ".." segments first, so an entry such as "../a.txt"
                        // fails this test and the whole extraction returns false.
                        if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Zip entry is outside the destination folder: " + entry.FullName);
                        }
                        entry.ExtractToFile(destinationPath, true);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Each region below must succeed before the next one runs. The later steps depend on
        /// MACADDRESS and SESSIONID being set and on the zip existing.
        /// </summary>
        static void Main(string[] args)
        {
            #region Parameters
            try
            {
                // With fewer than two arguments, args[1] or args[0] throws
                // IndexOutOfRangeException, which ends the run.
                SetParams(args[0], args[1]);
            }
            catch (IndexOutOfRangeException)
            {
                System.Console.WriteLine("ERROR(client): Parameter is missing in stereo.exe!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Parameter is missing in stereo.exe!");
                Environment.Exit(1);
            }
            #endregion
            #region Check Internet Connecton
            if (InternetConnection.IsConnectedToInternet())
            {
                // The first check runs synchronously; after that the timer repeats it every 5
                // seconds.
                SetTimerCheckInternet(5000);
            }
            else
            {
                System.Console.WriteLine("ERROR(client): Internet connecton is missing!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Internet connecton is missing!");
                Environment.Exit(1);
            }
            #endregion
            #region Check MYSQL Data DLL
            try
            {
                CheckMysqlDataDLL();
            }
            catch (Exception)
            {
                System.Console.WriteLine("ERROR(client): Mysql.data.dll is missing in client's machine!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Mysql.data.dll is missing in client's machine!");
                Environment.Exit(1);
            }
            #endregion

            MACADDRESS = GetMac();
            try
            {
                SESSIONID = GetSessionID();
            }
            catch (WebException)
            {
                Console.WriteLine("ERROR(client): Failed to get a session from Pelnevan Cloud!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Failed to get a session from Pelnevan Cloud!");
                Environment.Exit(1);
            }

            #region zip file
            if (!CreateZipFile(DSP_Folder, GLM_UserFolder_stereo, File_ToUpload_zip))
            {
                Console.WriteLine("ERROR(client): zip file couldn't be created!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): zip file couldn't be created!");
                Environment.Exit(1);
            }
            #endregion

            #region Register Client
            if (!InsertOrUpdateDB(MACADDRESS, SESSIONID))
            {
                Console.WriteLine("ERROR(client): Failed to insert/update database!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Failed to insert/update database!");
                Environment.Exit(1);
            }
            #endregion

            #region Check mkdir
            string temp;
            try
            {
                // The server must reply with exactly "1". A network failure is mapped to "0", so
                // it takes the same exit path.
                temp = client.DownloadString(URL + "stereo/makedir.php");
            }
            catch (WebException)
            {
                temp = "0";
            }
            if (temp != "1")
            {
                Console.WriteLine("ERROR(client): Server failed to create unique folder for client!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Server failed to create unique folder for client!");
                Environment.Exit(1);
            }
            #endregion

            #region Upload
            if (!Upload(File_ToUpload_zip, Ftp_Url, MACADDRESS, SESSIONID))
            {
                Console.WriteLine("ERROR(client): Upload faild!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Upload faild!");
                Environment.Exit(1);
            }
            #endregion
            
            Console.WriteLine("Upload completed!");
            Console.WriteLine("Processing data in Pelnevan Cloud...");

            #region Download AutocalTxt
            // The first fetch starts immediately, and the timer then repeats it every 2 seconds
            // until the result download starts reporting progress.
            DownloadAutocalTxt(URL, DSP_Folder, File_Autocal_TXT);
            SetTimerDLAutocal(2000);
            #endregion

            UrlWithParameters = SetUrlParameters(URL + "stereo/stereo.php", Parameter1, Parameter2);

            #region Calibration
            CalibrateAndDownload(DSP_Folder, UrlWithParameters, File_DownloadingFile_cld);
            #endregion

            #region Unzip file(s) to DSP Folder
            // This failure path does not write error.txt, so a server message that the completion
            // handler moved into error.txt is left in place.
            if (!UnzipFilesToDsp(File_ToDownload_zip, DSP_Folder))
            {
                Console.WriteLine("ERROR(client): Failed to extract ToDownload.zip into DSP folder!");
                Environment.Exit(1);
            }
            #endregion
       }
        #region Events Handlers
        /// <summary>
        /// Runs when the result download ends. It exits on error or cancellation, otherwise renames
        /// the downloaded file by size and stops the connectivity checks.
        /// </summary>
        private static void client_DownloadFileCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                System.Console.WriteLine("ERROR(client): Download failed!");
                CreateErrorTXT(File_Error_TXT, "ERROR(client): Download failed!");
                Environment.Exit(1);
            }
            FileInfo DW_info = new FileInfo(File_DownloadingFile_cld);
            long size_cldfile = DW_info.Length;
            if (size_cldfile < 200)
            {
                File.Move(File_DownloadingFile_cld, File_Error_TXT);
                System.Console.WriteLine(System.IO.File.ReadAllText(File_Error_TXT));
            }
            else
            {
                File.Move(File_DownloadingFile_cld, File_ToDownload_zip);
                System.Console.WriteLine("Download Completed!");
            }

            timerCheckInternet.Enabled = false;
        }
        /// <summary>
        /// The first progress event disables autocal polling, so autocal.txt stops refreshing once
        /// result bytes start arriving.
        /// </summary>
        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            
            timerDLAutocal.Enabled = false;
           System.Console.WriteLine("downloaded {0} of {1} bytes. {2} % completed...", e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
        }
        /// <summary>
        /// Skips the tick while the previous download is still running, since starting a second one
        /// on the same WebClient would throw.
        /// </summary>
        private static void OnTimedEvent_timerDLAutocal(Object source, ElapsedEventArgs e)
        {
            if (!clientAutoclTXT.IsBusy)
                DownloadAutocalTxt(URL, DSP_Folder, File_Autocal_TXT);
        }
        /// <summary>
        /// Runs every 5 seconds on a timer thread. It can end the process at any point until the
        /// download completes.
        /// </summary>
        private static void OnTimedEvent_timerCheckInternet(object source, ElapsedEventArgs e)
        {
            if(!InternetConnection.IsConnectedToInternet())
            {
                
                    System.Console.WriteLine("ERROR(client): Internet connecton is missing!");
                    CreateErrorTXT(File_Error_TXT, "ERROR(client): Internet connecton is missing!");
                    Environment.Exit(1);
                
            }
        }
        #endregion
        #region Class WebClientWithCookies
        // Header fix
        private class WebClientWithCookies : WebClient
        {
            /// <summary>
            /// Turns every HTTP request into a POST and attaches the instance's one cookie
            /// container, so the session cookie travels with each later request.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address) as HttpWebRequest;

                if (request != null)
                {
                    request.Method = "Post";
                    request.CookieContainer = _container;
                }

                return request;
            }
            private CookieContainer _container = new CookieContainer();
        }
        #endregion
        #region Check Internet Connection
        public class InternetConnection
        {
            [DllImport("wininet.dll")]
            private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

            /// <summary>
            /// Returns the wininet connected-state result and discards the connection flags it also
            /// reports.
            /// </summary>
            public static bool IsConnectedToInternet()
            {
                int Desc;
                return InternetGetConnectedState(out Desc, 0);
            }

        }
        #endregion 
    }

}
