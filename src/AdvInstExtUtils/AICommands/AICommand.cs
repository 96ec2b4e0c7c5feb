/*
 * Runs the installer tool's console or windowed executable as a child process and returns its exit
 * code and, if asked, its standard output. AICmndBase sets up one Process from a root directory,
 * an argument string and an application type. It runs that process under a lock shared by all
 * instances, so only one process started through this class runs at a time. Execute wraps one
 * AICmndBase: Start runs it on a new thread and RunProcessAndWait runs it on the caller's thread.
 * Both clear the output on a non-zero exit code and strip warning blocks on success, then reset
 * the running flag and raise ExecuteCompleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstExtUtils.AICommands
{
    #region AICmndBase

    public class AICmndBase : IDisposable
    {
        #region Fields

        private readonly Process mProcess;
        private string mAdvinstRootPath;
        /// <summary>
        /// Static, so the lock covers runs from every instance, not just repeated runs of one
        /// instance.
        /// </summary>
        private static readonly object SyncObject = new object();

        #endregion Fields

        #region Public properties

        /// <summary>
        /// Built as root, then the fixed sub-path, then the file name; a root R gives R\bin\x86\
        /// followed by the exe name.
        /// </summary>
        public string AiExePath
        {
            get{return Path.Combine(mAdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppExe);}
        }

        public string AiComPath
        {
            get{return Path.Combine(mAdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppCom);}
        }

        #endregion Public properties

        #region Constructors

        /// <summary>
        /// Constructs a new instance of this class 
        /// </summary>
        public AICmndBase(string aCommandLine, string aAdvinstRootPath, ApplicationType aAppType = ApplicationType.Com)
        {
            mAdvinstRootPath = aAdvinstRootPath;
            string ApplicationPath = (aAppType == ApplicationType.Com ? this.AiComPath : this.AiExePath);
            if(ApplicationPath != null)
            { 
                mProcess = new Process();
                // Only the Com variant is started without a console window; the Exe variant keeps
                // the default window behaviour.
                mProcess.StartInfo.CreateNoWindow = (aAppType == ApplicationType.Com);
                // Must be false, or standard output could not be redirected in Execute.
                mProcess.StartInfo.UseShellExecute = false;
                mProcess.StartInfo.FileName = ApplicationPath;
                mProcess.StartInfo.Arguments = aCommandLine;
                // UTF-8 decoding applies only while output is redirected, as Execute does.
                mProcess.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            }
        }

        #endregion Constructors

        #region Execution

        public int Execute(out string aOutput)
        {
            // Returned when there is no process or when starting it throws.
            int ExitCode = AdvInstConsts.GenericError;
            aOutput = string.Empty;
            if (mProcess != null)
            {
                mProcess.StartInfo.RedirectStandardOutput = true;

                Monitor.Enter(SyncObject);
                try
                {
                    mProcess.Start();
                    // All output is read before WaitForExit so the child cannot block on a full
                    // pipe buffer, which would leave both processes waiting.
                    aOutput = mProcess.StandardOutput.ReadToEnd();
                    mProcess.WaitForExit();
                    ExitCode = mProcess.ExitCode;
                    mProcess.Close();
                }
                catch(Exception){}
                Monitor.Exit(SyncObject);
            }
            return ExitCode;
        }

        public int ExecuteIgnoreOutput()
        {
            int ExitCode = AdvInstConsts.GenericError;
            if (mProcess != null)
            {
                Monitor.Enter(SyncObject);
                try
                {
                    mProcess.StartInfo.RedirectStandardOutput = false;
                    // Cleared because Process.Start throws when an output encoding is set without
                    // redirection.
                    mProcess.StartInfo.StandardOutputEncoding = null;
                    mProcess.Start();
                    mProcess.WaitForExit();
                    ExitCode = mProcess.ExitCode;
                    mProcess.Close();
                }
                catch (Exception) { }
                Monitor.Exit(SyncObject);
            }
            return ExitCode;
        }

        #endregion Execution

        #region Memory cleanup

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                mProcess.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Memory cleanup

        public enum ApplicationType
        {
            Com,
            Exe
        }
    }

    #endregion AICmndBase

    #region Execute class

    /// <summary>
    /// Wraps one AICmndBase with a running flag, so Start or RunProcessAndWait called while a run
    /// is in progress does nothing. Keeps the cleaned output for Output.
    /// </summary>
    public class Execute : IDisposable
    {
        #region Fields

        private AICmndBase mExecProcess;
        /// <summary>
        /// Set before a run begins and cleared only in OnExecuteCompleted.
        /// </summary>
        private bool mRunning;
        /// <summary>
        /// When true the output is never captured, so Output stays empty.
        /// </summary>
        private bool mNoOutput;
        private string mOutput = string.Empty;
        private const string WarnBegin = "<WARNING>";
        private const string WarnEnd = "</WARNING>";

        #endregion Fields

        #region Properties

        public string Output { get { return mOutput; } }
        public object Tag { get; set; }

        public AICmndBase ExecProcess
        {
            get { return mExecProcess; }
        }

        #endregion Properties

        #region Constructors

        public Execute(string arguments, string aAdvinstRootPath, AICmndBase.ApplicationType aAppType = AICmndBase.ApplicationType.Com, bool aNoOutput = false)
        {
            mNoOutput = aNoOutput;
            mExecProcess = new AICmndBase(arguments, aAdvinstRootPath, aAppType);
            mRunning = false;
        }
        #endregion Constructors

        #region Methods

        public void Start()
        {
            if (!mRunning)
            {
                mRunning = true;

                // The completion event is raised on this worker thread, not on the thread that
                // called Start.
                Thread xComThread = new Thread (() =>
                {
                    try
                    {
                        if (mNoOutput)
                        {
                            mExecProcess.ExecuteIgnoreOutput();
                        }
                        else
                        {
                            int ReturnCode = mExecProcess.Execute(out mOutput);
                            // A failed run yields no text at all, so callers see an empty Output
                            // rather than partial text.
                            if (ReturnCode != 0)
                            {
                                mOutput = string.Empty;
                            }
                            else
                            {
                                mOutput = TrimWarnings(mOutput);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs on every path out of the worker, so the running flag is always
                        // reset.
                        OnExecuteCompleted();
                    }
                });
                try
                {
                    xComThread.Start();
                }
                catch (Exception)
                {
                    // If the thread cannot start, completion is reported here so the flag does not
                    // stay set.
                    OnExecuteCompleted();
                }
            }
        }

        public int RunProcessAndWait()
        {
            // This returns -1 when a run is already in progress, and AdvInstConsts.GenericError when
            // the process could not be started.
            int ExitCode = -1;
            if (!mRunning)
            {
                mRunning = true;
                try
                {
                    if (mNoOutput)
                    {
                        ExitCode = mExecProcess.ExecuteIgnoreOutput();
                    }
                    else
                    {
                        ExitCode = mExecProcess.Execute(out mOutput);
                        if (ExitCode != 0)
                        {
                            mOutput = string.Empty;
                        }
                        else
                        {
                            mOutput = TrimWarnings(mOutput);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    OnExecuteCompleted();
                }
            }

            return ExitCode;
        }

        public event EventHandler ExecuteCompleted;

        protected virtual void OnExecuteCompleted()
        {
            try
            {
                // Cleared before handlers run, so a handler may start the next run at once.
                mRunning = false;
                if (ExecuteCompleted != null)
                {
                    EventArgs args = new EventArgs();
                    ExecuteCompleted(this, args);
                }
            }
            catch{}
        }

        /// <summary>
        /// Removes each &lt;WARNING&gt;...&lt;/WARNING&gt; block, tags included, by rebuilding the
        /// string around the first opening tag until none is left. For example
        /// "a&lt;WARNING&gt;x&lt;/WARNING&gt;b" gives "ab". An opening tag with no closing tag
        /// after it drops the rest of the text, so "a&lt;WARNING&gt;x" gives "a".
        /// </summary>
        public static string TrimWarnings(string original)
        {
            string trimmed = original;
            while (true)
            {
                int beginPos = trimmed.IndexOf(WarnBegin);
                if (-1 == beginPos)
                {
                    break;
                }

                System.Text.StringBuilder intermedStr = new System.Text.StringBuilder(trimmed.Substring(0, beginPos));
                // The search for the end tag starts after the opening tag, so the same tag pair is
                // never matched twice.
                int endPos = trimmed.IndexOf(WarnEnd, beginPos + WarnBegin.Length);
                if (-1 != endPos)
                {
                    intermedStr.Append(trimmed.Substring(endPos + WarnEnd.Length));
                }
                trimmed = intermedStr.ToString();
            }

            return trimmed;
        }

        #endregion Methods

        #region Memory cleanup

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                mExecProcess.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Memory cleanup

    }
    #endregion Execute class
}
