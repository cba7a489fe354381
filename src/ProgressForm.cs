/*
 * Runs a .cmd script that has the executable's name and sits in the application folder, either
 * directly or behind a progress window. The script runs directly when a NOUI.FLG file exists there
 * or the folder path contains "sptest". Otherwise one background worker runs the script while a
 * second polls every half second for *.done marker files in the startup folder. It maps the latest
 * stage marker found to a percentage on the bar. When the reboot marker exists and the script
 * worker is no longer busy, the markers are deleted and the application exits with the script's
 * exit code stored in Environment.ExitCode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SetupTool
{
    public class ProgressForm : Form
    {
        #region Init State

        public ProgressForm()
        {
            InitializeComponent();

            InitializeBackgroundWorker();
            // Clearing markers before either worker starts keeps files left by an earlier run from
            // reporting progress for this one.
            Reset_Stage();

            // The script worker starts first. The poll loop also waits on its IsBusy, so polling
            // cannot finish before the script ends.
            if (backgroundWorker2.IsBusy != true)
            {
                // Start the asynchronous operation.
                backgroundWorker2.RunWorkerAsync();
            }

            if (backgroundWorker1.IsBusy != true)
            {
                // Start the asynchronous operation.
                backgroundWorker1.RunWorkerAsync();
            }
        }

        private void InitializeBackgroundWorker()
        {
            // Only backgroundWorker1 gets completion and progress handlers. The poll loop sees the
            // end of backgroundWorker2 only through its IsBusy flag.
            backgroundWorker1.DoWork +=
                new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(
                    backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged +=
                new ProgressChangedEventHandler(
                    backgroundWorker1_ProgressChanged);

            /// add BG Worker2
            this.backgroundWorker2.DoWork +=
                new System.ComponentModel.DoWorkEventHandler(backgroundWorker2_DoWork);
        }

        /// <summary>
        /// Set on the polling thread by Check_Current_Status and read by its loop. It becomes true
        /// only after the reboot marker is seen.
        /// </summary>
        bool t_Complete = false;
        /// <summary>
        /// Each marker path is the startup folder plus a fixed name. For example, C:\App gives
        /// C:\App\AMDSDK_Setup.done.
        /// </summary>
        string t_AMDSDK_Setup = Application.StartupPath + "\\AMDSDK_Setup.done";
        string t_IntelXTU_Setup = Application.StartupPath + "\\IntelXTU_Setup.done";
        string t_RealtekSDK_Setup = Application.StartupPath + "\\RealtekSDK_Setup.done";
        string t_HyperXSDK_Setup = Application.StartupPath + "\\HyperXSDK_Setup.done";
        string t_Reboot = Application.StartupPath + "\\Reboot_Chk.done";

        private int percentComplete = 0;

        // This event handler is where the time-consuming work is done.
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            percentComplete = 0;

            // The loop ends only once Check_Current_Status sees Reboot_Chk.done and the script has
            // exited, so its exit code is stored before the form closes.
            while (t_Complete != true || backgroundWorker2.IsBusy)
            {
                Check_Current_Status(worker, e);
                Thread.Sleep(500);
            }
        }

        private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs the script synchronously on this worker thread, blocking it until cmd.exe
            // exits.
            ExecuteProcess exe = new ExecuteProcess();
            exe.Run();
        }

        // This event handler deals with the results of the
        // background operation.
        private void backgroundWorker1_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            // Markers are deleted again after completion, so none remain in the startup folder
            // once the form closes.
            Reset_Stage();

            // Ends the message loop, so Application.Run in Main returns and Main finishes.
            Application.Exit();
        }

        // This event handler updates the progress bar.
        private void backgroundWorker1_ProgressChanged(object sender,
            ProgressChangedEventArgs e)
        {
            // Runs on the UI thread through ReportProgress. Values are only 0, 20, 40, 60, 80 or
            // 100, all within the bar's 0–100 range.
            this.progressBar1.Value = e.ProgressPercentage;
        }

        private void Reset_Stage()
        {
            DirectoryInfo di = new DirectoryInfo(Application.StartupPath);

            try
            {
                // Only top-level *.done files are matched. The first exception stops deletion of
                // the rest and is only written to the console.
                foreach (FileInfo file in di.EnumerateFiles("*.done"))
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception - {0}", ex);
            }
        }

        #endregion

        #region Check Status 

        // This method reports the current setup stage as progress.
        private void Check_Current_Status(BackgroundWorker worker,
            DoWorkEventArgs e)
        {
            // Markers stay in place once written, so the latest stage whose marker exists sets the
            // percentage. With no marker present, the previous percentage is reported again.
            if (File.Exists(t_AMDSDK_Setup))
            {
                // Later checks overwrite earlier ones. If only the first and fourth markers exist,
                // the result is 80.
                percentComplete = 20;
            }
            if (File.Exists(t_IntelXTU_Setup))                            
            {
                percentComplete = 40;
            }
            if (File.Exists(t_RealtekSDK_Setup))
            {
                percentComplete = 60;
            }
            if (File.Exists(t_HyperXSDK_Setup))
            {
                percentComplete = 80;
            }
            if (File.Exists(t_Reboot))
            {
                percentComplete = 100;

                t_Complete = true;
            }

            // Progress is reported on every poll, even when the value is unchanged.
            worker.ReportProgress(percentComplete);
        }

        #endregion

        #region Designer

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.ComponentModel.BackgroundWorker backgroundWorker2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker2 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Step = 20;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            // 
            // ProgressForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressForm";
            this.ResumeLayout(false);
        }

        #endregion
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            /// This forces the current directory to be where this application is installed 

            string noUiFlag = AppDomain.CurrentDomain.BaseDirectory + "\\NOUI.FLG";
            // Set before branching, so relative paths resolve against the install folder in both
            // modes.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            string location = AppDomain.CurrentDomain.BaseDirectory;

            // Lowercasing makes the match case-insensitive, so a folder such as C:\SPTest\ also
            // runs without the window.
            if (File.Exists(noUiFlag) || location.ToLower().Contains("sptest"))
            {
                /// NO GUI | SP TEST
                ExecuteProcess exe = new ExecuteProcess();
                // In this mode the script runs on the main thread. No markers are cleared and no
                // progress is polled.
                exe.Run();
            }
            else
            {
                /// Now run the application
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ProgressForm());
            }
        }
    }

    class ExecuteProcess
    {
        /// <summary>
        /// Execute the process and wait for result
        /// </summary>

        public void Run()
        {
            string myFileName, folderPath, fullPath;
            int exitCode = 0;

            // For Setup.exe in C:\App\, the script path becomes C:\App\Setup.cmd.
            myFileName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            folderPath = AppDomain.CurrentDomain.BaseDirectory;
            fullPath = folderPath + myFileName + ".cmd";

            /// This forces the current directory to be where this application is installed 

            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // If the script is missing, nothing runs and the exit code stays 0.
            if (File.Exists(fullPath))
            {
                /// Init process
                System.Diagnostics.Process execProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    Arguments = $"/c \"{fullPath}\"",
                    WorkingDirectory = folderPath
                });
                // The redirected output is drained, so a script that writes more than the pipe
                // holds does not block.
                execProcess.BeginOutputReadLine();
                execProcess.BeginErrorReadLine();

                // Wait for process end
                execProcess.WaitForExit();
                // The exit code must be read before Close releases the process handle.
                exitCode = execProcess.ExitCode;

                execProcess.Close();
            }
            // After Main returns, this value becomes the process exit code in both modes.
            Environment.ExitCode = exitCode;
        }
    }
}
