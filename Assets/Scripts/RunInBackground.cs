/*
 * Keeps the application running without focus once this component awakes.
 */
using UnityEngine;

public class RunInBackground : MonoBehaviour
{
    private void Awake()
    {
        Application.runInBackground = true;
    }
}
