/*
 * Reads appointments from a running or newly started Outlook through late-bound COM calls and
 * turns them into plugin activities and groups, and lists calendar folders for selection.
 * GetEvents attaches to Outlook and builds category groups. Then, for each requested calendar, it
 * restricts the items to the from–to window, walks them with GetFirst/GetNext, and clips or
 * stretches each kept item to that window. Every COM member is reached through GetProperty, which
 * calls InvokeMember by name. GetAllCalendarFolders starts Outlook and hands the root folders to
 * AddSubFolders, which recurses and collects calendar folders with slash-joined path names. COM
 * objects are released with ReleaseComObject as each one is finished.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using System.Reflection;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using System.IO;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Calls any property or method by name through reflection's InvokeMember, so the Outlook
        /// object model is used without its interop types; bindingFlags chooses get-property or
        /// invoke-method, and args are passed through as given.
        /// </summary>
        private static object GetProperty(object o, string member, BindingFlags bindingFlags, params object[] args)
        {
            return o.GetType().InvokeMember(member, bindingFlags, null, o, args);
        }

        /// <summary>
        /// Returns one activity per kept appointment across all given calendars. from and to bound
        /// both the Outlook query and the returned times, getNewGroup and getNewActivity create the
        /// objects handed back, and dayStartShift is used only to decide which all-day events are
        /// kept.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApp = null;
            try
            {
                try
                {
                    try
                    {
                        // First tries to attach to an Outlook instance that is already running.
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException e)
                    {
                        // Only a FileNotFoundException whose message contains "unknown ProgID" is
                        // logged and retried once; any other is rethrown. A COMException from the
                        // retry falls through to the outer handler.
                        if (!e.Message.Contains("unknown ProgID"))
                            throw;

                        ApplicationLog.WriteError(e);
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);

                    // When no running instance can be obtained, a new Outlook instance is created
                    // from the ProgID.
                    outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }


                // The session object is used later to open calendars by id, while the MAPI
                // namespace below serves categories and the default calendar.
                object mapi = GetProperty(outlookApp, "Session", BindingFlags.GetProperty);

                List<Activity> retList = new List<Activity>();

                OutlookGroups groups = new OutlookGroups();

                object mapiNamespace = GetProperty(outlookApp, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                try
                {
                    // Builds one group per Outlook category, keyed by its display name, so
                    // appointments can be grouped by category. A COMException here only leaves the
                    // category list empty or partial.
                    object oCategories = GetProperty(mapiNamespace, "Categories", BindingFlags.GetProperty);
                    foreach (object category in (System.Collections.IEnumerable)oCategories)
                    {
                        Group gr = getNewGroup();
                        gr.DisplayName = GetProperty(category, "DisplayName", BindingFlags.GetProperty).ToString();
                        gr.DisplayKey = gr.DisplayName;
                        // MapOutlookColorToColor accepts only 0 to 25; any other value throws
                        // ArgumentOutOfRangeException, which the COMException handler below does
                        // not catch, so it ends the whole import.
                        gr.Color = OutlookGroups.MapOutlookColorToColor((int)GetProperty(category, "BrowserFolderColor", BindingFlags.GetProperty));
                        gr.SourceId = gr.DisplayName;

                        groups.Add(gr);
                    }
                    Marshal.ReleaseComObject(oCategories);

                }
                catch (COMException)
                {
                }

                // Overlap filter: an item is kept when it starts no later than to and ends no
                // earlier than from. Dates are formatted with the current culture's "G" pattern,
                // so the query text follows that culture.
                string restriction = "[Start] <= '" + to.ToString("G") + "' AND [End] >= '" + from.ToString("G") + "'";

                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    object oFolder;
                    // A null id selects the default calendar folder; any other id is opened as an
                    // entry id through the session.
                    if (outlookCalendar.OutlookCalendarId == null)//main calendar
                        oFolder = GetProperty(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, (int)OlDefaultFolders.olFolderCalendar);
                    else
                        oFolder = GetProperty(mapi, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

                    object oItems = GetProperty(oFolder, "Items", BindingFlags.InvokeMethod);

                    // Sorts the items by start time, ascending, before the restriction is applied.
                    GetProperty(oItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    GetProperty(oItems, StringTable.GetString(27470), (BindingFlags)ConstantTable.GetInt(77), true);

                    Group group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;
                    group.SourceId = outlookCalendar.OutlookCalendarId;

                    // Makes this calendar's group the fallback for items whose category is missing
                    // or unknown; it replaces the previous calendar's default in the shared list.
                    groups.SetDefaultGroup(group);

                    object oItemsFilteredByDate = GetProperty(oItems, "Restrict", BindingFlags.InvokeMethod, restriction);
                    object oItemFilteredByDate = GetProperty(oItemsFilteredByDate, "GetFirst", BindingFlags.InvokeMethod);
                    Dictionary<string, Group> createdGroup = new Dictionary<string, Group>();
                    // GetNext returns null after the last item, which ends the loop.
                    while (oItemFilteredByDate != null)
                    {
                        var start = (DateTime)GetProperty(oItemFilteredByDate, "Start", BindingFlags.GetProperty);
                        var end = (DateTime)GetProperty(oItemFilteredByDate, "End", BindingFlags.GetProperty);

                        bool allDayEvent = (bool)GetProperty(oItemFilteredByDate, "AllDayEvent", BindingFlags.GetProperty);
                        // Timed items are kept when they overlap the window and have positive
                        // length. All-day items are kept only when their start, converted with
                        // FromUnshiftedDateTime, falls on or before the start date of from under
                        // dayStartShift.
                        if ((!allDayEvent && start <= to &&
                          end >= from && start < end) || 
                          (allDayEvent && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            string activityName = GetProperty(oItemFilteredByDate, "Subject", BindingFlags.GetProperty).ToString();

                            string body = GetProperty(oItemFilteredByDate, "Body", BindingFlags.GetProperty).ToString();
                            string nameSuffix = GetProperty(oItemFilteredByDate, StringTable.GetString(27248), BindingFlags.GetProperty).ToString();
                            string itemId = GetProperty(oItemFilteredByDate, StringTable.GetString(27640), BindingFlags.GetProperty).ToString();
                            string location = GetProperty(oItemFilteredByDate, "Location", BindingFlags.GetProperty).ToString();

                            var res = getNewActivity();
                            res.SourceId = itemId;
                            // A non-empty suffix is added in brackets; for example, subject
                            // "Review" with suffix "Team" gives "Review (Team)".
                            res.DisplayName = activityName + (!string.IsNullOrEmpty(nameSuffix) ? " (" + nameSuffix + ")" : "");

                            string categories = GetProperty(oItemFilteredByDate, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                                res.Group = groups.GetGroup(categories);
                            else
                            {
                                string groupName = activityName;
                                // Without categories, each distinct subject gets its own group,
                                // matched case-insensitively through the lower-cased key. So
                                // "Standup" and "standup" share one group, named after whichever
                                // came first. The dictionary is rebuilt for each calendar, so the
                                // same subject in two calendars yields two group objects.
                                if (!createdGroup.ContainsKey(groupName.ToLower()))
                                {
                                    Group group2 = getNewGroup();
                                    group2.DisplayName = groupName;
                                    group2.DisplayKey = group2.DisplayName;
                                    group2.Color = RandomColorGenerator.GetRandomColor(groupName);
                                    group2.SourceId = groupName;
                                    createdGroup.Add(groupName.ToLower(), group2);
                                }
                                res.Group = createdGroup[groupName.ToLower()];
                            }

                            // Joins body and location. Both present give "Description: " + body, a
                            // newline, then the location; only a body gives "Description: " +
                            // body; only a location gives the location alone; neither gives an
                            // empty string.
                            string description = string.IsNullOrEmpty(body) &&
                                              string.IsNullOrEmpty(location) ? "" :
                                              !string.IsNullOrEmpty(body) &&
                                              !string.IsNullOrEmpty(location) ?
                                              "Description: " + body + Environment.NewLine +
                                              location :
                                              !string.IsNullOrEmpty(body) ?
                                              "Description: " + body :
                                              location;

                            res.TooltipDescription = description;

                            res.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(res.DisplayName, description);
                            res.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(res.DisplayName, description);

                            // All-day items cover the whole requested window and are marked
                            // inactive.
                            if (allDayEvent)
                            {
                                res.StartTime = from;
                                res.EndTime = to;
                                res.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the window; for example, an
                                // 08:00–10:00 item with a 09:00–17:00 window becomes 09:00–10:00.
                                res.StartTime = from > start ? from : start;
                                res.EndTime = to < end ? to : end;
                            }

                            retList.Add(res);
                        }

                        // Each item is released before the next one is fetched, so only one
                        // appointment COM object is held at a time.
                        Marshal.ReleaseComObject(oItemFilteredByDate);
                        oItemFilteredByDate = GetProperty(oItemsFilteredByDate, "GetNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(oItemsFilteredByDate);
                    Marshal.ReleaseComObject(oItems);
                    Marshal.ReleaseComObject(oFolder);
                }

                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(mapi);

                return retList.ToArray();
            }
            finally
            {
                // The Outlook application object is released even when an exception leaves the
                // method.
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Lists calendar folders from all stores. Unlike GetEvents, it always creates an instance
        /// rather than attaching to a running one, and it throws InvalidOperationException when the
        /// Outlook ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApp = null;

            try
            {
                Type type = Type.GetTypeFromProgID("Outlook.Application");
                if (type == null)
                    throw new InvalidOperationException("Outlook is not installed.");

                outlookApp = Activator.CreateInstance(type);

                object mapiNamespace = GetProperty(outlookApp, StringTable.GetString(28083), BindingFlags.GetProperty);

                var rootFolders = GetProperty(mapiNamespace, "Folders", BindingFlags.GetProperty);
                var retList = new List<OutlookCalendarFolder>();
                // Starts at level 0 with no parent name; the level limits how deep non-calendar
                // folders are searched.
                AddSubFolders(retList, "", rootFolders, 0);

                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(rootFolders);

                return retList;
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Walks one folder collection with GetFirst/GetNext, adds every folder whose
        /// DefaultItemType is 1 with its path name and EntryID, and recurses into children.
        /// Calendar folders are always descended, but other folders only at levels 0 and 1, so a
        /// non-calendar folder met at level 2 or deeper is not searched.
        /// </summary>
        private static void AddSubFolders(List<OutlookCalendarFolder> list, string parentFolderName, object folder, int folderLoopLevelIndex)
        {
            object subFolder = GetProperty(folder, "GetFirst", BindingFlags.InvokeMethod);

            while (subFolder != null)
            {
                try
                {
                    object folderType = GetProperty(subFolder, "DefaultItemType", BindingFlags.GetProperty);
                    object name = GetProperty(subFolder, "Name", BindingFlags.GetProperty);
                    if ((int)folderType == 1)//just display calendars
                    {
                        object id = GetProperty(subFolder, "EntryID", BindingFlags.GetProperty);

                        // Names join parents with "/"; for example, a "Calendar" folder under
                        // "Mailbox" becomes "Mailbox/Calendar".
                        list.Add(new OutlookCalendarFolder() { Name = !string.IsNullOrEmpty(parentFolderName) ? parentFolderName + "/" + name?.ToString() : name.ToString(), Id = id.ToString() });
                    }

                    object folders = GetProperty(subFolder, "Folders", BindingFlags.GetProperty);
                    if (!((int)folderType != 1 && folderLoopLevelIndex > 1))
                        AddSubFolders(list, !string.IsNullOrEmpty(parentFolderName) ? parentFolderName + "/" + name?.ToString() : name.ToString(), folders, folderLoopLevelIndex + 1);
                    Marshal.ReleaseComObject(folders);
                }
                catch (Exception e)
                {
                    // A failure on one folder is logged and skipped, so the rest of the tree is
                    // still listed.
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // Release and advance sit in finally, so the walk moves on even after an
                    // error.
                    Marshal.ReleaseComObject(subFolder);
                    subFolder = GetProperty(folder, "GetNext", BindingFlags.InvokeMethod);
                }

            }
        }
    }//end type
}//end namespace
