/*
 * Base for every world test: per test it creates a unique temporary data directory, captures Unity
 * log messages, and builds a fresh DungeonHostWorld. Dispose unsubscribes, resets the engine and
 * deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ELLEDEX.DungeonHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELLEDEX.Tests
{
    // Each test gets a fresh engine and the example's world (DungeonHostWorld), and sees what the game logs.
    public abstract class WorldTest : IDisposable
    {
        protected readonly DungeonHostWorld m_world;
        protected readonly List<string> m_liLogs = new List<string>();
        protected readonly List<string> m_liErrors = new List<string>();
        private readonly string m_strDataPath;

        protected WorldTest()
        {
            // The "N" format gives a dash-free 32-digit name, so each test's directory is
            // distinct.
            m_strDataPath = Path.Combine(Path.GetTempPath(), "elledex-tests", Guid.NewGuid().ToString("N"));
            // Subscribed before the world is created, so messages logged during creation are
            // captured too.
            Application.logMessageReceived += OnLogMessage;
            m_world = DungeonHostWorld.Create(m_strDataPath);
        }

        private void OnLogMessage(string _strCondition, string _strStackTrace, LogType _eType)
        {
            m_liLogs.Add(_strCondition);

            // Only error, exception and assert messages count as errors; these keep their stack
            // trace for diagnosis.
            if (_eType == LogType.Error || _eType == LogType.Exception || _eType == LogType.Assert)
            {
                m_liErrors.Add(_strCondition + "\n" + _strStackTrace);
            }
        }

        public void Dispose()
        {
            // Unsubscribed before the engine reset, so reset-time logs do not reach this disposed
            // test.
            Application.logMessageReceived -= OnLogMessage;
            EngineHost.Reset();

            if (Directory.Exists(m_strDataPath))
            {
                Directory.Delete(m_strDataPath, true);
            }
        }
    }
}
