/*
 * Reads and writes MAPI properties on COM objects passed in as plain managed objects, calling a
 * bundled helper DLL and MAPI32. The setters, the named-property readers and writers, and the ID
 * lookup all follow the same path: turn the object into an IUnknown pointer, query it for IMessage
 * or, failing that, IMailUser, query that for IMAPIProp, and then work through that pointer with
 * HrGetOneProp and HrSetOneProp. Named properties are first resolved to a property tag by the
 * helper DLL, from either a numeric ID or a string name. Each COM reference taken is released in a
 * finally block, and buffers returned by HrGetOneProp go back through MAPIFreeBuffer. No state is
 * kept between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace torralia.core.utility
{
    /// <summary>
    /// Holds no instance state: every member is static, a constant or a nested type, so the class
    /// is used without creating an instance.
    /// </summary>
    [System.Security.SecurityCritical]
    public class MAPI
    {
        #region MAPI Constants

        /// <summary>
        /// Numeric property tags that callers pass as propertyTag. The setters write the tag
        /// exactly as given, so the type part of the tag decides how MAPI reads the stored 64-bit
        /// value.
        /// </summary>
        public const uint PR_TRANSPORT_MESSAGE_HEADERS = 0x7D001E;
        public const uint PR_BODY = 0x1000001E;
        public const uint PR_BODY_HTML = 0x1013001E;
        public const uint PR_HTML = 0x10130102;

        public const uint PR_DISPLAY_NAME = 0x3001001E;
        public const uint PR_SUBJECT = 0x0037001E;
        public const uint PR_EMAIL_ADDRESS = 0x3003001E;
        public const uint PR_AB_EMAIL_ADDRESSS = 0x39FE001E;
        // identical to PR_AB_EMAIL_ADDRESSS
        public const uint PR_SMTP_ADDRESS = 0x39FE001E;
        public const uint PR_ADDRTYPE = 0x3002001E;
        public const uint PR_EMS_AB_PROXY_ADDRESSES = 0x800F101E;
        public const uint PR_PROFILE_NAME = 0x3D12101E;
        public const uint PR_ORIGINAL_DISPLAY_NAME = 0x3A13001E;
        public const uint PR_OWNER_APPT_ID = 0x620003;

        /// <summary>
        /// These are kept as strings because they name properties by schema string, not by numeric
        /// tag, and the uint-based methods here cannot take them.
        /// </summary>
        public const string PR_SENT_REPRESENTING_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x00410102";

        public const string PidLidGlobalObjectId = "http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00030102";
        public const string PidLidCleanGlobalObjectId = "http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00230102";

        /// <summary>
        /// The same GUID that appears inside the two named-property strings above, without the
        /// braces.
        /// </summary>
        private const string PSETID_Meeting = "6ED8DA90-450B-101B-98DA-00AA003F1305";

        /// <summary>
        /// HRESULT success value. QueryInterface results are compared with it, so any other code,
        /// including other success codes, counts as failure.
        /// </summary>
        private const int S_OK = 0;

        public enum RecurIdGroup
        {
            IDC_RCEV_PAT_ORB_DAILY = 8202,
            IDC_RCEV_PAT_ORB_WEEKLY = 8203,
            IDC_RCEV_PAT_ORB_MONTHLY = 8204,
            IDC_RCEV_PAT_ORB_YEARLY = 8205,
            IDC_RCEV_PAT_ERB_END = 8225,
            IDC_RCEV_PAT_ERB_AFTERNOCCUR = 8226,
            IDC_RCEV_PAT_ERB_NOEND = 8227,
        }

        /// <summary>
        /// Members without explicit values count up from the one before: the first five are 0 to 4,
        /// and the three starting at the explicit 10 are 10, 11 and 12.
        /// </summary>
        public enum RecurPatternType
        {
            rptMinute,
            rptWeek,
            rptMonth,
            rptMonthNth,
            rptMonthEnd,
            rptHjMonth = 10,
            rptHjMonthNth,
            rptHjMonthEnd,
        }

        /// <summary>
        /// Parsed into Guid values for Marshal.QueryInterface.
        /// </summary>
        private const string IID_IMAPISession = "00020300-0000-0000-C000-000000000046";
        private const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";
        private const string IID_IMAPITable = "00020301-0000-0000-C000-000000000046";
        private const string IID_IMAPIMsgStore = "00020306-0000-0000-C000-000000000046";
        private const string IID_IMAPIFolder = "0002030C-0000-0000-C000-000000000046";
        private const string IID_IMAPISpoolerService = "0002031E-0000-0000-C000-000000000046";
        private const string IID_IMAPIStatus = "0002031E-0000-0000-C000-000000000046";
        private const string IID_IMessage = "00020307-0000-0000-C000-000000000046";
        private const string IID_IAddrBook = "00020309-0000-0000-C000-000000000046";
        private const string IID_IProfSect = "00020304-0000-0000-C000-000000000046";
        private const string IID_IMAPIContainer = "0002030B-0000-0000-C000-000000000046";
        private const string IID_IABContainer = "0002030D-0000-0000-C000-000000000046";
        private const string IID_IMsgServiceAdmin = "0002031D-0000-0000-C000-000000000046";
        private const string IID_IProfAdmin = "0002031C-0000-0000-C000-000000000046";
        private const string IID_IMailUser = "0002030A-0000-0000-C000-000000000046";
        private const string IID_IDistList = "0002030E-0000-0000-C000-000000000046";
        private const string IID_IAttachment = "00020308-0000-0000-C000-000000000046";
        private const string IID_IMAPIControl = "0002031B-0000-0000-C000-000000000046";
        private const string IID_IMAPILogonRemote = "00020346-0000-0000-C000-000000000046";
        private const string IID_IMAPIForm = "00020327-0000-0000-C000-000000000046";

        #endregion

        /// <summary>
        /// Managed mirror of a MAPI property value: a 4-byte tag, 4 bytes of padding and an 8-byte
        /// slot at offset 8, 16 bytes in all. The slot is read and written as a raw 64-bit number,
        /// so strings travel through it as pointers and numbers as their bit pattern.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SPropValue
        {
            public uint ulPropTag;
            public uint dwAlignPad;
            public Int64 Value;

            /// <summary>
            /// Clears the tag and the padding and puts -1 (all bits set) in the slot, so a reset
            /// value differs from a default-constructed one, whose slot is 0.
            /// </summary>
            public void Reset()
            {
                ulPropTag = 0;
                dwAlignPad = 0;
                Value = -1;
            }
        };

        /// <summary>
        /// The helper-library entry points take raw COM pointers, not managed objects. The caller
        /// must hold a reference for the whole call, as the GetMessageProperty(object, uint)
        /// wrapper below does.
        /// </summary>
        [DllImport("torralia.ext.dll")]
        public static extern bool GetMessageProperty(IntPtr message, uint ulPropSet, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferSize);

        [DllImport("torralia.ext.dll")]
        public static extern bool GetTaskRecurrence(IntPtr message, ref Int16 RecurFrequency);

        [DllImport("torralia.ext.dll")]
        public static extern bool SetRecurrenceInterval(IntPtr message, Int16 Interval);

        /// <summary>
        /// StringBuilder parameters marshalled as LPWStr let the native side write UTF-16 text in
        /// place. The size passed should not exceed the builder's capacity.
        /// </summary>
        [DllImport("torralia.ext.dll")]
        public static extern bool GetMessageBody(IntPtr message, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferSize);

        [DllImport("torralia.ext.dll")]
        public static extern bool SetMessageOneOff(IntPtr session, IntPtr message, uint ulPropSet, string name, string address);

        [DllImport("torralia.ext.dll")]
        public static extern bool SetMessagePropertyS(IntPtr message, int tag, string buffer);

        [DllImport("torralia.ext.dll")]
        public static extern bool SetMessagePropertyL(IntPtr message, ulong tag, int buffer);

        [DllImport("torralia.ext.dll")]
        public static extern bool SaveMessage(IntPtr message);

        [DllImport("torralia.ext.dll")]
        public static extern bool SetMessageStatus(IntPtr folder, IntPtr message, int status);

        [DllImport("torralia.ext.dll")]
        public static extern bool GetOutlookProfileName(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder profileName, uint bufferSize);

        [DllImport("torralia.ext.dll")]
        public static extern bool GetOutlookDefaultProfileName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder profileName, uint bufferSize);

        /// <summary>
        /// Resolves a named property in ulPropSet to a tag usable with HrGetOneProp and
        /// HrSetOneProp. Callers here treat 0 as failure. This version takes a numeric name, and
        /// GetNamedPropID2 takes a string name.
        /// </summary>
        [DllImport("torralia.ext.dll")]
        public static extern uint GetNamedPropID(IntPtr IMAPIProp, uint ulPropSet, uint namedId);

        [DllImport("torralia.ext.dll")]
        public static extern uint GetNamedPropID2(IntPtr IMAPIProp, uint ulPropSet, string name);

        /// <summary>
        /// Entry-point names carry the stdcall decoration, where the number is the argument size in
        /// bytes: 12 for three 4-byte arguments, 8 for two and 4 for one. The HRESULT is discarded,
        /// so callers judge success only by whether the out pointer is non-zero.
        /// </summary>
        [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi)]
        private static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", EntryPoint = "HrSetOneProp@8", CharSet = CharSet.Ansi)]
        private static extern void HrSetOneProp(IntPtr pmp, IntPtr pprop);

        /// <summary>
        /// Frees only buffers that HrGetOneProp allocated. Memory from AllocHGlobal or
        /// StringToHGlobalAnsi is freed with FreeHGlobal instead.
        /// </summary>
        [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi)]
        private static extern void MAPIFreeBuffer(IntPtr lpBuffer);

        /// <summary>
        /// The returned int is the HRESULT, 0 on success.
        /// </summary>
        [DllImport("MAPI32.DLL", CharSet = CharSet.Auto)]
        public static extern int MAPIInitialize(IntPtr lpMapiInit);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        public static extern void MAPIUninitialize();

        /// <summary>
        /// Reads text through the helper library. The bool result of the native call is not
        /// checked, so the method returns whatever ended up in the builder, an empty string if
        /// nothing was written. Any exception is logged and turned into null.
        /// </summary>
        public static string GetMessageProperty(object mapiObject, uint propertyTag)
        {
            try
            {
                EventLogger.Trace(string.Format("GetMessageProperty([{0:X}])", propertyTag));

                var buffer = new StringBuilder(5000);
                // GetIUnknownForObject adds a COM reference, which is released after the native
                // call.
                var message = Marshal.GetIUnknownForObject(mapiObject);

                // Release sits in finally so the added reference is dropped even if the native
                // call throws.
                try { GetMessageProperty(message, propertyTag, buffer, 1024); }
                finally { Marshal.Release(message); }

                
                return buffer.ToString();
            }
            catch (Exception ex)
            {
                EventLogger.TraceError(ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Writes value as an ANSI string under propertyTag. Nothing is reported back: a null
        /// object, a refused interface and any exception all end silently, and the result of
        /// HrSetOneProp is never seen.
        /// </summary>
        public static void SetMessageProperty(object mapiObject, uint propertyTag, string value)
        {
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr pProp = IntPtr.Zero;

            EventLogger.Trace(string.Format("SetMessageProperty([{0:X}])", propertyTag));

            // This check comes before any reference is taken, so there is nothing to release.
            if (mapiObject == null)
                return;

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                // The && short-circuits, so IMailUser is requested only when IMessage is refused.
                // Whichever interface succeeds lands in pIMessage, and the finally releases it.
                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                // Property access goes through IMAPIProp, requested from the interface obtained
                // above.
                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return;
                }

                // Guards against a success code that still left the pointer empty.
                if (pIMAPIProp == IntPtr.Zero)
                    return;

                // Any existing value is copied into prop, and its MAPI buffer is freed in finally.
                // Every field is then overwritten, so the result is the same whether or not the
                // property existed.
                HrGetOneProp(pIMAPIProp, propertyTag, out pProp);

                if (pProp == IntPtr.Zero)
                    prop = new SPropValue();
                else
                {
                    prop = (SPropValue)Marshal.PtrToStructure(pProp, typeof(SPropValue));
                }

                prop.ulPropTag = propertyTag;
                prop.dwAlignPad = 0;
                // The string is copied into unmanaged ANSI memory and its address goes into the
                // 64-bit slot. A null value gives IntPtr.Zero, so a null pointer is stored, which
                // the check further down allows for. The buffer must outlive HrSetOneProp.
                var pBuffer = Marshal.StringToHGlobalAnsi(value);
                prop.Value = (Int64)pBuffer;

                // prop is marshalled into a block of its own because HrSetOneProp takes a pointer
                // to the structure.
                IntPtr pNewProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                Marshal.StructureToPtr(prop, pNewProp, true);

                HrSetOneProp(pIMAPIProp, pNewProp);
                Marshal.FreeHGlobal(pNewProp);

                if (pBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(pBuffer);
            }
            catch
            {
            }
            finally
            {
                // Released in reverse order of acquisition. Each pointer is checked, so the early
                // returns, which also pass through finally, release only what was actually
                // obtained.
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }

        /// <summary>
        /// Same path as the string overload, but the number goes straight into the 64-bit slot, so
        /// the type part of propertyTag decides how MAPI reads it. For a 32-bit integer type, only
        /// the low half at offset 8 counts; for example, 5 is read as 5.
        /// </summary>
        public static void SetMessageProperty(object mapiObject, uint propertyTag, long value)
        {
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr pProp = IntPtr.Zero;

            EventLogger.Trace(string.Format("SetMessageProperty([{0:X}])", propertyTag));

            if (mapiObject == null)
                return;

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return;

                HrGetOneProp(pIMAPIProp, propertyTag, out pProp);

                if (pProp == IntPtr.Zero)
                    prop = new SPropValue();
                else
                {
                    prop = (SPropValue)Marshal.PtrToStructure(pProp, typeof(SPropValue));
                }

                prop.ulPropTag = propertyTag;
                prop.dwAlignPad = 0;
                // No unmanaged buffer is involved here, so after HrSetOneProp only the structure
                // block needs freeing.
                prop.Value = value;

                IntPtr pNewProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                Marshal.StructureToPtr(prop, pNewProp, true);

                HrSetOneProp(pIMAPIProp, pNewProp);
                Marshal.FreeHGlobal(pNewProp);
            }
            catch
            {
            }
            finally
            {
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }

        /// <summary>
        /// Resolves the string name to a tag and writes value as ANSI text. A zero ID means the
        /// lookup failed, and nothing is written. The tag from the helper is passed on unchanged,
        /// so its type part is whatever the helper returned.
        /// </summary>
        public static void SetMessageNamedProperty(object mapiObject, uint propSet, string name, string value)
        {
            uint propertyId = GetMessageNamedPropertyID(mapiObject, propSet, name);

            if(propertyId != 0)
                SetMessageProperty(mapiObject, propertyId, value);
        }

        /// <summary>
        /// Returns null when the name does not resolve. Otherwise it returns the result of
        /// GetMessageProperty, which is itself null on an exception.
        /// </summary>
        public static string GetMessageNamedProperty(object mapiObject, uint propSet, string name)
        {
            uint propertyId = GetMessageNamedPropertyID(mapiObject, propSet, name);

            if (propertyId != 0)
                return GetMessageProperty(mapiObject, propertyId);

            return null;
        }

        /// <summary>
        /// Returns 0 for every failure: a null object, a refused interface or an exception.
        /// </summary>
        public static uint GetMessageNamedPropertyID(object mapiObject, uint propSet, string name)
        {
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            IntPtr pProp = IntPtr.Zero;

            if (mapiObject == null)
                return 0;

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return 0;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return 0;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return 0;

                // The value is computed before finally runs, so the references stay alive during
                // the native lookup.
                return GetNamedPropID2(pIMAPIProp, propSet, name);
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }

        /// <summary>
        /// Reads a named property by numeric ID and turns it into text according to its type.
        /// Failures split two ways: a refused interface or a zero ID gives null, while a null
        /// object, a missing property or an exception gives an empty string.
        /// </summary>
        public static string GetMessageNamedProperty(object mapiObject, uint propSet, uint namedId)
        {
            string value = "";
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr pProp = IntPtr.Zero;

            if (mapiObject == null)
                return "";

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return null;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return null;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return "";

                uint propertyId = GetNamedPropID(pIMAPIProp, propSet, namedId);

                if (propertyId == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return null;
                }

                // A missing property leaves pProp at zero, and the method returns an empty string.
                // Otherwise the string reads below dereference memory inside the MAPI allocation,
                // so they must finish before finally frees pProp.
                HrGetOneProp(pIMAPIProp, propertyId, out pProp);

                if (pProp == IntPtr.Zero)
                    return "";

                prop = (SPropValue)Marshal.PtrToStructure(pProp, typeof(SPropValue));

                // The first test checks a bit, not the exact type code. The 0x40 bit is set in 0x0040,
                // the time type. The later tests compare the whole type code. Because of this, the
                // order of the checks decides which interpretation wins.
                if ((prop.ulPropTag & 0x40) == 0x40)
                {
                    // The slot is read as a FILETIME tick count and formatted with the current
                    // culture's default date format.
                    value = DateTime.FromFileTimeUtc(prop.Value).ToString();
                }
                else
                    if((prop.ulPropTag & 0xFFFF) == 0x0b)
                {
                    // Only a stored value of exactly 1 gives True; any other bits give False.
                    value = (prop.Value == 1) ? "True" : "False";
                }
                else if ((prop.ulPropTag & 0xFFFF) == 0x03)
                {
                    // The cast keeps the low 32 bits, so a slot holding 0x00000000FFFFFFFF prints
                    // as -1.
                    value = ((int)prop.Value).ToString();
                }
                else if ((prop.ulPropTag & 0xFFFF) == 0x14)
                {
                    // All 64 bits are printed as a signed number.
                    value = prop.Value.ToString();
                }
                else if ((prop.ulPropTag & 0xFFFF) == 0x1F)
                {
                    // The slot holds a pointer to UTF-16 text.
                    value = Marshal.PtrToStringUni(new IntPtr(prop.Value));
                }
                else
                {
                    // Any type not matched above is read as a pointer to ANSI text.
                    value = Marshal.PtrToStringAnsi(new IntPtr(prop.Value));
                }

                return value;
            }
            catch
            {
                return "";
            }
            finally
            {
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }


        /// <summary>
        /// Writes value as ANSI text under the tag returned by GetNamedPropID, building a fresh
        /// structure instead of reusing the stored one. Returns true once HrSetOneProp has been
        /// called, because its result is not visible. Returns false for a null object, a refused
        /// interface, a zero ID or an exception.
        /// </summary>
        public static bool SetMessageNamedProperty(object mapiObject, uint propSet, uint namedId, string value)
        {
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr pProp = IntPtr.Zero;

            if (mapiObject == null)
                return false;

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return false;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return false;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return false;

                uint propertyId = GetNamedPropID(pIMAPIProp, propSet, namedId);

                if (propertyId == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return false;
                }

                HrGetOneProp(pIMAPIProp, propertyId, out pProp);

                prop = new SPropValue();

                // The tag is used exactly as the helper resolved it, so its type part tells MAPI
                // how to read the string pointer.
                prop.ulPropTag = propertyId;
                prop.dwAlignPad = 0;
                var pBuffer = Marshal.StringToHGlobalAnsi(value);
                prop.Value = (Int64)pBuffer;

                IntPtr pNewProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                Marshal.StructureToPtr(prop, pNewProp, false);

                EventLogger.Trace(string.Format("HrSetOneProp (set): {0}", value));
                HrSetOneProp(pIMAPIProp, pNewProp);
                Marshal.FreeHGlobal(pNewProp);

                // Freed only after HrSetOneProp returns, because the structure points into this
                // buffer.
                if (pBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(pBuffer);

                // Reads the value back through the numeric-ID getter for the trace. That call
                // takes and releases its own references while these are still held.
                EventLogger.Trace(string.Format("HrSetOneProp (result): {0}", GetMessageNamedProperty(mapiObject, propSet, namedId)));

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }

        /// <summary>
        /// Only properties that already exist are updated, because the existing tag supplies the
        /// value type. A missing property is skipped, and the method returns false.
        /// </summary>
        public static bool SetMessageNamedProperty(object mapiObject, uint propSet, uint namedId, long value)
        {
            IntPtr pIUnknown = IntPtr.Zero;
            IntPtr pIMessage = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr pProp = IntPtr.Zero;

            if (mapiObject == null)
                return false;

            try
            {
                pIUnknown = Marshal.GetIUnknownForObject(mapiObject);

                var iidIMessage = new Guid(IID_IMessage);
                var iidIMailUser = new Guid(IID_IMailUser);

                if ((Marshal.QueryInterface(pIUnknown, ref iidIMessage, out pIMessage) != S_OK) &&
                     (Marshal.QueryInterface(pIUnknown, ref iidIMailUser, out pIMessage) != S_OK))
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return false;
                }

                var iidIMAPIProp = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(pIMessage, ref iidIMAPIProp, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return false;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return false;

                uint propertyId = GetNamedPropID(pIMAPIProp, propSet, namedId);

                if (propertyId == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return false;
                }

                HrGetOneProp(pIMAPIProp, propertyId, out pProp);

                if (pProp != IntPtr.Zero)
                {
                    // The stored tag, including its type, is kept, and only the 64-bit slot is
                    // replaced. MAPI therefore reads the new number under the existing type.
                    prop = (SPropValue)Marshal.PtrToStructure(pProp, typeof(SPropValue));
                    prop.Value = (Int64)value;

                    IntPtr pNewProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                    Marshal.StructureToPtr(prop, pNewProp, false);

                    HrSetOneProp(pIMAPIProp, pNewProp);
                    Marshal.FreeHGlobal(pNewProp);
                }

                // True means a value existed and HrSetOneProp was called. False means the property
                // was missing and nothing was written.
                return pProp != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (pProp != IntPtr.Zero)
                    MAPIFreeBuffer(pProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (pIMessage != IntPtr.Zero)
                    Marshal.Release(pIMessage);
                if (pIUnknown != IntPtr.Zero)
                    Marshal.Release(pIUnknown);
            }
        }
    }
}
