using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Cylerio.Support.api;
using NETXPF.Library;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Collections.Generic;

namespace Cylerio.Support
{
    /// <summary>
    /// Represents a Cylerio Application. This class contains some basic services needed by all Cylerio
    /// applications such as logging and activation. This class also provides an easy interface to check for
    /// and display new product updates.
    /// 
    /// All good Cylerio applications should be contained in an instance of this class.
    /// </summary>
    public class CylerioApplication
    {
        /// <summary>
        /// Marks pending saves only. The strings are never read, and any number of entries collapse
        /// into one write of the whole state. When both locks are held, take this one before
        /// viewState.
        /// </summary>
        private Queue<string> saveState;

        /// <summary>
        /// Loaded lazily by the first GetState or SetState. It stays null until then, and SaveState
        /// writes nothing while it is null.
        /// </summary>
        private ViewState viewState;

        private StreamWriter logWriter;

        /// <summary>
        /// Gets or sets the window object that the Cylerio application uses to show
        /// notifications and to run code on the main thread.
        /// </summary>
        public object MainWindow { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the XPF Product Namespace. Generate this using the XPFTool. It is a unique identifier
        /// for this product, the public key, and the local cipher public key.
        /// </summary>
        public string ProductNamespace { get; set; }

        /// <summary>
        /// Gets or sets the product namespace.
        /// </summary>
        public string Namespace { get; set; }

        /// <summary>
        /// Gets or sets the path to the application.
        /// </summary>
        public string AssemblyPath { get; set; }

        /// <summary>
        /// Gets the logfile StreamWriter.
        /// </summary>
        public StreamWriter Log { get { return logWriter; } }

        /// <summary>
        /// Gets or sets a value indicating whether this is a beta release.
        /// </summary>
        public bool Beta { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is a trial release.
        /// </summary>
        public bool IsTrial { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the total number of usages of this trial.
        /// </summary>
        public int TrialTotalRuns { get; set; }

        /// <summary>
        /// Gets the number of usages remaining.
        /// </summary>
        public int TrialRunsRemaining
        {
            get
            {
                // TrialRuns is stored as a string, and a missing key is created as "0". Example:
                // TrialTotalRuns 10 with TrialRuns "7" leaves 3, while TrialRuns "12" gives -2,
                // which is clamped to 0.
                int runs = Int32.Parse(GetState("TrialRuns", "0").ToString());
                int remaining = TrialTotalRuns - runs;
                if (remaining <= 0)
                {
                    return 0;
                }
                return remaining;
            }
        }

        /// <summary>
        /// Gets or sets the current version of this application.
        /// </summary>
        public Version CurrentVersion { get; set; }

        /// <summary>
        /// Gets a value indicating whether this intance is activated.
        /// </summary>
        /// <returns>True or false depending on activation state.</returns>
        public bool IsActivated
        {
            get
            {
                // An order number above zero is the only test for activation. The default "-1" is
                // also written to state on the first read.
                return Int64.Parse(GetState("OrderNumber", "-1").ToString()) > 0;
            }
        }

        /// <summary>
        /// Gets the local file system path to where Cylerio places Cylerio application support files.
        /// </summary>
        public string LocalPath {
            get
            {
                // The log, the state file and the support folders all sit under this folder, so
                // Product must be set before Start or any state access.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Cylerio\" + this.Product;
            }
        }

        /// <summary>
        /// Create a new CylerioApplication object.
        /// </summary>
        public CylerioApplication()
        {
            saveState = new Queue<string>();
            viewState = null;
        }


        /// <summary>
        /// Checks to see if an update is available for the given product identification.
        /// If an update is available, a message appears telling the user about the update
        /// and offers to open the release notes.
        /// </summary>
        /// <param name="verboseNotification">
        /// Many times we want to show the user a silent message telling
        /// him this product is up to date, but other times we want messages not to appear
        /// if everything is up to date.
        /// </param>
        public void CheckUpdates(bool verboseNotification)
        {
            WriteLog("Starting update check.");
            WebClient wc = new WebClient();
            // The handler reads e.UserState as the boxed verboseNotification passed to
            // DownloadStringAsync below, so that argument must stay a bool.
            wc.DownloadStringCompleted += (d, e) =>
            {
                // A cancelled or empty download is dropped without a log entry or a message. Only
                // an error is reported.
                if (!e.Cancelled && e.Error == null && e.Result != null && e.Result.Length > 0)
                {
                    WriteLog("Update check result received.");
                    try
                    {
                        TextReader tr = new StringReader(e.Result);
                        XmlSerializer ser = new XmlSerializer(typeof(Update));
                        Update u = (Update)ser.Deserialize(tr);
                        WriteLog("Latest available on: " + u.ReleaseDate.ToShortDateString());

                       AssemblyUtils.RetrieveLinkerTimestamp(AssemblyPath);

                        DateTime lastUpdate = (DateTime)GetState("LastUpdate", DateTime.MinValue);

                        // LastUpdate is written only when a newer version is offered, so a quiet
                        // check announces each release date once. A verbose check shows it again.
                        if (u.ReleaseDate > lastUpdate || (bool)e.UserState)
                        {
                            // A Version string that does not parse throws here and is handled by
                            // the catch below.
                            if (new Version(u.Version) > this.CurrentVersion)
                            {
                                SetState("LastUpdate", u.ReleaseDate);
                                if (NotifyAsk("A new update to this product is available. Version " + Environment.NewLine + Environment.NewLine + u.ReleaseDate.ToShortDateString() + Environment.NewLine + "Version: " + u.Version + Environment.NewLine + Environment.NewLine + u.ReleaseNotes + Environment.NewLine + Environment.NewLine + "Would you like to visit our website to read the release notes and download new updates?"))
                                {
                                    Uri link;
                                    // Only absolute http or https links are handed to the system
                                    // launcher. Anything else is logged instead.
                                    if (Uri.TryCreate(u.URL, UriKind.Absolute, out link) && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                                    {
                                        ProcessLaunch.Web(u.URL);
                                    }
                                    else
                                    {
                                        WriteLog("Update URL is not a web address: " + u.URL);
                                    }
                                }
                            }
                            else
                            {
                                // No update, but the user requested a silent notification... So notify him gently
                                if ((bool)e.UserState)
                                {
                                    Notify("Your software is up to date.");
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        if ((bool)e.UserState)
                        {
                            Notify("There was a problem checking for updates. Please make sure you are connected to the internet. " + x.Message);
                        }
                        WriteLog(x.ToString());
                    }
                }
                else
                {
                    // Problem checking
                    if (e.Error != null)
                    {
                        if ((bool)e.UserState)
                        {
                            Notify("There was a problem checking for updates. Please make sure you are connected to the internet. " + e.Error.Message);
                        }
                        WriteLog(e.Error.ToString());
                    }
                }
            };
            // The call returns at once, and results and errors arrive only in the handler above.
            wc.DownloadStringAsync(new Uri("http://www.vendor.example/public/products/" + this.ProductNamespace + ".updates.xml", UriKind.Absolute), verboseNotification);
        }

        /// <summary>
        /// Checks for updates in the background quietly. This is like CheckUpdates(false) except it happens in the background
        /// and does not bother the user.
        /// </summary>
        public void BackgroundCheckUpdates()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (d, e) =>
            {
                try
                {
                    // This try covers only starting the download. Failures of the download itself
                    // reach the completion handler in CheckUpdates.
                    CheckUpdates(false);
                }
                catch (Exception x)
                {
                    WriteLog(x.ToString());
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Check activation silently and in the background.
        /// </summary>
        public void BackgroundCheckActivation()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (d, e) =>
            {
                try
                {
                    // Exceptions thrown before the web service call is made are logged here and
                    // otherwise ignored.
                    CheckActivation();
                }
                catch (Exception x)
                {
                    WriteLog(x.ToString());
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Attempts to verify the activation status of this software instance if activated. Checks if the value of the
        /// "ValidUntil" key is past the compilation date of this assembly and deactivates if true.
        /// </summary>
        public void CheckActivation()
        {
            // Without an order number there is nothing to verify.
            if (!IsActivated)
            {
                return;
            }

            WriteLog("Starting activation verification.");
            DateTime compilationDate = AssemblyUtils.RetrieveLinkerTimestamp(AssemblyPath);
            // Activate stores ValidUntil as a DateTime, and this cast depends on that type.
            DateTime validUntil = (DateTime)GetState("ValidUntil", DateTime.MinValue);
            WriteLog("Compilation date: " + compilationDate.ToShortDateString());
            WriteLog("Valid until date: " + validUntil.ToShortDateString());

            // Check if key is no longer valid accoring to compilation date.
            if (validUntil < compilationDate)
            {
                // This check runs first. A key that does not cover this build is removed, and the
                // expiry notices below are skipped.
                Deactivate();
                Notify("The activation key previously entered for this product is only valid through version released on " + validUntil.ToShortDateString() + ". This version of " + this.Product + " is newer. You will need to visit the support site to obtain a new activation key.");
                return;
            }

            // Check if the key is about to expire and periodically notify the user, or worse, notify that it has expired.
            if (validUntil < DateTime.Now.AddDays(30))
            {
                // If notification hasn't occurred about expiration, do it
                if ((bool)GetState("NotifiedExpiring", false) == false)
                {
                    // TimeSpan.Days counts whole days only. A key 10 days and 5 hours away gives
                    // 10, while less than one day left gives 0 and no warning.
                    if ((validUntil - DateTime.Now).Days > 0)
                    {
                        // The flag is set before the message is shown, so the warning appears once
                        // per key. Activate and Deactivate clear it.
                        SetState("NotifiedExpiring", true);
                        Notify("Your activation key is about to expire in " + (validUntil - DateTime.Now).Days + " days. You will need then to visit the support site to replace your activation key with an updated support activation key.");
                    }
                }
            }

            // Check to see if the key has actually already expired (they havent updated with the support site) and notify.
            if (validUntil < DateTime.Now && validUntil >= compilationDate && (bool)GetState("NotifiedExpired", false) == false)
            {
                // This follows the same once-only rule as the expiring notice.
                SetState("NotifiedExpired", true);
                Notify("Your activation key expired on " + validUntil.ToShortDateString() + ". You will need to visit the support site to renew your activation key.");
            }

            //Check for valid serial number
            CheckActivation ca = new CheckActivation();
            ca.IsOrderValidCompleted += (d, e) =>
            {
                try
                {
                    WriteLog("Activation succeeded account for orders.");
                    // Only an explicit false from the service revokes the license. A cancelled
                    // call or an error keeps the activation.
                    if (!e.Cancelled && e.Error == null && e.Result != true)
                    {
                        WriteLog("Serial number is not valid anymore.");
                        Deactivate();
                        // This leaves three trial runs. With TrialTotalRuns 10, the stored count
                        // becomes "7".
                        SetState("TrialRuns", (this.TrialTotalRuns - 3).ToString());
                        Notify(string.Format("We're sorry, but it appears that your license for {0} has been revoked. This may be because of a refund or abuse, or maybe because your serial number was pirated.", this.Product));
                        Process.GetCurrentProcess().CloseMainWindow();
                    }
                    if (e.Error != null)
                    {
                        WriteLog("Activation failed with error: " + e.Error.ToString());
                    }
                    WriteLog("Activation verified.");
                }
                catch (Exception x)
                {
                    WriteLog(x.ToString());
                }
            };
            // The early return above guarantees this parses to an order number above zero.
            ca.IsOrderValidAsync(Int64.Parse(GetState("OrderNumber", "-1").ToString()));
        }

        /// <summary>
        /// Deactivates this software instance.
        /// </summary>
        public void Deactivate()
        {
            // Clearing both notice flags lets a later key warn again.
            SetState("OrderNumber", "-1");
            SetState("TrialRuns", "-1");
            SetState("NotifiedExpired", false);
            SetState("NotifiedExpiring", false);
        }

        /// <summary>
        /// Activates this software instance using the given activation string.
        /// </summary>
        /// <param name="key">The string.</param>
        /// <returns>Null if activation was successful. Or an error string telling the issue.</returns>
        public string Activate(string key)
        {
            try
            {
                if (key == null || key.Length <= 0)
                {
                    return "Key cannot be blank.";
                }
                // Bad Base64 throws FormatException and a failed decryption throws
                // CryptographicException, and both become "Invalid key.". Other exceptions, such
                // as a payload too short for the reads below, reach the caller.
                byte[] keyBin = System.Convert.FromBase64String(key);
                // Layers are removed outermost first: the fixed loader key, then ProductNamespace.
                byte[] data = Encryption.Decrypt("XPFLoader", keyBin);
                byte[] data2 = Encryption.Decrypt(this.ProductNamespace, data);

                // The first three bytes must match a fixed marker before any field is read.
                if (data2[0] != (byte)'X' || data2[1] != (byte)'*' || data2[2] != (byte)'q')
                {
                    return "Invalid key.";
                }

                // After the marker, bytes 3 to 4 hold a signed day count and bytes 5 to 12 hold
                // the order number, both in the machine's byte order as BitConverter reads them.
                short vu = BitConverter.ToInt16(data2, 3);
                long oid = BitConverter.ToInt64(data2, 5);

                DateTime cd = AssemblyUtils.RetrieveLinkerTimestamp(AssemblyPath);
                // Example: a vu of 365 puts validUntil one year after the base date, and a
                // negative count lands before it.
                DateTime validUntil = new DateTime(2010, 1, 1).AddDays(vu);
                // A key must cover the link time of this build, the same rule CheckActivation
                // applies later.
                if (validUntil < cd)
                {
                    return "This serial number only supports versions of this product released through " + validUntil.ToShortDateString() + ". You must purchase a new serial number to cover this version or obtain a previous version of this product.";
                }

                // State is written only after every check passes, so a rejected key leaves the
                // previous activation unchanged.
                SetState("OrderNumber", oid.ToString());
                SetState("ValidUntil", validUntil);
                SetState("NotifiedExpired", false);
                SetState("NotifiedExpiring", false);

                return null;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return "Invalid key.";
            }
            catch (FormatException)
            {
                return "Invalid key.";
            }
        }

        /// <summary>
        /// Forwards exceptions that occurred from a delegate that was run outside of the main dispatcher.
        /// </summary>
        /// <param name="appDispatcher">The main dispatcher.</param>
        /// <param name="threadProc">The delegate.</param>
        /// <param name="p">The parameters to the delegate.</param>
        public static void ForwardThreadExceptions(Dispatcher appDispatcher, Delegate threadProc, params object[] p)
        {
            try
            {
                // DynamicInvoke wraps any exception thrown by the delegate in a
                // TargetInvocationException, so x is that wrapper.
                threadProc.DynamicInvoke(p);
            }
            catch (Exception x)
            {
                // Handling is marshalled onto the dispatcher so the message boxes run on the UI
                // thread. The empty string only fills the Action<string> parameter.
                // HandleException ends the process.
                appDispatcher.Invoke(DispatcherPriority.Normal, (System.Action<string>)(s => { CylerioApplication.HandleException(null, x); }), string.Empty);
            }
        }

        /// <summary>
        /// Handles an exception that occured in the main application runtime thread.
        /// </summary>
        /// <param name="app">The instance of CylerioApplication that was being run.</param>
        /// <param name="x">The exception that was not handled and caught by the main runtime.</param>
        public static void HandleException(CylerioApplication app, Exception x)
        {
            string url = @"http://support.vendor.example/tickets/new";

            // With an app, the log file is opened for the user. Without one, the exception text is
            // shown directly and the support page is opened.
            if (app != null)
            {
                app.WriteLog("Exception was not caught by Cylerio Application runtime:");
                app.WriteLog(x.ToString());
                url = app.LocalPath + @"\log.txt";
            }
            else
            {
                MessageBox.Show(x.ToString(), "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The launched process is not waited on, and its handle is released at once.
            Process p = ProcessLaunch.Start(url);
            if (p != null)
            {
                p.Close();
            }
            MessageBox.Show("This is a bug!" + Environment.NewLine + "A log file with details was opened in your system editor." + Environment.NewLine + Environment.NewLine + "To request help with this software, contact the Cylerio Support Team and send the information written in the log file." + Environment.NewLine + Environment.NewLine + "Press OK to exit the program.", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);

            // This ends the process without running shutdown code, so Unload and any pending
            // background state save do not run.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Starts this CylerioApplication instance to begin collecting state information, logging,
        /// and enabling a lot of other services.
        /// </summary>
        public void Start()
        {
            // The folders must exist before the log and state files below are opened.
            if (!Directory.Exists(LocalPath))
            {
                Directory.CreateDirectory(LocalPath);
            }
            if (!Directory.Exists(LocalPath + @"\Logs"))
            {
                Directory.CreateDirectory(LocalPath + @"\Logs");
            }
            if (!Directory.Exists(LocalPath + @"\Support"))
            {
                Directory.CreateDirectory(LocalPath + @"\Support");
            }

            // Open the log file
            try
            {
                // Passing false truncates the log on every start. The open fails while another
                // instance holds the file, which the catch below assumes.
                logWriter = new StreamWriter(LocalPath + @"\log.txt", false);
                // AutoFlush keeps the log current even when the process is killed.
                logWriter.AutoFlush = true;
                logWriter.WriteLine();
                logWriter.WriteLine("* * * Cylerio Application Engine Start * * *");
                logWriter.WriteLine();
                // Reading IsActivated here is typically the first state access, so it loads the
                // state file.
                logWriter.WriteLine("Product: {0} v{1} {2} (Activated: {3})", Product, CurrentVersion, Beta, IsActivated);
                logWriter.WriteLine("Start Timestamp: {0}", DateTime.Now);
                logWriter.WriteLine("OS: {0}, Processors: {1}, NET Version: {2}, Current Directory: {3}", Environment.OSVersion, Environment.ProcessorCount, Environment.Version, Environment.CurrentDirectory);

                if (IsTrial)
                {
                    // Each start of a trial build counts one run, and TrialRunsRemaining reads
                    // this count back.
                    SetState("TrialRuns", (Int32.Parse(GetState("TrialRuns", "0").ToString()) + 1).ToString());
                }
            }
            catch (Exception)
            {
                // Nasty, but at this point we need something to work.
                MessageBox.Show(string.Format("Cylerio Application Engine can only start once per user account.\r\nClose any currently running instances of {0} before running this program.", Product), string.Format("Problem Starting {0}", Product), MessageBoxButton.OK, MessageBoxImage.Information);
                // Any failure in the try block leads here, not only a log held by another
                // instance, and Start never returns.
                Process.GetCurrentProcess().Kill();
            }
        }

        private void InvokeNotify(object[] a)
        {
            // MainWindow must be a WPF Window, which owns the message box.
            MessageBox.Show((Window)MainWindow, a[0].ToString(), string.Format("{0} Notification", Product), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void InvokeNotifyAsk(object[] a)
        {
            MessageBoxResult r = MessageBox.Show((Window)MainWindow, a[0].ToString(), string.Format("{0} Notification", Product), MessageBoxButton.OKCancel, MessageBoxImage.Information);
            // The answer is written back into the shared array because a DispatchCallback returns
            // nothing.
            a[1] = r == MessageBoxResult.OK;
        }

        /// <summary>
        /// Invokes a delegate on the main application thread. 
        /// </summary>
        /// <param name="d">The delegate.</param>
        public void Invoke(ThreadStart d)
        {
            WriteLog("Invoking delegate for method: " + d.Method.Name);
            // Dispatcher.Invoke blocks the caller until d has run on the UI thread.
            GetDispatcher().Invoke(System.Windows.Threading.DispatcherPriority.Normal, d);
        }

        private Dispatcher GetDispatcher()
        {
            return ((Window)MainWindow).Dispatcher;
        }

        /// <summary>
        /// Notifies the user of an important event. Writes a log entry also.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Notify(string message)
        {
            WriteLog("Notifying user: " + message);
            object[] a = { message };
            ((Window)MainWindow).Dispatcher.Invoke(DispatcherPriority.Normal, (DispatchCallback)InvokeNotify, a);
        }

        /// <summary>
        /// Asks the user some yes or no question.
        /// </summary>
        /// <param name="message">The question you are asking.</param>
        /// <returns>True for yes, false for no.</returns>
        public bool NotifyAsk(string message)
        {
            WriteLog("Question the user: " + message);
            // a[1] starts as false, so any answer other than OK reads as no.
            object[] a = { message, false };
            ((Window)MainWindow).Dispatcher.Invoke(DispatcherPriority.Normal, (DispatchCallback)InvokeNotifyAsk, a);
            // Invoke is synchronous, so a[1] already holds the answer here.
            return (bool)a[1];
        }

        /// <summary>
        /// Writes an entry to the log file.
        /// </summary>
        /// <param name="message">The message for the log entry.</param>
        public void WriteLog(string message)
        {
            // This does nothing until Start opens the log.
            if (logWriter != null && logWriter.BaseStream.CanWrite)
            {
                logWriter.WriteLine(DateTime.Now.ToLongTimeString() + ": " + message);
            }
        }

        /// <summary>
        /// Unloads this application before exiting the main program. Closes the open file handles
        /// and records the end timestamp in the log file.
        /// </summary>
        public void Unload()
        {
            // Pending state is saved before the log closes, so its log line is still written.
            CloseSaveState();
            // Start must have run first, because logWriter is set only there.
            logWriter.WriteLine("End Timestamp: {0}", DateTime.Now);
            logWriter.Flush();
            logWriter.Close();
        }

        private void CloseSaveState()
        {
            lock (saveState)
            {
                // An empty queue means another worker has already written the current state.
                if (saveState.Count > 0)
                {
                    WriteLog("Process background state save. Cnt: " + saveState.Count);
                    saveState.Clear();

                    // The lock order is saveState, then viewState. SetState and GetState release
                    // viewState before SaveState takes saveState, so the locks are never taken in
                    // reverse.
                    lock (viewState)
                    {
                        // FileMode.Create replaces the whole file, and FileShare.None keeps
                        // readers out during the write.
                        using (FileStream fs = new FileStream(LocalPath + @"\state.txt", FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            ViewState.Serialize(fs, viewState);
                        }
                    }
                }
            }
        }

        private void SaveState()
        {
            // Before the first load there is nothing to write.
            if (viewState != null)
            {
                WriteLog("Queued background state save. Time: " + DateTime.Now);
                lock (saveState)
                {
                    saveState.Enqueue(DateTime.Now.ToString());
                }
                // Each change starts one worker. The first to take the saveState lock writes
                // everything queued, and later ones find the queue empty.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (d, e) =>
                    {
                        CloseSaveState();
                    };

                bw.RunWorkerAsync(); 
            }
        }

        private void LoadState()
        {
            // This is set before reading so that an empty state stays in place if reading fails.
            viewState = new ViewState();
            FileStream fs = null;

            try
            {
                // A missing file is the first-run case and leaves the empty state silently.
                fs = new FileStream(LocalPath + @"\state.txt", FileMode.Open);
                viewState = ViewState.Deserialize(fs);
                fs.Close(); 
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception x)
            {
                // A corrupt or refused file is logged and the empty state is used. The next save
                // then overwrites the file.
                WriteLog(x.ToString());
            }
            finally
            {
                try
                {
                    if (fs != null)
                    {
                        fs.Close(); 
                    }
                }catch(IOException){}
            }
        }

        /// <summary>
        /// Gets a state value with the given key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">Value to store in the state at this key if not found.</param>
        /// <returns>An object that must be interpreted.</returns>
        public object GetState(string key, object defaultValue)
        {
            if (viewState == null)
            {
                LoadState();
            }

            lock (viewState)
            {
                if (viewState.State.ContainsKey(key))
                {
                    return viewState.State[key];
                }
            }
            // The default is stored and saved, so later reads return it even when a different
            // default is passed.
            SetState(key, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// Sets a value in the view state for the given key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value: a string, a primitive or a date, which a view state reads back.</param>
        public void SetState(string key, object value)
        {
            if (viewState == null)
            {
                LoadState();
            }

            lock (viewState)
            {
                if (viewState.State.ContainsKey(key))
                {
                    // An existing key is overwritten even if the new value has a different type.
                    viewState.State[key] = value;
                }
                else
                {
                    viewState.State.Add(key, value);
                }
            }

            // Every change queues a background write of the whole state.
            SaveState();
        }

        /// <summary>
        /// This lets Dispatcher.Invoke pass the object[] as a single argument to InvokeNotify and
        /// InvokeNotifyAsk.
        /// </summary>
        private delegate void DispatchCallback(object[] args);
    }
}
