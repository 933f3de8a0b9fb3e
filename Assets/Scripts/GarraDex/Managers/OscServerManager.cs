/*
 * Keeps a single persistent GameObject carrying this component and a uOSC server, and forwards
 * every received message, or one passed to Inject, to one callback. EnsureCreated returns the
 * instance, and Configure must then supply the callback, port and enabled flag, because the server
 * never starts on its own.
 */
using System;
using uOSC;
using UnityEngine;
using GarraDex.Api.Models;

namespace GarraDex.Managers
{
    public sealed class OscServerManager : MonoBehaviour
    {
        private static OscServerManager _instance;

        private uOscServer _server;
        private Action<string, object[]> _onMessage;

        /// <summary>
        /// Reuses a scene object with the same name if one exists and adds the component only when
        /// it is missing.
        /// </summary>
        public static OscServerManager EnsureCreated()
        {
            if (_instance != null)
            {
                return _instance;
            }

            var go = GameObject.Find("GarraDexOscServer") ?? new GameObject("GarraDexOscServer");
            DontDestroyOnLoad(go);
            _instance = go.GetComponent<OscServerManager>();
            if (_instance == null)
            {
                _instance = go.AddComponent<OscServerManager>();
            }

            return _instance;
        }

        /// <summary>
        /// Replaces any earlier callback. A port of zero or below becomes 9000, and other ports are
        /// clamped to 1..65535, so 70000 becomes 65535. A port change restarts a running server
        /// before the enabled flag starts or stops it.
        /// </summary>
        public void Configure(OscConfigDto config, Action<string, object[]> onMessage)
        {
            _onMessage = onMessage;
            EnsureServer();

            var desired = config ?? new OscConfigDto();
            var desiredPort = Mathf.Clamp(desired.port <= 0 ? 9000 : desired.port, 1, 65535);
            if (_server.port != desiredPort)
            {
                _server.port = desiredPort;
                if (_server.isRunning)
                {
                    _server.StopServer();
                    _server.StartServer();
                }
            }

            if (desired.enabled)
            {
                if (!_server.isRunning)
                {
                    _server.StartServer();
                }
            }
            else if (_server.isRunning)
            {
                _server.StopServer();
            }
        }

        /// <summary>
        /// Feeds a message through the same callback as network input without using the server;
        /// whitespace paths are dropped and null values become an empty array.
        /// </summary>
        public void Inject(string path, object[] values)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            _onMessage?.Invoke(path, values ?? Array.Empty<object>());
        }

        private void Awake()
        {
            // A second copy destroys its own GameObject so that only the first instance stays.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            EnsureServer();
        }

        private void OnDestroy()
        {
            if (_server != null)
            {
                // Detaching the listener stops callbacks into this component after it is
                // destroyed.
                _server.onDataReceived.RemoveListener(OnOscDataReceived);
                if (_server.isRunning)
                {
                    _server.StopServer();
                }
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void EnsureServer()
        {
            if (_server != null)
            {
                return;
            }

            _server = gameObject.GetComponent<uOscServer>();
            if (_server == null)
            {
                _server = gameObject.AddComponent<uOscServer>();
            }

            // autoStart is turned off so that only Configure decides when the server runs.
            _server.autoStart = false;
            _server.onDataReceived.AddListener(OnOscDataReceived);
        }

        private void OnOscDataReceived(Message message)
        {
            _onMessage?.Invoke(message.address, message.values ?? Array.Empty<object>());
        }
    }
}
