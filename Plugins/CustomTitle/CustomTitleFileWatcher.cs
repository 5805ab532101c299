/*
 * Raises Changed when the file at the given path is created, deleted, changed or renamed, or when
 * its parent directory is renamed so the file moves away or into place. Start builds two watchers
 * rooted at the grandparent directory: one filtered by file name, one for directory renames. Start
 * first calls Stop, so calling it again rebuilds both watchers.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher(string path)
{
    #region Public

    public void Start()
    {
        lock (_lock)
        {
            // Monitor locks are reentrant, so calling Stop while holding _lock does not deadlock.
            Stop();

            try
            {
                // Matches the file name in every subdirectory of the grandparent, so
                // HandleFileEvent compares full paths.
                _file = new FileSystemWatcher(_directoryRootPath, _filename)
                {
                    EnableRaisingEvents = true
                };

                _file.Created += HandleFileEvent;
                _file.Deleted += HandleFileEvent;
                _file.Changed += HandleFileEvent;
                _file.Renamed += HandleFileEvent;
                _file.IncludeSubdirectories = true;

                _directory = new FileSystemWatcher(_directoryRootPath)
                {
                    EnableRaisingEvents = true
                };

                _directory.Renamed += HandleDirectoryEvent;
                _directory.IncludeSubdirectories = true;
            }
            catch (Exception exception)
            {
                // If the grandparent directory is missing, the error is only logged, and any
                // watcher already created stays.
                ApplicationLog.WriteError(exception);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_file != null)
            {
                _file.EnableRaisingEvents = false;
                _file.Created -= HandleFileEvent;
                _file.Deleted -= HandleFileEvent;
                _file.Changed -= HandleFileEvent;
                _file.Renamed -= HandleFileEvent;
                _file.Dispose();
                _file = null;
            }

            if (_directory != null)
            {
                _directory.EnableRaisingEvents = false;
                _directory.Renamed -= HandleDirectoryEvent;
                _directory.Dispose();
                _directory = null;
            }
        }
    }

    #endregion

    #region Events

    public event EventHandler Changed
    {
        add
        {
            EventHandler initial;
            EventHandler comparand;
            // Lock-free subscribe: combines into a snapshot and retries if another thread replaced
            // _changed meanwhile.
            do
            {
                initial    = _changed;
                comparand  = initial;
                comparand += value;
            } while (initial != Interlocked.CompareExchange(ref _changed, comparand, initial));
        }
        remove
        {
            EventHandler initial;
            EventHandler comparand;
            do
            {
                initial    = _changed;
                comparand  = initial;
                comparand -= value;
            } while (initial != Interlocked.CompareExchange(ref _changed, comparand, initial));
        }
    }

    #endregion

    #region Private

    private void HandleFileEvent(object sender, FileSystemEventArgs e)
    {
        lock (_lock)
        {
            // The _file check drops events that arrive after Stop.
            if (_file != null
             && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                HandleChange();
            }
        }
    }

    private void HandleDirectoryEvent(object sender, RenamedEventArgs e)
    {
        // The parent directory was renamed away while holding the file.
        if (string.Compare(e.OldFullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 &&
            File.Exists(Path.Combine(e.FullPath, _filename))
        )
        {
            HandleChange();
        }
        else if (string.Compare(e.FullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 &&
                 File.Exists(Path.Combine(e.FullPath, _filename))
                 ||
                 string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
        {
            HandleChange();
        }
    }

    private void HandleChange()
    {
        // When called from HandleFileEvent, subscribers run while _lock is held.
        _changed.Invoke(this, EventArgs.Empty);
    }

    private readonly object           _lock           = new object();
    /// <summary>
    /// Starts as a no-op delegate, so Invoke has a target before anyone subscribes.
    /// </summary>
    private          EventHandler     _changed        = (_, _) => { };
    private          FileSystemWatcher _file;
    private          FileSystemWatcher _directory;
    private readonly string           _path           = path;
    private readonly string           _filename       = Path.GetFileName(path);
    private readonly string           _directoryPath  = Path.GetDirectoryName(path);
    /// <summary>
    /// For C:\Data\Sub\title.txt, _directoryPath is C:\Data\Sub and _directoryRootPath is C:\Data.
    /// </summary>
    private readonly string           _directoryRootPath = Path.GetDirectoryName(Path.GetDirectoryName(path));

    #endregion
}
