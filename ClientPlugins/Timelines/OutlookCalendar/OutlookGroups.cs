/*
 * Holds the groups built for one import: the category groups plus one default group that stands in
 * for items with no matching category. SetDefaultGroup swaps the default within the list, GetGroup
 * resolves an Outlook categories string to a group, and MapOutlookColorToColor turns a category
 * color index into a color value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;


namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        Group m_DefaultGroup;
        public Group DefaultGroup { get { return m_DefaultGroup; } }

        /// <summary>
        /// Removes the previous default, if the list holds it, and appends the new one. So at most
        /// one default set through here is in the list at a time, and it sits after any groups
        /// added earlier.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(m_DefaultGroup))
                this.Remove(m_DefaultGroup);
            this.m_DefaultGroup = defaultGroup;
            this.Add(m_DefaultGroup);
        }

        /// <summary>
        /// Maps indices 0 to 25 to fixed RGB colors through ColorHelper.RgbValuesToColor; any other
        /// index throws ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(228, 204, 204);
                case 1:
                    return ColorHelper.RgbValuesToColor(183, 152, 135);
                case 2:
                    return ColorHelper.RgbValuesToColor(229, 175, 139);
                case 3:
                    return ColorHelper.RgbValuesToColor(231, 213, 167);
                case 4:
                    return ColorHelper.RgbValuesToColor(155, 212, 147);
                case 5:
                    return ColorHelper.RgbValuesToColor(202, 234, 227);
                case 6:
                    return ColorHelper.RgbValuesToColor(163, 217, 223);
                case 7:
                    return ColorHelper.RgbValuesToColor(189, 199, 231);
                case 8:
                    return ColorHelper.RgbValuesToColor(223, 186, 223);
                case 9:
                    return ColorHelper.RgbValuesToColor(250, 172, 180);
                case 10:
                    return ColorHelper.RgbValuesToColor(213, 0, 0);
                case 11:
                    return ColorHelper.RgbValuesToColor(211, 101, 83);
                case 12:
                    return ColorHelper.RgbValuesToColor(247, 120, 31);
                case 13:
                    return ColorHelper.RgbValuesToColor(255, 184, 123);
                case 14:
                    return ColorHelper.RgbValuesToColor(16, 163, 127);
                case 15:
                    return ColorHelper.RgbValuesToColor(0, 134, 139);
                case 16:
                    return ColorHelper.RgbValuesToColor(5, 171, 204);
                case 17:
                    return ColorHelper.RgbValuesToColor(72, 107, 174);
                case 18:
                    return ColorHelper.RgbValuesToColor(182, 133, 193);
                case 19:
                    return ColorHelper.RgbValuesToColor(255, 112, 157);
                case 20:
                    return ColorHelper.RgbValuesToColor(234, 71, 71);
                case 21:
                    return ColorHelper.RgbValuesToColor(163, 100, 77);
                case 22:
                    return ColorHelper.RgbValuesToColor(244, 125, 66);
                case 23:
                    return ColorHelper.RgbValuesToColor(243, 191, 0);
                case 24:
                    return ColorHelper.RgbValuesToColor(132, 185, 0);
                case 25:
                    return ColorHelper.RgbValuesToColor(4, 137, 160);
                default:
                    throw new ArgumentOutOfRangeException("выбран неверный цвет");
            }
        }
        
        /// <summary>
        /// SetDefaultGroup must be called first, otherwise this throws. A null or empty string
        /// gives the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (this.DefaultGroup == null)
                throw new Exception("the group is not assigned still");

            if (String.IsNullOrEmpty(categories))
                return this.DefaultGroup;

            // Only the first category counts; for example, "Work; Travel" looks up "Work".
            string categoryToFind = categories.Split(';').First().Trim();

            // Case-sensitive exact match on display name, taking the first hit in list order. A
            // category group added before the default therefore wins over a default group with the
            // same name, and no match falls back to the default.
            Group group = this.FirstOrDefault(a => a.DisplayName == categoryToFind);
            if (group == null)
                group = DefaultGroup;

            return group;
        }
    }
}
