/*
 * Maps sensitivity and busy-status values from Outlook, CalDav and Google Calendar events to short
 * lowercase labels. Each method returns null when its input matches none of its cases, so callers
 * must handle null. The same state can get different labels depending on the source.
 */
using System;


using Outlook = Microsoft.Office.Interop.Outlook;

using GoogleIcal = Google.Apis.Calendar.v3.Data;

namespace torralia.core
{
    public static class ExtensionMethods
    {

        /// <summary>
        /// Returns confidential, personal, private or default
        /// </summary>
        public static string FriendlyName(this Outlook.OlSensitivity value)
        {
            switch (value)
            {
                case Outlook.OlSensitivity.olConfidential: return "confidential";
                case Outlook.OlSensitivity.olPersonal: return "personal";
                case Outlook.OlSensitivity.olPrivate: return "private";
                case Outlook.OlSensitivity.olNormal: return "default";
                // Any value outside the four listed, such as an integer cast to the enum, returns
                // null rather than a label.
                default: return null;
            }
        }


        /// <summary>
        /// Returns busy, free, tenative or workingelsewhere
        /// </summary>
        public static string FriendlyName(this Outlook.OlBusyStatus value)
        {
            switch (value)
            {
                case Outlook.OlBusyStatus.olBusy: return "busy";
                case Outlook.OlBusyStatus.olFree: return "free";
                case Outlook.OlBusyStatus.olTentative: return "tenative";
                case Outlook.OlBusyStatus.olWorkingElsewhere: return "workingelsewhere";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null when Class is unset or holds a value other than the three listed. A PUBLIC
        /// class maps to "personal", and nothing here maps to "default" as the Outlook overload
        /// does.
        /// </summary>
        public static string Sensitity(this CalDav.Event evt)
        {
            if (evt.Class.HasValue)
                switch (evt.Class)
                {
                    case CalDav.Classes.CONFIDENTIAL:
                        return "confidential";
                    case CalDav.Classes.PUBLIC:
                        return "personal";
                    case CalDav.Classes.PRIVATE:
                        return "private";
                }
            return null;
        }

        public static string BusyStatus(this CalDav.Event evt)
        {
            // The null-conditional operator sends a missing Transparency to the null result.
            // ToUpper makes the match case-insensitive, so "transparent" and "Opaque" both match.
            switch (evt.Transparency?.ToUpper())
            {
                case "TRANSPARENT":
                    return "free";
                case "OPAQUE":
                    return "busy";
            }
            return null;
        }

        public static string BusyStatus(this GoogleIcal.Event evt)
        {
            // Tentative is tested first: Google sends only opaque, transparent or no transparency.
            // This spelling is correct here, while the mail client label for the same state is
            // "tenative", so the two never match as text.
            if (evt.Status == "tentative")
            {
                return "tentative";
            }
            // Unlike the CalDav overload, this match is case-sensitive and a missing transparency
            // counts as busy. An event with no tentative status and no transparency yields "busy",
            // while other text such as "OPAQUE" yields null.
            switch (evt.Transparency)
            {
                case "transparent":
                    return "free";
                case "opaque":
                case null:
                    return "busy";
            }

            return null;
        }
    }
}
