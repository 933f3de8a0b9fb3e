// Replacement for the uOSC Unity package (not available): the OSC server component. A UdpClient on
// 0.0.0.0:port is read on a background thread; decoded messages are queued and handed to
// onDataReceived on the main thread in Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace uOSC
{
    [Serializable]
    public class DataReceiveEvent : UnityEvent<Message> { }

    public class uOscServer : MonoBehaviour
    {
        public int port = 3333;
        public bool autoStart = true;
        public DataReceiveEvent onDataReceived = new DataReceiveEvent();

        public bool isRunning { get; private set; }

        readonly ConcurrentQueue<Message> _queue = new ConcurrentQueue<Message>();
        UdpClient _udp;
        Thread _thread;
        bool _started;

        // autoStart is honoured from Start on (and on later re-enables), so whoever adds the
        // component can turn it off before anything binds.
        void Start()
        {
            _started = true;
            if (autoStart) StartServer();
        }

        void OnEnable()
        {
            if (_started && autoStart) StartServer();
        }

        void OnDisable() => StopServer();

        void Update()
        {
            while (_queue.TryDequeue(out var message))
            {
                try
                {
                    onDataReceived.Invoke(message);
                }
                catch (Exception e)
                {
                    Debug.LogError("[uOSC] onDataReceived handler failed for " + message.address + ": " + e);
                }
            }
        }

        public void StartServer()
        {
            if (isRunning) return;
            UdpClient udp;
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
            catch (Exception e)
            {
                Debug.LogError("[uOSC] Could not open UDP port " + port + ": " + e.Message);
                return;
            }
            _udp = udp;
            _thread = new Thread(() => Receive(udp)) { IsBackground = true, Name = "uOSC receiver " + port };
            isRunning = true;
            _thread.Start();
        }

        public void StopServer()
        {
            if (!isRunning) return;
            isRunning = false;
            _udp.Close(); // unblocks Receive, which then ends the thread
            if (_thread != Thread.CurrentThread) _thread.Join(2000);
            _udp = null;
            _thread = null;
        }

        void Receive(UdpClient udp)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var messages = new List<Message>();
            while (true)
            {
                byte[] data;
                try
                {
                    data = udp.Receive(ref remote);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue; // an ICMP port-unreachable reported on the socket: keep listening
                }
                catch (Exception)
                {
                    return; // the socket was closed by StopServer
                }

                // Once stopped (or restarted on another socket) the loop ends: on Linux a closed
                // socket hands back empty reads before Receive throws.
                if (!isRunning || _udp != udp) return;
                if (data.Length == 0) continue; // an empty datagram is not a packet

                messages.Clear();
                try
                {
                    OscParser.Parse(data, 0, data.Length, messages);
                }
                catch (FormatException e)
                {
                    Debug.LogWarning("[uOSC] Dropped a malformed packet from " + remote + ": " + e.Message);
                    continue;
                }
                foreach (var m in messages) _queue.Enqueue(m);
            }
        }
    }
}
