/*
 * Gives each test a separate scene setup and tears it down again. It copies the repository's
 * Assets folder into a new temporary folder, makes that folder Application.dataPath, and resets
 * PlayerPrefs, BridaDorConfig and the screen to fixed values. It also subscribes to the console so
 * that Count can search what was logged. StartService runs a VoiceServer whose request log goes to
 * ServiceLog, and Dispose reverses the global changes and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BridaDor;
using BridaDorServer;
using UnityEngine;
using Xunit;

// The engine stand-in, BridaDorConfig and PlayerPrefs are process-wide, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaDor.Tests
{
    /// <summary>
    /// A fresh scene per test: its own Assets folder holding the project's view and demo clip,
    /// empty PlayerPrefs, no service configured, and the console's lines collected.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected const string Token = "test-token";
        protected readonly string AssetsPath;
        protected readonly ConcurrentQueue<(LogType type, string message)> Logs = new ConcurrentQueue<(LogType, string)>();
        protected readonly StringWriter ServiceLog = new StringWriter();
        private VoiceServer _service;

        protected SceneTest()
        {
            // Each instance gets its own GUID folder, and Dispose deletes that whole folder, not
            // just Assets.
            AssetsPath = Path.Combine(Path.GetTempPath(), "bridador-tests", Guid.NewGuid().ToString("N"), "Assets");
            var projectAssets = Path.Combine(FindRepository(), "Assets");
            foreach (var file in Directory.GetFiles(projectAssets, "*", SearchOption.AllDirectories))
            {
                // Paths relative to the project's Assets folder keep the directory structure in
                // the copy.
                Write(Path.GetRelativePath(projectAssets, file), File.ReadAllBytes(file));
            }
            Application.dataPath = AssetsPath;
            PlayerPrefs.DeleteAll();
            // These config values are static, so every test starts empty, and no service is
            // configured until StartService runs.
            BridaDorConfig.BaseUrl = "";
            BridaDorConfig.AppToken = "";
            BridaDorConfig.SigningSecret = "";
            BridaDorConfig.EnableDebugLogs = false;
            Screen.width = 1280;
            Screen.height = 720;
            Screen.dpi = 160f;
            Screen.safeArea = new Rect(0, 0, 1280, 720);
            Application.logMessageReceived += OnLog;
        }

        /// <summary>Starts the stand-in service on a free loopback port and points BridaDorConfig at it.</summary>
        protected void StartService(string secret = null)
        {
            // A second call, for example one with a secret, disposes the running service and
            // replaces it.
            _service?.Dispose();
            // Binding port 0 lets the system choose a free port, and the probe is stopped so that
            // VoiceServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _service = new VoiceServer(port, Token, secret, ServiceLog);
            _service.Start();
            BridaDorConfig.BaseUrl = $"http://127.0.0.1:{port}/";
            BridaDorConfig.AppToken = Token;
        }

        protected void Write(string relativePath, byte[] content)
        {
            var path = Path.Combine(AssetsPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        protected void Write(string relativePath, string content)
        {
            Write(relativePath, System.Text.Encoding.UTF8.GetBytes(content));
        }

        protected static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0 };

        protected int Count(LogType type, string part)
        {
            // Count matches on a substring, so each logged line counts once however often part
            // occurs in it.
            return Logs.Count(l => l.type == type && l.message.Contains(part));
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            Logs.Enqueue((type, message));
        }

        private static string FindRepository()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BridaDor.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // The log handler is detached here so that later tests' messages are not collected
            // into this instance's Logs.
            Host.Reset();
            Application.logMessageReceived -= OnLog;
            _service?.Dispose();
            Directory.Delete(Path.GetDirectoryName(AssetsPath), true);
        }
    }
}
