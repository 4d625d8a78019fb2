/*
 * Runs as a Windows service that, at start and then once a minute, reads a '|'-separated config
 * file from a folder named in the registry, gets a bearer token from a server and posts each
 * listed product JSON file to it, deleting each file once it is posted. OnStart sets the log path
 * from the config file, runs one cycle through myProcess and hands later cycles to the timer set
 * up by SchedulerProcess. myTimer_Elapsed locks on the timer so only one cycle runs at a time. All
 * progress goes through StringWriteLine into the shared Logfile. When the config file is gone, the
 * service stops and deletes itself through a PowerShell script.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;

namespace CydeVel
{
    public partial class Service1
    {
        /// <summary>
        /// Empty until OnStart reads field 6 of the config file, so the first messages go to an
        /// empty path, which the FileStream constructor rejects and StringWriteLine's catch drops.
        /// </summary>
        private string Logfile;
        private System.Timers.Timer myTimer;

        #region "INITIALIZE & MAIN"
        protected override void OnStart(string[] args)
        {
            // The native registry view is tried first, then the WOW6432Node view used by 32-bit
            // installs; an empty result means the key or value is missing.
            string torvolor_dir = GetRegistryValues("software\\saplkey", "saplfolder");
            if (torvolor_dir.Trim().Length == 0)
            {
                torvolor_dir = GetRegistryValues("software\\wow6432node\\saplkey", "saplfolder");
            }
            if (torvolor_dir.Trim().Length == 0)
            {
                // This text becomes part of FileHere, so File.Exists below fails and Logfile stays
                // empty.
                torvolor_dir = "Unable to read srl_torvolor folder from registry";
            }
            string FileHere = torvolor_dir + "\\saplupload.txt";
            StringWriteLine(Logfile, FileHere, true);
            string FileLines = File.Exists(FileHere) ? File.ReadAllText(FileHere).Trim() : "";
            string[] FileLinesArr = FileLines.Split('|');
            // Field 6, the seventh field, holds the log file path; with six or fewer fields
            // Logfile stays empty.
            if (FileLinesArr.Length > 6) Logfile = FileLinesArr[6];
            StringWriteLine(Logfile, torvolor_dir, true);
            // One cycle runs right away, so work does not wait for the first timer tick.
            myProcess();
            SchedulerProcess();
        }
        #endregion

        #region "METHODS"
        public void SchedulerProcess()
        {
            try
            {
                StringWriteLine(Logfile, "SchedulerProcess start", true);
                int min = 1;
                // 60000 ms × 1 gives a one-minute interval.
                myTimer.Interval = 60000 * min;
                myTimer.Start();
                myTimer.AutoReset = true;
                // The first tick comes only after a full interval, so attaching the handler after
                // Start still catches it; with AutoReset each later tick repeats on a pool thread.
                myTimer.Elapsed += myTimer_Elapsed;
                myTimer.Enabled = true;
            }
            catch (Exception Ex)
            {
                StringWriteLine(Logfile, Ex.Message + "  in SchedulerProcess", true);
                // stop the service if the scheduler could not be set up
                using (ServiceController servicecontroller = new ServiceController("ImsUploadService"))
                {
                    // The name matches the ServiceName set by the installer, so the service stops
                    // itself.
                    servicecontroller.Stop();
                }
            }
            StringWriteLine(Logfile, "SchedulerProcess ending", true);
        }

        private void myTimer_Elapsed(object obj, EventArgs e)
        {
            // a tick that comes while the last cycle still runs is skipped
            if (!System.Threading.Monitor.TryEnter(myTimer)) return;
            // The finally releases the lock even if myProcess throws, so later ticks are not all
            // skipped.
            try
            {
                myProcess();
            }
            finally
            {
                System.Threading.Monitor.Exit(myTimer);
            }
        }
        #endregion

        private void myProcess()
        {
            string[] FileLinesArr;
            string SourceDir = "";
            string serverURL;
            string UserName;
            string Password;
            string ProductList;
            string[] ProductListArr;
            string DocList;
            // The folder is looked up again on every cycle, not cached from OnStart.
            string torvolor_dir = GetRegistryValues("software\\saplkey", "saplfolder");
            if (torvolor_dir.Trim().Length == 0)
            {
                torvolor_dir = GetRegistryValues("software\\wow6432node\\saplkey", "saplfolder");
            }
            StringWriteLine(Logfile, "get torvolor_dir " + torvolor_dir, true);
            string FileHere = torvolor_dir + "\\saplupload.txt";
            if (!File.Exists(FileHere))
            {
                StringWriteLine(Logfile, FileHere + " not found", true);
                // The service stops and unregisters itself, so it does not run again until it is
                // reinstalled.
                string CMD = "Stop-Service -Name \"ImsUploadService\"\r\nsc.exe delete \"ImsUploadService\"";
                RunScript(CMD);
                StringWriteLine(Logfile, "Window service deleted", true);
                return;
            }
            else
            {
                StringWriteLine(Logfile, "Internet checking", true);
                // If the TCP connect fails, the cycle ends and the next tick tries again.
                if (CheckInternetConnection(80) != "Y")
                {
                    return;
                }
                StringWriteLine(Logfile, "Internet checked", true);
            }

            StringWriteLine(Logfile, FileHere + " reading ", true);
            string FileLines = File.ReadAllText(FileHere).Trim();
            string[] logFields = FileLines.Split('|');
            // Field 2 is the password, so it is masked before the line is logged.
            if (logFields.Length > 2) logFields[2] = "****";
            StringWriteLine(Logfile, string.Join("|", logFields), true);
            FileLinesArr = FileLines.Split('|');
            // With fewer than six fields nothing is uploaded and the config file is kept.
            if (FileLinesArr.Length < 6)
            {
                StringWriteLine(Logfile, FileHere + " has fewer than six fields", true);
                return;
            }
            //=====================================================
            serverURL = FileLinesArr[0].Trim();
            UserName = FileLinesArr[1].Trim();
            Password = FileLinesArr[2].Trim();
            ProductList = FileLinesArr[3].Trim();
            // File names are '~'-separated; "a.json~b.json" gives two entries.
            ProductListArr = ProductList.Split('~');
            SourceDir = FileLinesArr[4].Trim();
            DocList = FileLinesArr[5].Trim();
            //=====================================================
            bool isCompleted = true;
            // isCompleted stays true only when none of the listed files exists; one file present
            // sets it false for this cycle, even if its upload then succeeds.
            for (int upCount = 0; upCount < ProductListArr.Length; upCount++)
            {
                // Plain concatenation adds no separator, so SourceDir must end with a backslash:
                // "C:\out\" + "a.json".
                string productPath = SourceDir + ProductListArr[upCount].Trim();
                if (!File.Exists(productPath))
                {
                    StringWriteLine(Logfile, "file not exists " + productPath, true);
                    continue;
                }
                else
                {
                    isCompleted = false;
                    StringWriteLine(Logfile, "file uploading " + productPath, true);
                }
                string responsetoken = "";
                string tokenUri = serverURL + "/token";
                try
                {
                    using (WebClient client = new WebClient()) // create http request object
                    {
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                        // Posts a password-grant form with each value URL-escaped; the reply body
                        // is kept raw for parsing below.
                        responsetoken = client.UploadString(tokenUri, "username=" + Uri.EscapeDataString(UserName) + "&password=" + Uri.EscapeDataString(Password) + "&grant_type=password"); // get the token from the server
                    }
                }
                catch (Exception ex)
                {
                    StringWriteLine(Logfile, tokenUri + "\r\n\r\n" + ex.Message + "\r\n\r\n" + "Upload failed " + ProductListArr[upCount], true);
                    // A token failure skips only this file, which stays on disk for the next
                    // cycle.
                    continue;
                }
                string path = "api/productmaster";
                string prefix = "";
                string jsonRead = File.ReadAllText(productPath);
                // With prefix empty, the body is the file text unchanged.
                string content = prefix.Length > 0 ? prefix + "=" + jsonRead : jsonRead;
                string uri = serverURL + "/" + path;
                string result = "";

                using (WebClient client = new WebClient())
                {
                    // Takes the text before the first comma and strips quotes, braces, colons and
                    // the field name: {"access_token":"abc","token_type":...} gives abc.
                    string token = responsetoken.Split(',')[0].Replace("\"", "").Replace("{", "").Replace("access_token", "").Replace(":", "");
                    client.Headers.Add(HttpRequestHeader.Authorization, "bearer " + token); // WEB API CALL BEARER
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    try
                    {
                        StringWriteLine(Logfile, "uploading " + ProductListArr[upCount], true);
                        result = client.UploadString(uri, content); // request to api to add new record to database
                        StringWriteLine(Logfile, "uploading completed" + ProductListArr[upCount], true);
                        // The file is deleted only after UploadString returns without throwing; on
                        // failure it stays and is retried next tick.
                        File.Delete(productPath);
                        StringWriteLine(Logfile, "deleting " + ProductListArr[upCount], true);
                    }
                    catch (Exception ex)
                    {
                        StringWriteLine(Logfile, uri + "\r\n\r\n" + ex.Message + "\r\n\r\n" + "Upload failed " + ProductListArr[upCount] + "\r\n\r\n" + result, true);
                    }
                }
            }
            StringWriteLine(Logfile, ProductListArr.Length.ToString() + "  " + isCompleted.ToString(), true);
            // When true, the next cycle finds no config file and removes the service.
            if (isCompleted)
            {
                File.Delete(FileHere);
                StringWriteLine(Logfile, FileHere + " removed", true);
            }
            StringWriteLine(Logfile, FileHere + " elapsed myprocess", true);
        }

        public string CheckInternetConnection(short mPortNo = 80)
        {
            try
            {
                // A completed TCP connect to the configured host on the given port counts as
                // online; any exception gives "N".
                TcpClient pingClient = new TcpClient(My.MySettings.Default.InternetCheckHost, mPortNo);
                pingClient.Close();
                return "Y";
            }
            catch (Exception)
            {
                return "N";
            }
        }

        protected override void OnStop()
        {
        }

        public void StringWriteLine(string TxtFile, string TxtString, bool AddLast = true)
        {
            StreamWriter sw;
            try
            {
                FileStream fsOut;
                FileMode fsOpenMode = FileMode.Create;
                // Appends when asked and the file exists; otherwise creates the file or truncates
                // an existing one.
                if (AddLast && File.Exists(TxtFile))
                {
                    fsOpenMode = FileMode.Append;
                    fsOut = new FileStream(TxtFile, fsOpenMode, FileAccess.Write);
                }
                else
                {
                    fsOut = new FileStream(TxtFile, fsOpenMode, FileAccess.ReadWrite);
                }

                sw = new StreamWriter(fsOut);
                sw.WriteLine(TxtString);
                sw.Flush();
                sw.Close();
                fsOut.Close();
            }
            catch (Exception)
            {
            }
        }

        private string GetRegistryValues(string RegistryFolder, string RegKeyName)
        {
            string registryValue = "";
            try
            {
                // If the subkey is absent, OpenSubKey returns null, GetValue then throws, and the
                // catch leaves the result empty.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryFolder, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // A missing value comes back as null, which Convert.ToString turns into an
                    // empty string.
                    registryValue = Convert.ToString(key.GetValue(RegKeyName));
                }
            }
            catch (Exception ex)
            {
                StringWriteLine(Logfile, ex.Message + " GetRegistryValues ", true);
            }
            Microsoft.Win32.Registry.LocalMachine.Close();
            return registryValue;
        }

        /// <summary>
        /// Runs the text as one PowerShell script in a fresh runspace and returns the output
        /// formatted by Out-String as one string.
        /// </summary>
        private string RunScript(string scriptText)
        {
            // create Powershell runspace
            Runspace runspace = RunspaceFactory.CreateRunspace();
            // open it 
            runspace.Open();
            // create a pipeline and feed it the script text 
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script output objects into nicely formatted strings 
            pipeline.Commands.Add("Out-String");
            // execute the script  
            Collection<PSObject> results = pipeline.Invoke();
            // Invoke has already collected all output, so closing the runspace here loses nothing.
            runspace.Close();
            // convert the script result into a single string
            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }
            return stringBuilder.ToString();
        }
    }
}
