using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Serilog;

namespace JalveVel.RTD
{
    /// <summary>
    /// Client of thinkorswim's RTD server (ProgID "Tos.RTD", a COM server the thinkorswim desktop registers),
    /// driven through IRtdServer the way Excel drives it: one topic per (topic name, symbol), values refreshed
    /// when the server calls UpdateNotify. Where the ProgID can't be resolved (thinkorswim not installed, or
    /// no COM at all) the service reports it is not available and is never started.
    /// </summary>
    public sealed class TosRtdService : IRTDUpdateEvent
    {
        private const string ProgId = "Tos.RTD";

        public static TosRtdService Instance { get; } = new TosRtdService();

        private readonly object _lock = new object();
        private readonly Dictionary<string, int> _topicIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private IRtdServer _server;

        private TosRtdService()
        {
        }

        /// <summary>Raised after the server has delivered new topic values.</summary>
        public event EventHandler DataUpdated;

        public int HeartbeatInterval { get; set; } = 15000;

        /// <summary>True when the thinkorswim RTD server is registered on this machine.</summary>
        public bool IsTosRTDAvailable => ServerType() != null;

        /// <summary>True when the server is running, without starting it.</summary>
        public bool IsConnectedPassive => _server != null;

        private static Type ServerType()
        {
            try
            {
                return Type.GetTypeFromProgID(ProgId, false);
            }
            catch (Exception ex)
            {
                Log.Debug("TosRtdService: {ProgId} can't be resolved here ({Message})", ProgId, ex.Message);
                return null;
            }
        }

        /// <summary>The latest value of a topic (e.g. "LAST") for a symbol; the first call subscribes it. Null when unavailable.</summary>
        public object GetData(string symbol, string dataName)
        {
            lock (_lock)
            {
                string key = dataName + "|" + symbol;
                if (_topicIds.TryGetValue(key, out int topicId))
                {
                    return _values.TryGetValue(topicId, out object value) ? value : null;
                }

                if (!EnsureServer())
                {
                    return null;
                }

                topicId = _topicIds.Count + 1;
                Array strings = new object[] { dataName, symbol };
                bool newValues = true;
                try
                {
                    object initial = _server.ConnectData(topicId, ref strings, ref newValues);
                    _topicIds[key] = topicId;
                    _values[topicId] = initial;
                    return initial;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "TosRtdService: subscribing {Topic} for {Symbol} failed", dataName, symbol);
                    return null;
                }
            }
        }

        public Task<object> GetDataAsync(string symbol, string dataName) => Task.Run(() => GetData(symbol, dataName));

        private bool EnsureServer()
        {
            if (_server != null)
            {
                return true;
            }

            Type type = ServerType();
            if (type == null)
            {
                return false;
            }

            try
            {
                _server = (IRtdServer)Activator.CreateInstance(type);
                if (_server.ServerStart(this) > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "TosRtdService: starting the thinkorswim RTD server failed");
            }

            _server = null;
            return false;
        }

        /// <summary>Disconnects every topic and terminates the server; the next GetData starts it again.</summary>
        public void StopServer()
        {
            lock (_lock)
            {
                if (_server == null)
                {
                    return;
                }

                try
                {
                    foreach (int topicId in _topicIds.Values)
                    {
                        _server.DisconnectData(topicId);
                    }

                    _server.ServerTerminate();
                }
                catch (Exception ex)
                {
                    Log.Debug("TosRtdService: stopping the server failed ({Message})", ex.Message);
                }

                _server = null;
                _topicIds.Clear();
                _values.Clear();
            }
        }

        /// <summary>The server has new values: fetch them (rows are topic ids and values) and tell listeners.</summary>
        public void UpdateNotify()
        {
            lock (_lock)
            {
                if (_server == null)
                {
                    return;
                }

                int count = 0;
                Array data = _server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    _values[Convert.ToInt32(data.GetValue(0, i))] = data.GetValue(1, i);
                }
            }

            DataUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect() => StopServer();
    }
}
