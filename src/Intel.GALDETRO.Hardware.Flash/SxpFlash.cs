/*
 * Burns an .mcs file by running an external programming executable from a fixed folder under the
 * application directory and relaying its console output as messages. BurnEEprom validates the
 * file, copies it next to the executable when it lives elsewhere, starts a thread-pool loop that
 * animates the progress bar, and runs the executable synchronously through Execute. An
 * AutoResetEvent shared with that loop is set in a finally block, so the animation stops whether
 * the run succeeds or throws.
 */
namespace Intel.GALDETRO.Hardware.Flash
{
    using Intel.GALDETRO.Common.Paths;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    public class SxpFlash : FlashBase, IDisposable
    {
        private string progBinaryFolder = Path.Combine(Paths.CurrentDirectory, "sxp\\programming");
        private string progFile;
        /// <summary>
        /// Holds the most recently started process; Dispose releases only this one.
        /// </summary>
        private Process P;
        private AutoResetEvent autoEvent;
        public SxpFlash()
        {
            progFile = Path.Combine(progBinaryFolder, "sxp_flash_burn.exe");
            autoEvent = new AutoResetEvent(false);
        }

        public void BurnEEprom(string path)
        {
            try
            {
                if (File.Exists(path) == false)
                {
                    throw new Exception(string.Format("Cannot find file:{0}", path));
                }
                if (Path.GetExtension(path).ToLower() != ".mcs")
                {
                    throw new Exception("File should be with '.mcs' extention only");
                }

                string destPath = Path.Combine(progBinaryFolder, Path.GetFileName(path));
                // The paths are compared trimmed and case-insensitively. When the file already
                // sits in the programming folder, nothing is copied and later nothing is deleted,
                // so the caller's own file is kept.
                bool copied = destPath.ToLower().Trim() != path.ToLower().Trim();
                if (copied)
                {
                    File.Copy(path, destPath, true);
                }

                SetProgressBarMax(100);
                ThreadPool.QueueUserWorkItem(RunProgressDummy, autoEvent);

                try
                {
                    // Only the file name is passed; Execute sets the working directory to the
                    // executable's folder, which is where the copy was placed.
                    Execute(progFile, Path.GetFileName(path));
                }
                finally
                {
                    if (copied)
                    {
                        File.Delete(destPath);
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                autoEvent.Set();
            }

        }
        private void RunProgressDummy(object stateInfo)
        {
            int progress = 0;
            while (true)
            {
                // WaitOne with a zero timeout polls without blocking, and a successful poll also
                // resets the auto-reset event for the next burn.
                if (((AutoResetEvent)stateInfo).WaitOne(0, true) == true)
                {
                    SetProgressBarMax(0);
                    return;
                }
                UpdateProgressBar(progress++);

                Thread.Sleep(500);
                // The increment comes first, so the bar cycles through 0 to 98 and wraps, one step
                // per 500 ms, until it is stopped.
                progress = progress == 99 ? 0 : progress;
            }
        }
        public void Execute(string exePath, string arguments)
        {
            try
            {
                P = new Process();

                P.OutputDataReceived += OnOutputDataReceivedMsg;
                P.ErrorDataReceived += OnOutputDataReceivedErrMsg;
                P.StartInfo.UseShellExecute = false;
                P.StartInfo.RedirectStandardOutput = true;
                P.StartInfo.RedirectStandardError = true;
                P.StartInfo.CreateNoWindow = true;
                P.StartInfo.FileName = exePath;
                P.StartInfo.Arguments = arguments;
                P.StartInfo.WorkingDirectory = Path.GetDirectoryName(exePath);

                P.Start();
                // Asynchronous reads must begin after Start; output lines then arrive on the event
                // handlers while WaitForExit blocks.
                P.BeginOutputReadLine();
                P.BeginErrorReadLine();

                P.WaitForExit();
                // Any nonzero exit code is treated as an error and reported with the executable's
                // name.
                if (P.ExitCode != 0)
                {
                    throw new Exception(string.Format("{0} exited with code {1}", Path.GetFileName(exePath), P.ExitCode));
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        private void OnOutputDataReceivedMsg(object sender, DataReceivedEventArgs e)
        {
            try
            {
                // Data is null when the stream closes. Exceptions from the message sink are
                // swallowed, so a failing handler does not escape on the reader thread.
                if (e != null && e.Data != null)
                {
                    SendMessage(e.Data.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
        private void OnOutputDataReceivedErrMsg(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e != null && e.Data != null)
                {
                    SendErrorMessage(e.Data.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
        public void Dispose()
        {
            if (P != null)
            {
                P.Dispose();
            }
        }
    }
}
