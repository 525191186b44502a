// Stand-in for the Reporter log viewer: keeps the log lines it receives and draws nothing.
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    public readonly List<string> Logs = new List<string>();

    public int DrawCount { get; private set; }

    public void AddLog(string line)
    {
        Logs.Add(line);
    }

    public void OnGUIDraw()
    {
        DrawCount++;
    }
}
