/*
 * Keeps one autosaved project as indented JSON in ProjectAutosave/project.json under a root
 * folder. Initialize creates the single instance, and Instance throws until it has; a blank root
 * leaves the instance uncreated. Load, save and clear each take the same lock, so calls from
 * different threads don't interleave on the file.
 */
using System;
using System.IO;
using GarraDex.Api.Models;
using Newtonsoft.Json;

public sealed class ProjectAutosaveStore
{
    private static ProjectAutosaveStore _instance;

    public static ProjectAutosaveStore Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("ProjectAutosaveStore is not initialized. Call ProjectAutosaveStore.Initialize first.");
            }

            return _instance;
        }
    }

    /// <summary>
    /// Once an instance exists, later calls are ignored, even with a different root path.
    /// </summary>
    public static void Initialize(string rootPath)
    {
        if (_instance != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return;
        }

        _instance = new ProjectAutosaveStore(rootPath);
    }

    private readonly string _filePath;
    private readonly object _lock = new object();

    private ProjectAutosaveStore(string rootPath)
    {
        string autosaveRoot = Path.Combine(rootPath, "ProjectAutosave");
        Directory.CreateDirectory(autosaveRoot);
        _filePath = Path.Combine(autosaveRoot, "project.json");
    }

    /// <summary>
    /// Returns false with a null project when the file is absent, unreadable, not valid JSON or
    /// holds JSON null. Errors are swallowed, not thrown.
    /// </summary>
    public bool TryLoad(out ProjectDto project)
    {
        lock (_lock)
        {
            project = null;
            if (!File.Exists(_filePath))
            {
                return false;
            }

            try
            {
                string raw = File.ReadAllText(_filePath);
                project = JsonConvert.DeserializeObject<ProjectDto>(raw);
                return project != null;
            }
            catch
            {
                project = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Overwrites the whole file on each call. A failure returns false with the exception message
    /// instead of throwing.
    /// </summary>
    public bool TrySave(ProjectDto project, out string error)
    {
        lock (_lock)
        {
            if (project == null)
            {
                error = "Project payload is empty.";
                return false;
            }

            try
            {
                string raw = JsonConvert.SerializeObject(project, Formatting.Indented);
                File.WriteAllText(_filePath, raw);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// A missing file is skipped, so Clear can be called more than once.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
    }
}
