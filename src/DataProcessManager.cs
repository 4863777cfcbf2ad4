/*
 * Builds, starts and watches an external data-processing program for one injection, and reports
 * when it finishes. DoProcess picks a builder by exhaust type. "None" gives the single-pass
 * command line. Any other value first copies a simulated raw file into place and then gives the
 * reduction command line. Each builder reads the injection through an options object, finds the
 * engine folder next to the executing assembly, and returns an unstarted Process, or null after
 * raising ProcessComplete. LaunchProcess starts the process, keeps its name and id for
 * DoTerminate, and gathers standard-error lines into _errorBuffer. It then waits for exit itself
 * or leaves completion to ProcessExited.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Brimerel.Xcalibur.Service.Utilities;
using HttpUtility = System.Web.HttpUtility;
using IInjection = Brimerel.Xcalibur.Common.Models.Experiment.IInjection;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    public class DataProcessManager : IDataProcessManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Name and id of the last process this instance started. Both are set in LaunchProcess
        /// after Start and read by DoTerminate. While the name is empty, DoTerminate returns false.
        /// </summary>
        private string _externalProcessName;
        private int _externalProcessId;
        /// <summary>
        /// Set to true after a reduction launch and never set back to false in this class. From
        /// then on, IsExhausted checks mass lists for every later call on the same instance.
        /// </summary>
        private bool _isReductionProcess;
        /// <summary>
        /// Holds the non-blank standard-error lines of the running process, and its first 200
        /// characters become the failure message. DoProcess replaces it with a new builder on each
        /// call, so the exit handlers read the buffer of the latest run.
        /// </summary>
        private StringBuilder _errorBuffer;
        /// <summary>
        /// Set by DoTerminate and cleared by DoProcess. While it is true, a non-zero exit code is
        /// not treated as a failure on either the synchronous or the event path.
        /// </summary>
        private bool _calledTerminate;

        public DataProcessManager(IGlobalLogger logger)
        {
            // Each instance takes its ILogger from the injected global logger, and all logging in
            // this class goes through it.
            _logger = logger.GetLogger();
            _isReductionProcess = false;
        }

        /// <summary>
        /// Raised with null arguments when a builder gives up because a folder is missing, and
        /// after a synchronous run that succeeded or was terminated. ProcessExited raises it for an
        /// asynchronous run. It is not raised when actionTarget is not an Injection, or when a run
        /// fails.
        /// </summary>
        public event EventHandler ProcessComplete;

        public void DoProcess(object actionTarget, WorkflowContextBase context,
            string actionExhaustType = "None", ProcessingParameters processingParameters = null, bool useBelowNormalPriority = false)
        {
            _calledTerminate = false;
            _errorBuffer = new StringBuilder();
            // The type pattern also rejects null. In that case only an error is logged, nothing is
            // launched and ProcessComplete is not raised.
            if (!(actionTarget is Injection injection))
            {
                _logger?.LogError(
                    "DataProcessManager:DoProcess - Injection is empty, cannot launch process.");
            }
            else if (actionExhaustType == "None")
            {
                // A null result means the builder has already raised ProcessComplete, so nothing
                // more is done for this call.
                var process = DoSingleProcess(injection, processingParameters);
                if (process != null)
                {
                    LaunchProcess(process, injection.IsPostActionSynchronous, useBelowNormalPriority);
                }
            }
            else
            {
                // Runs before the reduction process is built. Whenever a simulation source file
                // exists, it blocks this thread for at least 5 seconds, and for at least 30 more
                // if the copy fails.
                PrepareRawFileSimProcess(injection, actionExhaustType);
                var process = DoReduceProcess(injection, actionExhaustType);
                if (process != null)
                {
                    LaunchProcess(process, injection.IsPostActionSynchronous, useBelowNormalPriority);
                }
                // Reached only if LaunchProcess did not throw. It is set even when DoReduceProcess
                // returned null, and after a synchronous run has already ended.
                _isReductionProcess = true;
            }
        }

        [ExcludeFromCodeCoverage]
        public bool DoTerminate()
        {
            // Setting the flag before the kill means the exit that follows is not logged or thrown
            // as an error by ProcessExited or LaunchProcess.
            _calledTerminate = true;
            if (string.IsNullOrWhiteSpace(_externalProcessName))
            {
                _logger?.LogError(
                    "DataProcessManager - DoTerminate cannot complete; external process not found.");
                return false;
            }

            try
            {
                // Matches by name and by the id of the process this instance launched last, so it
                // stops no other run of the engine.
                var existProcess = Process.GetProcessesByName(_externalProcessName).FirstOrDefault(p => p.Id == _externalProcessId);
                // No match, for example because the process has already exited, still counts as
                // success and the method returns true.
                if (existProcess != null)
                {
                    ProcessUtilities.KillProcessAndChildren(existProcess.Id);
                }
            }
            catch (Exception exception)
            {
                _logger?.LogError(
                    $"DataProcessManager - DoTerminate process error - {_externalProcessName} - {exception}");

                return false;
            }

            _logger?.LogInformation("DataProcessManager - DoTerminate process succeeded - " + _externalProcessName);

            return true;
        }

        public bool IsExhausted(object actionTarget, string actionExhaustType = "None")
        {
            // Returns false unless a reduction run has been requested on this instance and
            // actionTarget is an Injection.
            if (_isReductionProcess)
            {
                if (actionTarget is Injection injection)
                {
                    var experimentPath = injection.ExperimentPath;
                    var massListNextName = injection.MassListNextName;
                    var massListName = injection.MassListName;

                    // A missing experiment path or next-list name is reported as exhausted (true),
                    // not as an error.
                    if (string.IsNullOrWhiteSpace(experimentPath))
                    {
                        _logger?.LogWarning("DataProcessManager - experiment path not found");
                        return true;
                    }
                    if (string.IsNullOrWhiteSpace(massListNextName))
                    {
                        _logger?.LogWarning("DataProcessManager - mass list next name not found");
                        return true;
                    }

                    // The current list is the reduction input and the next list its output, the
                    // same pairing as InputXml and OutputXml in ReducedProcessingOptions.
                    var massListFilePath = Path.Combine(experimentPath, massListName);
                    var massListNextFilePath = Path.Combine(experimentPath, massListNextName);
                    var massListValidator = new MassReduceValidator(massListFilePath, massListNextFilePath);

                    return massListValidator.IsExhausted(actionExhaustType);
                }
            }

            return false;
        }

        private void PrepareRawFileSimProcess(Injection injection, string actionExhaustType)
        {
            var fileName = injection.RawFileNameWithExtension;
            // The null-coalescing keeps Path.Combine from being given a null source folder, so the
            // emptiness check below decides instead.
            var simSourceFullFilePath = Path.Combine(injection.SimSourceLocation ?? string.Empty, fileName);
            var experimentFullFilePath = Path.Combine(injection.ExperimentPath, fileName);
            // Returns with nothing copied when no source location is set or the raw file is not
            // there. A real run's raw file is then left as it is.
            if (string.IsNullOrWhiteSpace(injection.SimSourceLocation) || !File.Exists(simSourceFullFilePath))
            {
                return;
            }

            try
            {
                if (actionExhaustType != "None" && File.Exists(simSourceFullFilePath))
                {
                    // A fixed 5-second pause before the overwriting copy, taken on the thread that
                    // called DoProcess.
                    Thread.Sleep(5000);
                    _logger.LogInformation("Copying rawfile from {0} to {1}",
                        simSourceFullFilePath, experimentFullFilePath);
                    File.Copy(simSourceFullFilePath, experimentFullFilePath, true);
                }
            }
            catch (Exception exception)
            {
                // On a failed copy, waits 30 s and then, while the target file still grows, waits
                // until its size holds for a second. It retries the copy once, and a second
                // failure is only logged.
                _logger?.LogError("DataProcessManager - Prepare Raw File Sim process error " + exception.Message);
                var initialExperimentRawFileSize = new FileInfo(experimentFullFilePath).Length;
                Thread.Sleep(30000);
                // Example: the target reads 10 MB before the 30 s pause and 12 MB after it, so the
                // loop stores 12 and sleeps 1 s. If it still reads 12 MB, the loop ends and the
                // copy is retried.
                while (new FileInfo(experimentFullFilePath).Length > initialExperimentRawFileSize)
                {
                    initialExperimentRawFileSize = new FileInfo(experimentFullFilePath).Length;
                    Thread.Sleep(1000);
                }

                try
                {
                    File.Copy(simSourceFullFilePath, experimentFullFilePath, true);
                }
                catch (Exception ex)
                {
                    _logger?.LogError("DataProcessManager - Prepare Raw File Sim process error " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns an unstarted Process whose working directory is the engine folder and whose
        /// arguments are ten quoted values. LaunchProcess fills in the executable later. If the
        /// experiment folder or the engine folder is missing, it raises ProcessComplete and returns
        /// null.
        /// </summary>
        private Process DoReduceProcess(Injection injection, string actionExhaustType)
        {
            _logger?.LogInformation("DataProcessManager - DoReduceProcess");

            // A non-negative ExclusionWindowSeconds is passed as an invariant-culture string, and
            // a negative one as an empty string. Append is always "0".
            var options = new ReducedProcessingOptions(injection, actionExhaustType);

            if (!Directory.Exists(options.ExperimentPath))
            {
                ProcessComplete?.Invoke(this, null);
                return null;
            }

            var reduceProcess = new Process();
            var rawFileName = options.RawFileName;
            var outputXml = options.OutputXml;
            var inputXml = options.InputXml;
            var experimentFolder = options.ExperimentPath;
            var append = options.Append;
            var actionExhaustTypeValue = options.ActionExhaustType;
            var exclusionWindowSeconds = options.ExclusionWindowSeconds;
            var automaticallyAddIsotopes = options.AutomaticallyAddIsotopes;
            var instrumentFamily = options.InstrumentFamily;
            var supportedModel = options.SupportedModel;

            _logger?.LogInformation("DataProcess Manager - RawFileName - " + rawFileName);
            _logger?.LogInformation("DataProcess Manager - OutputXmL - " + outputXml);
            _logger?.LogInformation("DataProcess Manager - InputXml - " + inputXml);
            _logger?.LogInformation("DataProcess Manager - ExperimentPath - " + experimentFolder);
            _logger?.LogInformation("DataProcess Manager - Append - " + append);
            _logger?.LogInformation("DataProcess Manager - ActionExhaustType - " + actionExhaustTypeValue);
            _logger?.LogInformation("DataProcess Manager - ExclusionWindowSeconds - " + exclusionWindowSeconds);
            _logger?.LogInformation("DataProcess Manager - AutomaticallyAddIsotopes - " + automaticallyAddIsotopes);
            _logger?.LogInformation("DataProcess Manager - InstrumentFamily - " + instrumentFamily);
            _logger?.LogInformation("DataProcess Manager - SupportedModel - " + supportedModel);

            var currentAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var externalEngineExecutePath = GetExternalEngineExecutePath(currentAssemblyFolder);

            if (string.IsNullOrWhiteSpace(externalEngineExecutePath) || !Directory.Exists(externalEngineExecutePath))
            {
                ProcessComplete?.Invoke(this, null);
                return null;
            }

            reduceProcess.StartInfo.WorkingDirectory = externalEngineExecutePath;
            // Only position tells the engine which value is which. The order is raw file, output
            // list, input list, experiment folder, append flag, exhaust type, exclusion window,
            // isotope flag, instrument family and model. An empty value still takes its slot as a
            // pair of quotes.
            reduceProcess.StartInfo.Arguments =
                "\"" + rawFileName + "\"" +
                " " + "\"" + outputXml + "\"" +
                " " + "\"" + inputXml + "\"" +
                " " + "\"" + experimentFolder + "\"" +
                " " + "\"" + append + "\"" +
                " " + "\"" + actionExhaustTypeValue + "\"" +
                " " + "\"" + exclusionWindowSeconds + "\"" +
                " " + "\"" + automaticallyAddIsotopes + "\"" +
                " " + "\"" + instrumentFamily + "\"" +
                " " + "\"" + supportedModel + "\"";

            _logger.LogInformation("Reduction Process - " + reduceProcess.StartInfo.Arguments);

            return reduceProcess;
        }

        /// <summary>
        /// Like DoReduceProcess, it returns an unstarted Process or null after raising
        /// ProcessComplete. The command line here has thirteen quoted values, ending with the Misc
        /// folder, the isotope flag, family, model, peak extension and the parameters JSON.
        /// </summary>
        private Process DoSingleProcess(Injection injection, ProcessingParameters processingParameters)
        {
            _logger?.LogInformation("DataProcessManager - DoSingleProcess");

            var options = new ProcessingOptions(injection);

            if (!Directory.Exists(options.ExperimentFolder))
            {
                ProcessComplete?.Invoke(this, null);
                return null;
            }

            var process = new Process();
            var rawFileName = options.RawFileName;
            var outputXml = options.OutputXml;
            var intensityFactor = options.IntensityFactor;
            var experimentFolder = options.ExperimentFolder;
            // The engine gets the mode as "1" or "0" rather than as a Boolean word.
            var inclusionMode = options.IsInclusionMode ? "1" : "0";
            var preferredIons = options.SelectedPreferredIons;
            var blockId = options.BlockId;
            var currentExecutePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var externalEngineExecutePath = GetExternalEngineExecutePath(currentExecutePath);

            if (string.IsNullOrWhiteSpace(externalEngineExecutePath) || !Directory.Exists(externalEngineExecutePath))
            {
                ProcessComplete?.Invoke(this, null);
                return null;
            }

            // The Misc folder sits beside the executing assembly, not inside the engine folder.
            // Its path is passed on without checking that it exists.
            var miscFilePath = Path.GetFullPath(Path.Combine(currentExecutePath, "Misc"));
            var automaticallyAddIsotopes = options.AutomaticallyAddIsotopes;
            var instrumentFamily = options.InstrumentFamily;
            var supportedModel = options.SupportedModel;
            var peakExtensionSeconds = options.PeakExtensionSeconds;
            // The JSON is escaped as a JavaScript string so that its own quotes become \" and it
            // fits inside one quoted argument. For example, {"A":1} is passed as {\"A\":1}. A null
            // processingParameters is serialized as null.
            var processingParametersJson = HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(processingParameters));

            _logger?.LogInformation("DataProcess Manager - RawFileName - " + rawFileName);
            _logger?.LogInformation("DataProcess Manager - OutputXML - " + outputXml);
            _logger?.LogInformation("DataProcess Manager - IntensityFactor - " + intensityFactor);
            _logger?.LogInformation("DataProcess Manager - ExperimentFolder - " + experimentFolder);
            _logger?.LogInformation("DataProcess Manager - IsInclusionMode - " + inclusionMode);
            _logger?.LogInformation("DataProcess Manager - SelectedPreferredIons - " + preferredIons);
            _logger?.LogInformation("DataProcess Manager - BlockID - " + blockId);
            _logger?.LogInformation("DataProcess Manager - Misc - " + miscFilePath);
            _logger?.LogInformation("DataProcess Manager - AutomaticallyAddIsotopes - " + automaticallyAddIsotopes);
            _logger?.LogInformation("DataProcess Manager - InstrumentFamily - " + instrumentFamily);
            _logger?.LogInformation("DataProcess Manager - SupportedModel - " + supportedModel);
            _logger?.LogInformation("DataProcess Manager - PeakExtensionSeconds - " + peakExtensionSeconds);
            _logger?.LogInformation("DataProcess Manager - ProcessingParameters - " + processingParametersJson);

            process.StartInfo.WorkingDirectory = externalEngineExecutePath;
            // The argument string starts with a space, and each value is wrapped in double quotes.
            // The order must match what the engine reads by position.
            process.StartInfo.Arguments = " " + "\"" + rawFileName + "\""
                                            + " " + "\"" + outputXml + "\""
                                            + " " + "\"" + intensityFactor + "\""
                                            + " " + "\"" + experimentFolder + "\""
                                            + " " + "\"" + inclusionMode + "\""
                                            + " " + "\"" + preferredIons + "\""
                                            + " " + "\"" + blockId + "\""
                                            + " " + "\"" + miscFilePath + "\""
                                            + " " + "\"" + automaticallyAddIsotopes + "\""
                                            + " " + "\"" + instrumentFamily + "\""
                                            + " " + "\"" + supportedModel + "\""
                                            + " " + "\"" + peakExtensionSeconds + "\""
                                            + " " + "\"" + processingParametersJson + "\"";

            _logger.LogInformation("Single Process - " + process.StartInfo.Arguments);

            return process;
        }

        [ExcludeFromCodeCoverage]
        private string GetExternalEngineExecutePath(string currentExecutePath)
        {
            if (!string.IsNullOrWhiteSpace(currentExecutePath) && Directory.Exists(currentExecutePath))
            {
                var engineExecutePath = Path.Combine(currentExecutePath, "External.DataProcess");

                if (!string.IsNullOrWhiteSpace(engineExecutePath) && Directory.Exists(engineExecutePath))
                {
                    return engineExecutePath;
                }

                _logger?.LogError("Data Process Manager - External.DataProcess folder not found");

                return string.Empty;
            }

            _logger?.LogError("Data Process Manager - current assembly folder not found");

            return string.Empty;
        }

        [ExcludeFromCodeCoverage]
        private void LaunchProcess(Process process, bool isPostActionSynchronous, bool useBelowNormalPriority = false)
        {
            process.StartInfo.CreateNoWindow = false;
            process.StartInfo.FileName = Path.Combine(process.StartInfo.WorkingDirectory, "Brimerel.Xcalibur.External.DataProcess.exe");
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            // Standard output is not redirected, so only standard error reaches _errorBuffer
            // through this handler.
            process.ErrorDataReceived += StdErrorDataHandler;

            process.Start();

            if (useBelowNormalPriority)
            {
                // PriorityClass can only be set on a process that is running, which is why this
                // comes after Start.
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }

            _logger?.LogInformation($"Process Info - priorityClass: {process.PriorityClass}");

            // Stored for DoTerminate, which looks up the process by name and id.
            _externalProcessName = process.ProcessName;
            _externalProcessId = process.Id;
            // Lines reach StdErrorDataHandler only after this call, and it must come after Start.
            process.BeginErrorReadLine();

            if (isPostActionSynchronous)
            {
                // The parameterless WaitForExit also waits for the asynchronous error reads to
                // reach end of stream, so _errorBuffer is complete before it is read below.
                process.WaitForExit();
                if (process.ExitCode != 0 &&
                    !_calledTerminate)
                {
                    // if termination was called that can cause a non-zero exit code ie. exit code: (-1)
                    var errorBufferString = _errorBuffer.ToString();
                    // Example: 350 characters of standard error become a 200-character message,
                    // while 120 characters pass unchanged.
                    errorBufferString = errorBufferString.Length <= 200
                        ? errorBufferString
                        : errorBufferString.Substring(0, 200);

                    // The exception reaches the caller of DoProcess, and ProcessComplete is not
                    // raised for this run.
                    throw new Exception(errorBufferString);
                }

                ProcessComplete?.Invoke(this, null);
            }
            else
            {
                // Exited fires only when EnableRaisingEvents is true, and ProcessExited then
                // handles both the failure case and completion.
                process.EnableRaisingEvents = true;
                process.Exited += ProcessExited;
            }
        }

        [ExcludeFromCodeCoverage]
        private void ProcessExited(object sender, EventArgs e)
        {
            // Runs on the event thread, where no caller of DoProcess can take an exception, so a
            // failure is logged and ProcessComplete is skipped. As on the synchronous path, a
            // non-zero exit caused by DoTerminate is no failure.
            if (((Process)sender).ExitCode != 0 &&
                !_calledTerminate)
            {
                var errorBufferString = _errorBuffer.ToString();
                errorBufferString = errorBufferString.Length <= 200
                    ? errorBufferString
                    : errorBufferString.Substring(0, 200);

                _logger?.LogError("DataProcessManager - process error - " + errorBufferString);
                return;
            }

            // Passes on the Process as sender along with the original arguments, whereas the other
            // raises pass this manager and null.
            ProcessComplete?.Invoke(sender, e);
        }

        [ExcludeFromCodeCoverage]
        private void StdErrorDataHandler(object sendingProcess,
            DataReceivedEventArgs errLine)
        {
            if (!string.IsNullOrWhiteSpace(errLine.Data))
            {
                _errorBuffer.AppendLine(errLine.Data);
            }
        }
    }
}
