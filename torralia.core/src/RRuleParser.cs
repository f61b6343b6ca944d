/*
 * Collects named properties in a dictionary of lists keyed by lower-cased name. When built from a
 * recurring Outlook task, it derives a single RRULE value from the task's recurrence pattern. The
 * task constructor reads the pattern and may replace its recurrence type with a code read through
 * the MAPI helper. It then builds the rule text in the branch for that type and stores it through
 * Add, which decides whether a name keeps one entry, collects many or is dropped. ToString then
 * returns the value of the first stored rrule property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;


namespace torralia.core
{
    /// <summary>
    /// RRule Library
    /// </summary>
    public class RRuleParser
    {
        /// <summary>
        /// Maps a lower-cased property name to its entries; single-valued names keep one element at
        /// index 0, and multi-valued names collect entries in the order they were added.
        /// </summary>
        private Dictionary<string, System.Collections.Generic.List<Property>> properties;

        /// <summary>
        /// Construcor
        /// </summary>
        public RRuleParser()
        {
            // Starts empty; properties arrive only through Add.
            properties = new Dictionary<string, System.Collections.Generic.List<Property>>();
        }

        /// <summary>
        /// Construcor
        /// </summary>
        /// <param name="taskItem">Outlook task item</param>
        public RRuleParser(Microsoft.Office.Interop.Outlook.TaskItem taskItem)
        {
            // A task that is not recurring leaves the dictionary empty, so ToString finds no rrule
            // to return.
            properties = new Dictionary<string, System.Collections.Generic.List<Property>>();

            if (taskItem.IsRecurring == true)
            {
                Microsoft.Office.Interop.Outlook.RecurrencePattern recurrence = taskItem.GetRecurrencePattern();
                String rrule;
                DateTime end_date;
                
                Microsoft.Office.Interop.Outlook.OlRecurrenceType type;
                
                // The rule is built as ';'-separated parts that always begin with FREQ.
                rrule = "";
                // UNTIL is the pattern end date plus 23 h 30 min, e.g. a midnight end date becomes
                // 23:30:00 local time on that day, which DateToText then converts to UTC.
                end_date = recurrence.PatternEndDate;
                end_date = end_date.AddHours(23);
                end_date = end_date.AddMinutes(30);
                end_date = end_date.AddSeconds(00);
                
                // The type reported by the pattern is the starting point, and the MAPI read below
                // may override it.
                type = recurrence.RecurrenceType;
                // For every type except the Nth forms, the type reported by RecurrencePattern is
                // replaced by the value read through MAPI (where the item has a MAPI object); config
                // codes with no match keep the reported type.
                if (type != Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth && type != Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth && taskItem.MAPIOBJECT != null)
                {
                    Int16 config;

                    // Starts at 0, a value none of the codes below match, so if the helper leaves
                    // it unchanged the reported type stays.
                    config = 0;
                    // The task's MAPI object is passed as an IUnknown pointer, and the helper
                    // writes its result into config by reference.
                    torralia.core.utility.MAPI.GetTaskRecurrence(System.Runtime.InteropServices.Marshal.GetIUnknownForObject(taskItem.MAPIOBJECT), ref config);

                    // Codes 8202 to 8205 map, in order, to daily, weekly, monthly and yearly.
                    if (config == 8202)
                    {
                        type = OlRecurrenceType.olRecursDaily;
                    }
                    else if (config == 8203)
                    {
                        type = OlRecurrenceType.olRecursWeekly;
                    }
                    else if (config == 8204)
                    {
                        type = OlRecurrenceType.olRecursMonthly;
                    }
                    else if (config == 8205)
                    {
                        type = OlRecurrenceType.olRecursYearly;
                    }
                }
                
                // Daily: FREQ, then UNTIL only for patterns with an end date, INTERVAL only above
                // 1, and BYDAY when any weekday bit is set.
                if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily)
                {
                    rrule += "FREQ=DAILY";
                    
                    if (recurrence.NoEndDate == false)
                    {
                        // UNTIL uses the DateTimeUTC format yyyyMMddTHHmmssZ; if formatting fails,
                        // DateToText returns null and the part is left as a bare "UNTIL=".
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    // An interval of 1 is implied by the rule, so INTERVAL is written only for 2
                    // and above.
                    if (recurrence.Interval > 1)
                    {
                        rrule += ";INTERVAL=" + recurrence.Interval.ToString();
                    }
                    
                    // DayOfWeekMask bits follow OlDaysOfWeek: 0x1 is Sunday and each bit doubles
                    // up to 0x40 for Saturday. Days are emitted Sunday first, so mask 0x2A
                    // (Monday, Wednesday, Friday) gives BYDAY=MO,WE,FR.
                    if ((int)recurrence.DayOfWeekMask != 0)
                    {
                        rrule += ";BYDAY=";
                        if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "SU,";
                        }

                        if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "MO,";
                        }

                        if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "TU,";
                        }

                        if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "WE,";
                        }

                        if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "TH,";
                        }

                        if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "FR,";
                        }

                        if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "SA,";
                        }

                        // Every day token ends with a comma, so the last one is trimmed.
                        rrule = rrule.TrimEnd(',');
                    }
                }
                else if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly)
                {
                    rrule += "FREQ=MONTHLY";
                    if (recurrence.NoEndDate == false)
                    {
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    if (recurrence.Interval > 1)
                    {
                        rrule += ";INTERVAL=" + recurrence.Interval.ToString();
                    }
                    
                    // Monthly by date: BYMONTHDAY is always written and comes from DayOfMonth.
                    rrule += ";BYMONTHDAY=" + recurrence.DayOfMonth.ToString();
                }
                else if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth)
                {
                    // Monthly by weekday ordinal: same FREQ, UNTIL and INTERVAL handling as the
                    // other monthly form, then the weekday part.
                    rrule += "FREQ=MONTHLY";
                    if (recurrence.NoEndDate == false)
                    {
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    if (recurrence.Interval > 1)
                    {
                        rrule += ";INTERVAL=" + recurrence.Interval.ToString();
                    }
                        
                    // With no weekday bit set, neither BYDAY nor BYSETPOS is written.
                    if ((int)recurrence.DayOfWeekMask != 0)
                    {
                        Int32 number;
                        rrule += ";BYDAY=";
                        // Instance picks the occurrence within the month; with DayOfMonth 0,
                        // Instance 5 becomes -1.
                        number = recurrence.Instance;
                        if (recurrence.DayOfMonth == 0)
                        {
                            if (number == 5){ number = -1; }
                        }
                        // Positive ordinals prefix each day, e.g. Instance 2 with Monday and
                        // Wednesday set gives BYDAY=2MO,2WE.
                        if (number > 0)
                        {
                            if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "SU,";
                            }
                            if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "MO,";
                            }
                            if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "TU,";
                            }
                            if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "WE,";
                            }
                            if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "TH,";
                            }
                            if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "FR,";
                            }
                            if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "SA,";
                            }
                            
                            rrule = rrule.TrimEnd(',');
                        }
                        else
                        {
                            // Reached for -1 and for any Instance of 0 or below: plain day tokens,
                            // with the ordinal moved into BYSETPOS, e.g. Instance 5 with Friday
                            // set gives BYDAY=FR;BYSETPOS=-1.
                            if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "SU,";
                            }
                            if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "MO,";
                            }
                            if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "TU,";
                            }
                            if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "WE,";
                            }
                            if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "TH,";
                            }
                            if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "FR,";
                            }
                            if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "SA,";
                            }
                            
                            rrule = rrule.TrimEnd(',');
                            rrule += ";BYSETPOS=" + number.ToString();
                        }
                    }
                }
                else if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly)
                {
                    // Weekly: the day list is built the same way as in the daily branch.
                    rrule += "FREQ=WEEKLY";
                    if (recurrence.NoEndDate == false)
                    {
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    // Weekly rules always carry WKST=SU, placed after UNTIL and before INTERVAL.
                    rrule += ";WKST=SU";
                    if (recurrence.Interval > 1)
                    {
                        rrule += ";INTERVAL=" + recurrence.Interval.ToString();
                    }
                    
                    if ((int)recurrence.DayOfWeekMask != 0)
                    {
                        rrule += ";BYDAY=";
                        if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "SU,";
                        }

                        if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "MO,";
                        }

                        if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "TU,";
                        }

                        if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "WE,";
                        }

                        if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "TH,";
                        }

                        if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "FR,";
                        }

                        if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                        {
                            rrule += "SA,";
                        }

                        rrule = rrule.TrimEnd(',');
                    }
                }
                else if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly)
                {
                    // Yearly by date: BYMONTH and BYMONTHDAY are always written; only INTERVAL is
                    // optional.
                    rrule += "FREQ=YEARLY";
                    if (recurrence.NoEndDate == false)
                    {
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    // Interval is read in months, as in the yearly Nth form; month and day come
                    // directly from the pattern.
                    if (recurrence.Interval > 12)
                    {
                        // Interval 24 gives INTERVAL=2, and 12 or less writes no INTERVAL part;
                        // integer division drops any remainder, so 30 also gives 2.
                        rrule += ";INTERVAL=" + (recurrence.Interval / 12).ToString();
                    }
                    // MonthOfYear and DayOfMonth are written as plain numbers, e.g.
                    // BYMONTH=3;BYMONTHDAY=15.
                    rrule += ";BYMONTH=" + recurrence.MonthOfYear.ToString();
                    rrule += ";BYMONTHDAY=" + recurrence.DayOfMonth.ToString();
                }
                else if (type == Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth)
                {
                    rrule += "FREQ=YEARLY";
                    if (recurrence.NoEndDate == false)
                    {
                        rrule += ";UNTIL=" + torralia.core.Convert.DateToText(end_date, torralia.core.DateFormats.DateTimeUTC);
                    }
                    
                    // The threshold here is above 11, so an interval of 12 writes INTERVAL=1 and
                    // 24 writes INTERVAL=2.
                    if (recurrence.Interval > 11)
                    {
                        rrule += ";INTERVAL=" + (recurrence.Interval / 12).ToString();
                    }
                    
                    // BYMONTH is written even when no weekday bit is set.
                    rrule += ";BYMONTH=" + recurrence.MonthOfYear.ToString();

                    if ((int)recurrence.DayOfWeekMask != 0)
                    {
                        rrule += ";BYDAY=";

                        // Instance 0 writes plain day tokens with no ordinal. Any other value
                        // prefixes each day, e.g. Instance 3 with Tuesday set gives BYDAY=3TU, and
                        // with DayOfMonth 0 an Instance of 5 gives -1TU.
                        if (recurrence.Instance == 0)
                        {
                            if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "SU,";
                            }

                            if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "MO,";
                            }

                            if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "TU,";
                            }

                            if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "WE,";
                            }

                            if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "TH,";
                            }

                            if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "FR,";
                            }

                            if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += "SA,";
                            }
                        }
                        else
                        {
                            Int32 number;
                            number = recurrence.Instance;
                            if (recurrence.DayOfMonth == 0)
                            {
                                if (number == 5){ number = -1; }
                            }
                            if ((0x1 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "SU,";
                            }

                            if ((0x2 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "MO,";
                            }

                            if ((0x4 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "TU,";
                            }

                            if ((0x8 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "WE,";
                            }

                            if ((0x10 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "TH,";
                            }

                            if ((0x20 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "FR,";
                            }

                            if ((0x40 & (int)recurrence.DayOfWeekMask) > 0)
                            {
                                rrule += number.ToString() + "SA,";
                            }
                        }

                        // One trim covers both branches, since each day token ends with a comma.
                        rrule = rrule.TrimEnd(',');
                    }
                }

                // Stored through Add under "rrule", a multi-valued name, so it is appended. A type
                // matching none of the branches still adds a property, with an empty value.
                Add(new Property("rrule", rrule));
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~RRuleParser()
        {
            properties = null;
        }

        /// <summary>
        /// Determines whether the rrule property has the specified name
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>True if the specified name of rrule property exists; otherwise, false</returns>
        public bool Contains(string name)
        {
            // The name is looked up as given, not lower-cased, so only lower-case names match the
            // keys Add stores.
            return this.properties.ContainsKey(name);
        }

        /// <summary>
        /// Add a rrule property
        /// </summary>
        /// <param name="property">Property</param>
        public void Add(Property property)
        {
            // Keys are lower-cased, so names that differ only by case share one entry.
            string key = property.Name.ToLower();

            switch (key)
            {
                case "class":
                case "dtend":
                case "created":
                case "dtstamp":
                case "dtstart":
                case "summary":
                case "description":
                case "duration":
                case "location":
                case "priority":
                case "sequence":
                case "geo":
                case "uid":
                case "url":
                case "last-modified":
                case "recurrence-id":
                case "organizer":
                case "status":
                case "transp":
                    {
                        // Single-valued names: the first Add creates a one-element list, and later
                        // Adds replace element 0, so the latest property wins.
                        if (this.properties.ContainsKey(key) == false)
                        {
                            this.properties.Add(key, new System.Collections.Generic.List<Property>());
                            this.properties[key].Add(property);
                        }
                        else
                        {
                            this.properties[key][0] = property;
                        }
                        break;
                    }
                case "rdate":
                case "rrule":
                case "comment":
                case "contact":
                case "attendee":
                case "category":
                case "resources":
                case "attach":
                case "exdate":
                case "exrule":
                case "related-to":
                case "request-status":
                    {
                        // Multi-valued names append, keeping every added property in order.
                        if (this.properties.ContainsKey(key) == false)
                        {
                            this.properties.Add(key, new System.Collections.Generic.List<Property>());
                        }
                        this.properties[key].Add(property);
                        break;
                    }
                default:
                    {
                        // Names starting with "x-" behave as single-valued; any other unknown name
                        // is dropped without error.
                        if (key.StartsWith("x-") == true)
                        {
                            if (this.properties.ContainsKey(key) == false)
                            {
                                this.properties.Add(key, new System.Collections.Generic.List<Property>());
                                this.properties[key].Add(property);
                            }
                            else
                            {
                                this.properties[key][0] = property;
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Remove a rrule property
        /// </summary>
        /// <param name="name">Name</param>
        public void Remove(string name)
        {
            // As in Contains, the name is not lower-cased; removing a name that is not present
            // does nothing.
            if (this.properties.ContainsKey(name) == true)
            {
                this.properties.Remove(name);
            }
        }

        /// <summary>
        /// Remove all rrule properties
        /// </summary>
        public void Clear()
        {
            this.properties.Clear();
        }

        /// <summary>
        /// Get a rrule property
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Property</returns>
        public Property GetProperty(string name)
        {
            // Returns only the first entry of a multi-valued name, or null when the name is
            // absent.
            if (this.properties.ContainsKey(name.ToLower()) == true)
            {
                return this.properties[name.ToLower()][0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get rrule properties
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Properties</returns>
        public System.Collections.Generic.List<Property> GetProperties(string name)
        {
            if (this.properties.ContainsKey(name.ToLower()) == true)
            {
                // Returns the stored list itself, so adding to or removing from it changes this
                // parser's contents.
                return this.properties[name.ToLower()];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convert this instance of rrule parser to text
        /// </summary>
        public override string ToString()
        {
            // Only the value of the first rrule entry is returned, without the RRULE name. If no
            // rrule was added, the dictionary indexer throws KeyNotFoundException.
            return this.properties["rrule"].First().Value;
        }
    }
}
