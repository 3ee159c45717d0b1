/*
 * Runs file conversion and recognition in separate helper executables and collects their answers
 * from the helpers' redirected output. Each run writes the settings to an XML file, clears the
 * shared results list, starts the helper, reads stdout and stderr asynchronously and waits for it
 * to exit. The stdout handler turns prefixed lines into either the results list or progress
 * reports, and every stderr line becomes an error report. Only the HTML body conversion has a time
 * limit; on expiry it kills the helper tree, removes any partial PDF and throws. All three runs
 * share one results field, so calls on one instance must run one at a time.
 */
using CEActFileConverter.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CEImport
{
    public class ProcessInitializer
    {
        #region Fields
        /// <summary>
        /// Used only by ConvertHtmlBody; ConvertFile and RecognizeFile wait without a limit.
        /// </summary>
        private static readonly TimeSpan HtmlBodyConversionTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Reported in whole seconds in the termination message, so 5000 ms shows as 5.
        /// </summary>
        private const int ProcessTerminationWaitMilliseconds = 5000;

        /// <summary>
        /// Receives every progress message raised by the two stream handlers while a helper runs.
        /// </summary>
        private IProgress<ProgressMessage> progress;

        /// <summary>
        /// Passed to the body converter as an argument and attached to every progress message;
        /// ConvertFile and RecognizeFile instead pass their own processId parameter to the helper.
        /// </summary>
        private int processId;

        /// <summary>
        /// Each call starts with a new empty list and each RESULT line replaces it entirely, so
        /// the last RESULT line printed by this call's helper wins.
        /// </summary>
        private List<string> results = new List<string>();
        #endregion

        #region Installation & Setup Actions
        public ProcessInitializer(IProgress<ProgressMessage> progress, int processId)
        {
            this.progress = progress;
            this.processId = processId;
        }

        /// <summary>
        /// Passing the location through a Uri and then unescaping it undoes escapes such as %20 for
        /// spaces before the directory part is taken.
        /// </summary>
        public string GetAssemblyDirectory()
        {
            UriBuilder uri = new UriBuilder(new Uri(Assembly.GetExecutingAssembly().Location));
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
        #endregion

        #region Conversion Process Actions
        /// <summary>
        /// Returns only the first pipe-separated field of the last RESULT line; a null settings
        /// argument is replaced by default settings.
        /// </summary>
        public string ConvertHtmlBody(string srcFile, string bodyFileName, ConvertSettings? settings, bool bBodyWithHeader)
        {
            settings ??= new ConvertSettings();
            settings.LoadProfilesToObject();

            // A new Guid for each call gives every call its own settings file in the temp folder.
            string settingsPath = Path.Combine(
                Path.GetTempPath(),
                Guid.NewGuid().ToString() + ".ConvertSettings.xml");

            ObjectXmlSerializer.SerializeObjectToFile(settings, settingsPath);
            results = new List<string>();

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "CEActFileConverterExe.exe";
                    // The bool is written as True or False, and paths are quoted so spaces
                    // survive.
                    process.StartInfo.Arguments = string.Format(
                        "\"{0}\" \"{1}\" {2} {3} \"{4}\"",
                        srcFile,
                        bodyFileName,
                        bBodyWithHeader,
                        processId,
                        settingsPath);
                    // Only this helper gets the assembly directory as its working directory.
                    process.StartInfo.WorkingDirectory = GetAssemblyDirectory();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);

                    try
                    {
                        process.Start();
                        // Both streams are read before waiting, so the helper cannot block on a
                        // full pipe.
                        process.BeginErrorReadLine();
                        process.BeginOutputReadLine();

                        if (!process.WaitForExit((int)HtmlBodyConversionTimeout.TotalMilliseconds))
                        {
                            // Kills the helper before the partial output is deleted and the
                            // exception is thrown, so the activity does not hang.
                            string terminationError = TerminateProcess(process);
                            DeletePartialBodyOutput(bodyFileName);

                            string timeoutMessage =
                                $"Email body conversion exceeded the timeout of {HtmlBodyConversionTimeout.TotalMinutes:0} minutes.";

                            if (string.IsNullOrEmpty(terminationError))
                            {
                                timeoutMessage += " The converter process was terminated to prevent the activity from hanging indefinitely.";
                            }
                            else
                            {
                                timeoutMessage += " Terminating the converter process failed: " + terminationError;
                            }

                            throw new CEActFileConverter.ConversionException(timeoutMessage, srcFile);
                        }

                        // After the timed wait succeeds, this parameterless wait also waits for
                        // the redirected streams to reach end of file, so every RESULT line has
                        // been handled before results is read.
                        process.WaitForExit();
                    }
                    finally
                    {
                        // A new delegate for the same method and instance compares equal, so this
                        // removes the handler added above.
                        process.OutputDataReceived -= new DataReceivedEventHandler(process_OutputDataReceived);
                        process.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                    }
                }

                // No RESULT line was printed, for example when the helper failed and wrote only
                // ERR or stderr lines.
                if (!results.Any())
                {
                    throw new CEActFileConverter.ConversionException("Error converting body in separate process. No result was returned.", "");
                }

                return results[0];
            }
            finally
            {
                // Runs on success and on any exception, including the timeout, so the temp
                // settings file is not left behind.
                if (File.Exists(settingsPath))
                {
                    File.Delete(settingsPath);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the helper is gone or was stopped in time, and otherwise an
        /// error text for the timeout message.
        /// </summary>
        private static string TerminateProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Stops any child processes of the helper as well.
                    process.Kill(entireProcessTree: true);

                    if (!process.WaitForExit(ProcessTerminationWaitMilliseconds))
                    {
                        return string.Format(
                            "The converter process did not exit within {0} seconds after termination was requested.",
                            ProcessTerminationWaitMilliseconds / 1000);
                    }
                }

                return "";
            }
            catch (InvalidOperationException)
            {
                return "";
            }
            catch (Win32Exception exception)
            {
                return exception.Message;
            }
            catch (NotSupportedException exception)
            {
                return exception.Message;
            }
        }

        private static void DeletePartialBodyOutput(string bodyFileName)
        {
            // A body path "body.htm" gives "body.pdf", which is the file removed.
            string partialOutputPath = Path.ChangeExtension(bodyFileName, ".pdf");

            try
            {
                if (File.Exists(partialOutputPath))
                {
                    File.Delete(partialOutputPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Returns the whole last RESULT list, which is empty if no RESULT line came; the settings
        /// file is written next to the source as srcFile + ".xml" and is not deleted here.
        /// </summary>
        public List<string> ConvertFile(string srcFile, ConvertSettings settings, IMessageSender ims, int processId)
        {
            settings.LoadProfilesToObject();
            ObjectXmlSerializer.SerializeObjectToFile<ConvertSettings>(settings, srcFile + ".xml");
            results = new List<string>();
            using Process process = new Process()
            {
                StartInfo =
                {
                    FileName = "CEActFileConverterExe.exe",
                    Arguments = string.Format("\"{0}\" \"{1}\" {2}", srcFile, srcFile + ".xml", processId),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            process.WaitForExit();
            process.OutputDataReceived -= new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
            return results;
        }

        /// <summary>
        /// Like ConvertFile, but runs the recognition helper and passes the action as its integer
        /// value in the fourth argument.
        /// </summary>
        public List<string> RecognizeFile(string srcFile, string outFile, int processId, CEActRecognition.Settings.OcrSettings settings, CEActRecognition.Actions action)
        {
            settings.LoadProfilesToObject();
            ObjectXmlSerializer.SerializeObjectToFile<CEActRecognition.Settings.OcrSettings>(settings, srcFile + ".xml");
            results = new List<string>();
            using Process process = new Process()
            {
                StartInfo = { FileName = "CEActRecognitionExe.exe", Arguments = string.Format("\"{0}\" \"{1}\" {2} {3}", srcFile, srcFile + ".xml", processId, (int)action) }
            };
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);

            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            process.WaitForExit();
            process.OutputDataReceived -= new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
            return results;
        }

        /// <summary>
        /// Each prefix is tested on its own and lines with no known prefix are ignored. Replace
        /// removes every occurrence, not just the prefix, so "MSG:a MSG:b" is reported as "a b".
        /// </summary>
        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                if (e.Data.StartsWith("RESULT:"))
                {
                    // "RESULT:a.pdf|b.pdf" replaces results with ["a.pdf", "b.pdf"].
                    results = e.Data.Replace("RESULT:", "").Split('|').ToList();
                }
                if (e.Data.StartsWith("ERR:"))
                {
                    // Reported as a failure carrying a ConversionException built from the same
                    // text.
                    progress.Report(new ProgressMessage(e.Data.Replace("ERR:", ""), new CEActFileConverter.ConversionException(e.Data.Replace("ERR:", ""), ""), false, processId));
                }
                if (e.Data.StartsWith("BLOCK:"))
                {
                    // Reported as a Cancel progress message.
                    progress.Report(new ProgressMessage(e.Data.Replace("BLOCK:", ""), processId, ProgressTypes.Cancel));
                }
                if (e.Data.StartsWith("MSG:"))
                {
                    progress.Report(new ProgressMessage(e.Data.Replace("MSG:", ""), processId));
                }
            }
        }

        /// <summary>
        /// Every non-empty stderr line is reported as a failure, whatever its content.
        /// </summary>
        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                progress.Report(new ProgressMessage(e.Data, new CEActFileConverter.ConversionException(e.Data, ""), false, processId));
            }
        }
        #endregion
    }
}
