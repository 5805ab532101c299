/*
 * Turns a window's process name and title into document info by matching tab-separated regex rules
 * read from a local and a common rules file. Rules load lazily on first use. Reading the local
 * path for the first time also starts a file watcher, and its change event drops the loaded rules
 * so the next call rereads both files. GetDocument runs under one lock: it checks a recent-file
 * cache, then tries the process's rules in order and returns the first that yields a non-empty
 * group name. An enabled jump-list retriever may swap the document name for a recent file path.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ClearBefore, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string commonRulesDir;
        private readonly string localRulesDir;

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentCache;

        /// <summary>
        /// Guards the rules, the cache and the watcher across GetDocument, Dispose and the
        /// watcher's change event.
        /// </summary>
        private readonly object lockObject = new object();

        private CustomTitleFileWatcher fileWatcher;

        private string localRulesFilePathField;
        private string localRulesFilePath
        {
            get
            {
                if (localRulesFilePathField == null)
                {
                    localRulesFilePathField = GetLocalRulesFilePath();
                    // Runs after the field is set, so the property read inside SetupWatcher
                    // returns the cached path instead of recursing. Because the path stays cached,
                    // later reloads never restart the watcher.
                    SetupWatcher();
                }
                return localRulesFilePathField;
            }
        }

        private string commonRulesFilePathField;
        private string commonRulesFilePath => commonRulesFilePathField ?? (commonRulesFilePathField = GetCommonRulesFilePath());

        private TitleRule[] rulesField;
        /// <summary>
        /// Local rules come first, so they are tried before common ones for the same process.
        /// TitleRule has no equality override, so Union compares by reference and drops nothing
        /// here.
        /// </summary>
        private TitleRule[] rules => rulesField ?? (rulesField = LoadRules(localRulesFilePath).Union(LoadRules(commonRulesFilePath)).ToArray());

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, "CustomTitles.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "CustomTitles.txt");
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (lockObject)
            {
                if (rules != null)
                {
                    // A cached result for this application skips rule matching entirely.
                    var documentInCache = recentCache.GetOrClearFromCache(application);
                    if (documentInCache != null)
                    {
                        return documentInCache;
                    }

                    // Process names match ignoring case. A rule that yields no group name falls
                    // through to the next rule.
                    foreach (var rule in rules.Where(rule => String.Equals(application.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroupName = "";
                        if (rule.TitleReplacement != null)
                        {
                            // With a replacement, the pattern is applied through Regex.Replace,
                            // and a title with no match skips the rule. For example, pattern
                            // "^(.*) - Editor$" with replacement "$1" turns "a.txt - Editor" into
                            // "a.txt".
                            if (!GetTitle(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out var newDocumentGroupName))
                                continue;
                            documentGroupName = newDocumentGroupName;
                        }
                        else
                        {
                            var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            // Regex must have a matching group - the first match is the group[1], group[0] is the whole string
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                // Takes the first capture group that is non-empty after trimming.
                                // For groups "" and " doc ", the name is "doc". If every group is
                                // blank, the name stays empty and the rule yields nothing.
                                for (int i = 1; i < match.Groups.Count; i++)
                                {
                                    documentGroupName = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentGroupName)) 
                                        break;
                                }
                            }
                        }

                        string documentName = "";
                        if (rule.NamePattern != null)
                        {
                            if (rule.NameReplacement != null)
                            {
                                // A name pattern that does not match skips the whole rule, even
                                // when the group name matched.
                                if (!GetTitle(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out var newDocumentName))
                                    continue;
                                documentName = newDocumentName;
                            }
                            else
                            {
                                var match = Regex.Match(application.WindowTitle, rule.NamePattern);
                                // Regex must have a matching group - the first match is the group[1], group[0] is the whole string
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < match.Groups.Count; i++)
                                    {
                                        documentName = match.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName)) 
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a name pattern, the document name repeats the group name.
                            documentName = documentGroupName;
                        }

                        if (!String.IsNullOrEmpty(documentGroupName))
                        {
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                // Requires ProcessId to have a value. Reading Value on a null id
                                // throws.
                                var (filePath, jumpListFileDetected) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);
                                var documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = filePath ?? documentName,
                                    DocumentType = "BaseTitleRegex"
                                };

                                // Results are cached only when the jump list detected a file. If
                                // the detected path could not be resolved, the result is returned
                                // uncached until the retry check reports the limit as exceeded.
                                if (jumpListFileDetected)
                                {
                                    if (filePath == null)
                                    {
                                        if (!recentCache.CheckJumpListFileRetryExceeded(true))
                                            return documentInfo;
                                    }

                                    recentCache.Cache(application, documentInfo);
                                }

                                return documentInfo;
                            }

                            {
                                // With the jump-list retriever disabled, every match is cached.
                                var document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = "BaseTitleRegex"
                                };

                                recentCache.Cache(application, document);

                                return document;
                            }
                        }
                    }
                }

                // Reached when no rule for the process yields a non-empty group name. Returns
                // null.
                return default;
            }
        }

        /// <summary>
        /// The evaluator counts matches while m.Result expands references such as $1 against each
        /// match. Every match is replaced, not only the first. With zero matches, title equals
        /// baseTitle unchanged and the method returns false.
        /// </summary>
        private bool GetTitle(string baseTitle, string regexTitle, string replacementString, out string title)
        {
            int count = 0;
            title = Regex.Replace(baseTitle, regexTitle, m =>
            {
                count++;
                return m.Result(replacementString);
            });
            return count > 0;
        }

        /// <summary>
        /// Only stops the watcher. Loaded rules stay usable, but later file edits are no longer
        /// noticed.
        /// </summary>
        public void Dispose()
        {
            lock (lockObject)
            {
                DisposeWatcher();
            }
        }

        /// <summary>
        /// Built from tab-separated columns: 0 process, 1 title pattern, 2 name pattern, 4 title
        /// replacement, 5 name replacement. Column 3 is not read.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; } = default!;
            public string TitlePattern { get; set; } = default!;
            public string? TitleReplacement { get; set; }
            public string? NamePattern { get; set; }
            public string? NameReplacement { get; set; }
        }

        /// <summary>
        /// Replaces any earlier watcher. A failure is logged and leaves no watcher, while rule
        /// loading carries on without reload on change.
        /// </summary>
        private void SetupWatcher()
        {
            try
            {
                DisposeWatcher();

                fileWatcher = new CustomTitleFileWatcher(localRulesFilePath);
                fileWatcher.Start();
                fileWatcher.Changed += FileWatcherOnChanged;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void DisposeWatcher()
        {
            if (fileWatcher != null)
            {
                fileWatcher.Stop();
                fileWatcher.Changed -= FileWatcherOnChanged;
                // Clearing the reference lets a later SetupWatcher start fresh.
                fileWatcher = null!;
            }
        }

        private void FileWatcherOnChanged(object sender, EventArgs e)
        {
            lock (lockObject)
            {
                // Only the rules are dropped. The cached paths stay, so the next rules access
                // rereads both files at the same locations.
                rulesField = null;
            }
        }

        /// <summary>
        /// A missing file leaves content empty and yields an empty array. Any read or parse
        /// exception is logged and also yields an empty array, so a bad file disables its rules
        /// rather than failing GetDocument.
        /// </summary>
        private static TitleRule[] LoadRules(string filePath)
        {
            try
            {
                string content = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        content = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                // Keeps lines that do not start with "#" and have their first tab after position
                // 0. This guarantees at least two fields, so index 1 exists. For example,
                // "editor\t(.*) - Ed" gives ProcessName "editor" and TitlePattern "(.*) - Ed".
                return content
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith("#") && x.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(x =>
                    {
                        var splittedRule = x.Split('\t');
                        return new TitleRule()
                        {
                            ProcessName = splittedRule[0].Trim(),
                            TitlePattern = splittedRule[1].Trim(),
                            NamePattern = GetRuleField(splittedRule, 2),
                            TitleReplacement = GetRuleField(splittedRule, 4),
                            NameReplacement = GetRuleField(splittedRule, 5)
                        };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return Array.Empty<TitleRule>();
            }
        }

        /// <summary>
        /// Returns null when the column is absent or blank after trimming. For ["a","b","  "],
        /// index 2 gives null, and index 5 also gives null. Callers treat null as "column not set".
        /// </summary>
        internal static string? GetRuleField(string[] array, int index)
        {
            if (array.Length <= index)
                return null;
            var value = array[index]?.Trim();
            if (value is { } && !string.IsNullOrEmpty(value))
                return value;
            return null;
        }
    }
}
