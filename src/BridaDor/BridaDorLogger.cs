/*
 * Sends timestamped messages to the Unity console and, once SetLogFile has opened a file, also
 * appends each message to that file. Info, Warning and Error all go through Log, which shares the
 * single static writer with SetLogFile and Close. Info messages are dropped when
 * BridaDorConfig.EnableDebugLogs is false.
 */
using System;
using System.IO;
using UnityEngine;

namespace BridaDor
{
    public static class BridaDorLogger
    {
        /// <summary>
        /// Shared by SetLogFile, Log and Close; null means console-only logging.
        /// </summary>
        private static StreamWriter logWriter;

        public static void SetLogFile(string path)
        {
            // Closing first means a null or empty path just turns file logging off, and a new path
            // never leaves the old file open.
            Close();

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Opened in append mode with AutoFlush, so lines written before a crash are
                // already on disk.
                logWriter = new StreamWriter(path, true);
                logWriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[" + Timestamp() + "] [ERROR] Failed to set log file: " + ex.Message);
            }
        }

        private static string Timestamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        private static void Log(string level, string message)
        {
            if (level == "INFO")
            {
                // If reading the config throws, the exception is swallowed and the Info message is
                // still logged.
                try { if (!BridaDorConfig.EnableDebugLogs) return; } catch { }
            }

            string formatted = "[" + Timestamp() + "] [" + level + "] " + message;

            // Any level other than ERROR or WARN, including INFO, goes to Debug.Log.
            switch (level)
            {
                case "ERROR":
                    Debug.LogError(formatted);
                    break;
                case "WARN":
                    Debug.LogWarning(formatted);
                    break;
                default:
                    Debug.Log(formatted);
                    break;
            }

            if (logWriter != null)
            {
                try
                {
                    logWriter.WriteLine(formatted);
                }
                catch (Exception ex)
                {
                    // A failed file write is reported to the console only, and the writer stays
                    // set.
                    Debug.LogError("[" + Timestamp() + "] [ERROR] Failed writing log file: " + ex.Message);
                }
            }
        }

        public static void Info(string message)
        {
            Log("INFO", message);
        }

        public static void Warning(string message)
        {
            Log("WARN", message);
        }

        public static void Error(string message)
        {
            Log("ERROR", message);
        }

        public static void Close()
        {
            if (logWriter != null)
            {
                try
                {
                    logWriter.Flush();
                    logWriter.Close();
                }
                catch
                {
                    // Ignore exceptions during close.
                }
                finally
                {
                    // Cleared in finally so that later Log calls skip the file even if Flush or
                    // Close threw.
                    logWriter = null;
                }
            }
        }
    }
}
