/*
 * Runs actions on Unity's main thread. Any thread queues an action with Enqueue, and the surviving
 * instance drains the static, self-locked queue in Update on each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> _executionQueue = new Queue<Action>();
    private static UnityMainThreadDispatcher _instance;

    public static UnityMainThreadDispatcher Instance { get { return _instance; } }

    /// <summary>
    /// A second instance destroys its own object and keeps the first, and the kept object survives
    /// scene loads.
    /// </summary>
    void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        lock (_executionQueue)
        {
            while (_executionQueue.Count > 0)
            {
                // Actions run while the lock is held, so an action that calls Enqueue re-enters
                // the same lock and its new action runs in this same loop. Null actions are
                // skipped.
                _executionQueue.Dequeue()?.Invoke();
            }
        }
    }

    public static void Enqueue(Action action)
    {
        // Actions enqueued before any instance has woken are logged and dropped.
        if (_instance == null)
        {
            Debug.LogError("UnityMainThreadDispatcher is not initialized!");
            return;
        }

        lock (_executionQueue)
        {
            _executionQueue.Enqueue(action);
        }
    }
}
