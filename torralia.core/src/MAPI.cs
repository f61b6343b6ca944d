using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using EventLoggerNS;

namespace torralia.core
{
    /// <summary>
    /// Provides Managed wrappers for Extended MAPI functions
    /// </summary>
    [SecurityCritical]
    public class MAPI
    {
        #region MAPI Constants
        //  Interface ID references
        private const string IID_IMAPISession = "00020300-0000-0000-C000-000000000046";
        private const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";
        private const string IID_IMAPITable = "00020301-0000-0000-C000-000000000046";    //  IID_IMAPITable
        private const string IID_IMAPIMsgStore = "00020306-0000-0000-C000-000000000046";    //  IID_IMsgStore
        private const string IID_IMAPIFolder = "0002030C-0000-0000-C000-000000000046";    //  IID_IMAPIFolder
        private const string IID_IMAPISpoolerService = "0002031E-0000-0000-C000-000000000046";    //  IID_IMAPISpoolerService
        private const string IID_IMAPIStatus = "0002031E-0000-0000-C000-000000000046";    //  IID_IMAPIStatus
        private const string IID_IMessage = "00020307-0000-0000-C000-000000000046";    //  IID_IMessage
        private const string IID_IAddrBook = "00020309-0000-0000-C000-000000000046";    //  IID_IAddrBook
        private const string IID_IProfSect = "00020304-0000-0000-C000-000000000046";    //  IID_IProfSect
        private const string IID_IMAPIContainer = "0002030B-0000-0000-C000-000000000046";    //  IID_IMAPIContainer
        private const string IID_IABContainer = "0002030D-0000-0000-C000-000000000046";    //  IID_IABContainer
        private const string IID_IMsgServiceAdmin = "0002031D-0000-0000-C000-000000000046";    //  IID_IMsgServiceAdmin
        private const string IID_IProfAdmin = "0002031C-0000-0000-C000-000000000046";    //  IID_IProfAdmin
        private const string IID_IMailUser = "0002030A-0000-0000-C000-000000000046";    //  IID_IMailUser
        private const string IID_IDistList = "0002030E-0000-0000-C000-000000000046";    //  IID_IDistList    
        private const string IID_IAttachment = "00020308-0000-0000-C000-000000000046";    //  IID_IAttachment
        private const string IID_IMAPIControl = "0002031B-0000-0000-C000-000000000046";    //  IID_IMAPIControl
        private const string IID_IMAPILogonRemote = "00020346-0000-0000-C000-000000000046";
        private const string IID_IMAPIForm = "00020327-0000-0000-C000-000000000046";    //  IID_IMAPIForm

        //  MAPI-related common property tag constants.
        public const uint PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001E;
        public const uint PR_BODY = 0x1000001E;
        public const uint PR_BODY_HTML = 0x1013001E;
        public const uint PR_HTML = 0x10130102;
        public const uint PR_DISPLAY_NAME = 0x3001001E;
        public const uint PR_SUBJECT = 0x0037001E;
        public const uint PR_EMAIL_ADDRESS = 0x3003001E;
        public const uint PR_AB_EMAIL_ADDRESSS = 0x39FE001E;
        public const uint PR_SMTP_ADDRESS = 0x39FE001E;
        public const uint PR_ADDRTYPE = 0x3002001E;
        public const uint PR_EMS_AB_PROXY_ADDRESSES = 0x800F101E;
        public const uint PR_PROFILE_NAME = 0x3D12101E;
        public const uint PR_ORIGINAL_DISPLAY_NAME = 0x3A13001E;
        #endregion

        #region MAPI Structures
        //Struct, used in SetMessageProperty, SetMessageNamedProperty to set the object's properties
        private struct SPropValue
        {   //Variable as defined in mapidefs.h
            /// <summary>
            /// The field order and the 4-byte pad mirror the native SPropValue, so Value starts at
            /// offset 8. Value holds either a 64-bit number or a pointer to an ANSI string,
            /// depending on the type bits of ulPropTag.
            /// </summary>
            public uint ulPropTag;
            public uint dwAlignPad;
            public long Value;
            public void Reset()
            {
                ulPropTag = 0;
                dwAlignPad = 0;
                // Reset uses -1, not 0, as the "no value" marker.
                Value = -1;
            }
        }
        #endregion

        #region Common MAPI enumerations
        public enum RecurPatternType
        {
            rptMinute = 0, rptWeek = 1, rptMonth = 2, rptMonthNth = 3, rptMonthEnd = 4, rptHjMonth = 0x0A, rptHjMonthNth = 0x0B, rptHjMonthEnd = 0x0C
        }

        public enum RecurIdGroup { IDC_RCEV_PAT_ORB_DAILY = 8202, 
            IDC_RCEV_PAT_ORB_WEEKLY,
            IDC_RCEV_PAT_ORB_MONTHLY, 
            IDC_RCEV_PAT_ORB_YEARLY,
            IDC_RCEV_PAT_ERB_END = 8225,
            IDC_RCEV_PAT_ERB_AFTERNOCCUR,
            IDC_RCEV_PAT_ERB_NOEND
        }
        #endregion

        /// <summary>
        /// QueryInterface returns an HRESULT; only 0 counts as success.
        /// </summary>
        const int S_OK = 0;

        /// <summary>
        /// These are exports of the native helper library. They are stdcall and take raw COM
        /// interface pointers, not managed objects.
        /// </summary>
        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool GetMessageProperty(IntPtr message, uint ulPropSet, StringBuilder buffer, long bufferSize);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool GetTaskRecurrence(IntPtr message, ref short RecurFrequency);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool GetMessageBody(IntPtr message, StringBuilder buffer, long bufferSize);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool SetMessageOneOff(IntPtr session, IntPtr message, uint ulPropSet, string name, string address);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool SetMessagePropertyS(IntPtr message, int status, string buffer);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool SetMessagePropertyL(IntPtr message, int status, long buffer);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool SaveMessage(IntPtr message);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool SetMessageStatus(IntPtr folder, IntPtr message, long status);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool GetOutlookProfileName(IntPtr session, StringBuilder profileName, long bufferSize);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static bool GetOutlookDefaultProfileName(StringBuilder profileName, long bufferSize);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static uint GetNamedPropID(IntPtr IMAPIProp, uint ulPropSet, long namedId);

        [DllImport("gsyncext.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static uint GetNamedPropID2(IntPtr IMAPIProp, uint ulPropSet, string name);

        [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        private static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", EntryPoint = "HrSetOneProp@8", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        private static extern void HrSetOneProp(IntPtr pmp, IntPtr pprop);

        /// <summary>
        /// Buffers returned by HrGetOneProp belong to MAPI and must be freed here, never with
        /// Marshal.FreeHGlobal.
        /// </summary>
        [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        private static extern void MAPIFreeBuffer(IntPtr lpBuffer);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        public static extern int MAPIInitialize(IntPtr lpMapiInit);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        public static extern void MAPIUninitialize();

        /// <summary>
        /// Gets a Property from a Mapi Object
        /// </summary>
        /// <param name="mapiObject">A managed reference to a Outlook MailItem, Contact, etc.</param>
        /// <param name="propertyTag">A reference to the PROP_TAG used (e.g. PR_EMAIL_ADDRESS)</param>
        /// <returns>A string, containing the value corresponding to the PropTag</returns>
        public static string GetMessageProperty(object mapiObject, uint propertyTag)
        {
            // Any failure is logged and turned into null. A property that exists but can't be read
            // gives an empty string, because the bool result of the native call is ignored.
            try
            {
                EventLogger.Trace(String.Format("GetMessageProperty([{0:X}])", propertyTag));
                StringBuilder buffer = new StringBuilder(5000);
                IntPtr unknown = Marshal.GetIUnknownForObject(mapiObject);
                try { GetMessageProperty(unknown, propertyTag, buffer, 1024); }
                finally { Marshal.Release(unknown); }
                return buffer.ToString();
            }
            catch (Exception mne)
            {
                EventLogger.TraceError(mne.Message, mne);
                return null;
            }
        }

        /// <summary>
        /// Sets the value of the property to/of the MAPI Object
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propertyTag">MAPI Property Tag (e.g. PR_SUBJECT)</param>
        /// <param name="value">The value for the tag</param>

        public static void SetMessageProperty(object mapiObject, uint propertyTag, string value)
        {
            EventLogger.Trace(String.Format("SetMessageProperty([{0:X}])", propertyTag));
            IntPtr unknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr imapiProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr ptrProp = IntPtr.Zero;
            if (mapiObject == null)
                return;

            try
            {
                // GetIUnknownForObject adds a COM reference; the finally block releases it.
                unknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);

                // IMessage is queried first and IMailUser only if that fails, so contacts and
                // address-book entries work as well as messages. Either success leaves the pointer
                // in message.
                if (Marshal.QueryInterface(unknown, ref Message, out message) != S_OK &&
                    Marshal.QueryInterface(unknown, ref MailUser, out message) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return;
                }


                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out imapiProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return;
                }

                if (imapiProp == IntPtr.Zero)
                    return;

                //First get the IMAPI wrapper
                HrGetOneProp(imapiProp, propertyTag, out ptrProp);
                if (ptrProp == IntPtr.Zero)
                {
                    prop = new SPropValue();
                }
                else
                {
                    prop = (SPropValue)Marshal.PtrToStructure(ptrProp, typeof(SPropValue));
                    MAPIFreeBuffer(ptrProp);
                    ptrProp = IntPtr.Zero;
                }

                //convert the string into a valid MAPI string 
                prop.ulPropTag = propertyTag;
                prop.dwAlignPad = 0;

                // The text is stored in the ANSI code page; characters outside it do not survive.
                IntPtr ptrStr = Marshal.StringToHGlobalAnsi(value);
                prop.Value = ptrStr.ToInt64(); //work directly on the pointer
                ptrProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                Marshal.StructureToPtr(prop, ptrProp, true);

                //and finally set the value and overwrite the original value with our own value
                HrSetOneProp(imapiProp, ptrProp);

                // Both allocations only need to live until HrSetOneProp returns, so they are freed
                // here rather than in finally.
                Marshal.FreeHGlobal(ptrProp);
                ptrProp = IntPtr.Zero;
                if (ptrStr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrStr);
                }
            }
            catch
            {
                // Failures are swallowed; callers get no signal that nothing was written.
                return;
            }
            finally
            {
                //free up any reamining bits
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                // Interfaces are released in the reverse order of acquisition.
                if (imapiProp != IntPtr.Zero)
                    Marshal.Release(imapiProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Sets the value of the property to/of the MAPI Object
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propertyTag">MAPI Property Tag (e.g. PR_SUBJECT)</param>
        /// <param name="value">The value for the tag</param>
        public static void SetMessageProperty(object mapiObject, uint propertyTag, long value)
        {
            EventLogger.Trace(String.Format("SetMessageProperty([{0:X}])", propertyTag));
            IntPtr unknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr imapiProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr ptrProp = IntPtr.Zero;

            if (mapiObject == null)
                return;

            try
            {
                unknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);

                if (Marshal.QueryInterface(unknown, ref Message, out message) != S_OK &&
                    Marshal.QueryInterface(unknown, ref MailUser, out message) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return;
                }

                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out imapiProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return;
                }


                if (imapiProp == IntPtr.Zero)
                    return;

                //First get the IMAPI wrapper
                HrGetOneProp(imapiProp, propertyTag, out ptrProp);
                if (ptrProp == IntPtr.Zero)
                {
                    prop = new SPropValue();
                }
                else
                {
                    prop = (SPropValue)Marshal.PtrToStructure(ptrProp, typeof(SPropValue));
                    MAPIFreeBuffer(ptrProp);
                    ptrProp = IntPtr.Zero;
                }

                prop.ulPropTag = propertyTag;
                prop.dwAlignPad = 0;
                // The number goes into Value as is. For a 32-bit PT_LONG tag on little-endian x86,
                // the low 4 bytes are what MAPI reads: e.g. 5 is stored as 05 00 00 00 followed by
                // zero padding.
                prop.Value = value;
                ptrProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                Marshal.StructureToPtr(prop, ptrProp, true);
                //and finally set the value and overwrite the original value with our own value
                HrSetOneProp(imapiProp, ptrProp);
                // Freed right after the set call; the finally block then only sees IntPtr.Zero.
                Marshal.FreeHGlobal(ptrProp);
                ptrProp = IntPtr.Zero;

            }
            catch
            {
                // Errors are swallowed, as in the string overload.
                return;
            }
            finally
            {
                //free up any reamining bits
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                if (imapiProp != IntPtr.Zero)
                    Marshal.Release(imapiProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Sets the value of the property to/of the MAPI Object
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propSet">The GUID to identify the property</param>
        /// <param name="name">A property must have a name</param>
        /// <param name="value">The new value ofr the property</param>
        public static void SetMessageNamedProperty(object mapiObject, uint propSet, string name, string value)
        {
            // A zero ID means the name could not be resolved; in that case nothing is written.
            uint namedId = GetMessageNamedPropertyID(mapiObject, propSet, name);
            if (namedId != 0)
            {
                SetMessageProperty(mapiObject, namedId, value);
            }
        }

        /// <summary>
        /// Gets the value of a custom property from a MAPI Object
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propSet">The GUID to identify the property</param>
        /// <param name="name">A property must have a name</param>
        /// <returns>The value stored in the property's tag, null if the property can not be found</returns>
        public static string GetMessageNamedProperty(object mapiObject, uint propSet, string name)
        {
            uint namedId = GetMessageNamedPropertyID(mapiObject, propSet, name);
            if (namedId != 0)
            {
                return GetMessageProperty(mapiObject, namedId);
            }
            // null means the named ID couldn't be resolved. This is distinct from an empty string,
            // which means resolved but empty.
            return null;
        }

        /// <summary>
        /// Gets the PropID of a named MAPI ItemProperty
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propSet">The GUID to identify the property</param>
        /// <param name="name">The name of the property, may not be null or emtpy</param>
        /// <returns>0 if no proptag can be found, else a uint containing the PropTag</returns>
        public static uint GetMessageNamedPropertyID(object mapiObject, uint propSet, string name)
        {
            // A null object short-circuits before any COM call.
            if (mapiObject == null)
                return 0;
            IntPtr unknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr imapiProp = IntPtr.Zero;
            IntPtr ptrProp = IntPtr.Zero;
            if (mapiObject == null)
                return 0;
            try
            {
                unknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);

                // The same interface fallback as in SetMessageProperty: IMessage first, then
                // IMailUser.
                if (Marshal.QueryInterface(unknown, ref Message, out message) != S_OK &&
                    Marshal.QueryInterface(unknown, ref MailUser, out message) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return 0;
                }

                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out imapiProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return 0;
                }

                if (imapiProp == IntPtr.Zero)
                    return 0;

                //And find the namedPropID, will create a new one if no ID can be found
                return GetNamedPropID2(imapiProp, propSet, name);
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                if (imapiProp != IntPtr.Zero)
                    Marshal.Release(imapiProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Gets the value of a named MAPI ItemProperty
        /// </summary>
        /// <param name="mapiObject">Outlook object (may be a mail item, contact, etc.)</param>
        /// <param name="propSet">The GUID to identify the property</param>
        /// <param name="namedId">The ID of the property</param>
        /// <returns>The value of the property, empty if no value is set, null if the property can not be found</returns>
        public static string GetMessageNamedProperty(object mapiObject, uint propSet, uint namedId)
        {
            // Return convention: "" for a null object, an unset property or an exception; null
            // when an interface query or the ID lookup fails.
            string strUnicode = "";
            if (mapiObject == null) return "";

            IntPtr pUknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr pIMAPIProp = IntPtr.Zero;
            SPropValue structProp;
            IntPtr ptrProp = IntPtr.Zero;
            if (mapiObject == null)
                return "";
            try
            {
                pUknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);

                if (Marshal.QueryInterface(pUknown, ref Message, out message) != S_OK
                    && Marshal.QueryInterface(pUknown, ref MailUser, out message) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return null;
                }

                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out pIMAPIProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return null;
                }

                if (pIMAPIProp == IntPtr.Zero)
                    return "";

                //And find the namedPropID, will create a new one if no ID can be found
                uint propTag = GetNamedPropID(pIMAPIProp, propSet, namedId);
                if (propTag == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return null; //return since the propTag is invalid
                }

                //retrieve the IMAPI (warpper)
                HrGetOneProp(pIMAPIProp, propTag, out ptrProp);
                // An absent value is reported as empty, not null, so callers can tell "unset" from
                // "unresolvable".
                if (ptrProp == IntPtr.Zero)
                    return ""; //return empty -> no value set

                //read the value store in the NamedProperty
                structProp = (SPropValue)Marshal.PtrToStructure(ptrProp, typeof(SPropValue));

                //PT_SYSTIME values are returned as a date
                if ((structProp.ulPropTag & 0x00000040) == 0x00000040)
                {
                    return DateTime.FromFileTimeUtc(structProp.Value).ToString();
                }

                //PT_LONG and PT_I8 values are returned as numbers
                uint propType = structProp.ulPropTag & 0xFFFF;
                if (propType == 0x0003)
                    return ((int)structProp.Value).ToString();
                if (propType == 0x0014)
                    return structProp.Value.ToString();

                // Any other type is read as a pointer to an ANSI string inside the MAPI buffer. It
                // has to be copied here, before finally frees that buffer.
                strUnicode = Marshal.PtrToStringAnsi(new IntPtr(structProp.Value));
                return strUnicode;
            }
            catch
            {
                return "";
            }
            finally
            {
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                if (pIMAPIProp != IntPtr.Zero)
                    Marshal.Release(pIMAPIProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (pUknown != IntPtr.Zero)
                    Marshal.Release(pUknown);
            }
        }

        /// <summary>
        /// Sets the value of a custom property of a MAPI Object
        /// </summary>
        /// <param name="mapiObject">A managed Outlook object (e.g. a MailItem)</param>
        /// <param name="propSet">A valid GUID to describe the property set</param>
        /// <param name="namedId">The ID of the property</param>
        /// <param name="value">The value of the property</param>
        /// <returns>True on success</returns>
        public static bool SetMessageNamedProperty(object mapiObject, uint propSet, uint namedId, string value)
        {
            // Returns false on a null object, on failed interface queries, on an unresolved ID or
            // on an exception.
            if (mapiObject == null) return false;

            IntPtr unknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr imapiProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr ptrProp = IntPtr.Zero;
            if (mapiObject == null)
                return false;

            try
            {
                unknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);


                if (Marshal.QueryInterface(unknown, ref Message, out message) != S_OK
                    && Marshal.QueryInterface(unknown, ref MailUser, out message) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return false;
                }

                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out imapiProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return false;
                }

                if (imapiProp == IntPtr.Zero)
                    return false;

                //And find the namedPropID, will create a new one if no ID can be found
                uint propTag = GetNamedPropID(imapiProp, propSet, namedId);
                if (propTag == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return false; //return since the propTag is invalid
                }

                //First get the IMAPI wrapper
                HrGetOneProp(imapiProp, propTag, out ptrProp);
                // Any old value is discarded; it is read only so its buffer can be freed.
                if (ptrProp != IntPtr.Zero)
                {
                    MAPIFreeBuffer(ptrProp);
                    ptrProp = IntPtr.Zero;
                }

                //convert the string into a valid MAPI string 
                prop = new SPropValue();
                prop.ulPropTag = propTag;
                prop.dwAlignPad = 0;

                IntPtr ptrStr = Marshal.StringToHGlobalAnsi(value);
                prop.Value = ptrStr.ToInt64(); //work directly on the pointer
                ptrProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                // fDeleteOld is false because ptrProp is fresh memory with nothing to destroy.
                Marshal.StructureToPtr(prop, ptrProp, false);

                //and finally set the value and overwrite the original value with our own value
                EventLogger.Trace("HrSetOneProp (set): " + value);
                HrSetOneProp(imapiProp, ptrProp);


                Marshal.FreeHGlobal(ptrProp);
                ptrProp = IntPtr.Zero;
                if (ptrStr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrStr);
                }
                // The read-back opens and releases its own interfaces; it exists only for the
                // trace output.
                EventLogger.Trace("HrSetOneProp (result): " + GetMessageNamedProperty(mapiObject, propSet, namedId));
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                //free up any reamining bits
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                if (imapiProp != IntPtr.Zero)
                    Marshal.Release(imapiProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Sets the value of a custom property of a MAPI Object
        /// </summary>
        /// <param name="mapiObject">A managed Outlook object (e.g. a MailItem)</param>
        /// <param name="propSet">A valid GUID to describe the property set</param>
        /// <param name="namedId">The ID of the property</param>
        /// <param name="value">The value of the property</param>
        /// <returns>True on success</returns>
        public static bool SetMessageNamedProperty(object mapiObject, uint propSet, uint namedId, long value)
        {
            if (mapiObject == null) return false;
            IntPtr unknown = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr imapiProp = IntPtr.Zero;
            SPropValue prop;
            IntPtr ptrProp = IntPtr.Zero;
            if (mapiObject == null)
                return false;
            try
            {
                unknown = Marshal.GetIUnknownForObject(mapiObject);
                Guid Message = new Guid(IID_IMessage);
                Guid MailUser = new Guid(IID_IMailUser);
                if (Marshal.QueryInterface(unknown, ref Message, out message) != S_OK
                    && Marshal.QueryInterface(unknown, ref MailUser, out message) != S_OK )
                {
                    EventLogger.Trace("Query for interface IMessage failed.");
                    return false;
                }

                //Retrieve the IMAPIProp interface from the IMessage
                Guid IMAPIProplGuid = new Guid(IID_IMAPIProp);
                if (Marshal.QueryInterface(message, ref IMAPIProplGuid, out imapiProp) != S_OK)
                {
                    EventLogger.Trace("Query for interface IMAPIProperty failed.");
                    return false;
                }

                if (imapiProp == IntPtr.Zero)
                    return false;

                //And find the namedPropID, will create a new one if no ID can be found
                uint propTag = GetNamedPropID(imapiProp, propSet, namedId);
                if (propTag == 0)
                {
                    EventLogger.Trace("GetNamedPropID failed.");
                    return false; //return since the propTag is invalid
                }

                //First get the IMAPI wrapper
                HrGetOneProp(imapiProp, propTag, out ptrProp);
                // This overload writes only when the property already has a value. It keeps the
                // existing tag and type and replaces only Value. It returns false when nothing
                // was written.
                if (ptrProp != IntPtr.Zero)
                {
                    prop = (SPropValue)Marshal.PtrToStructure(ptrProp, typeof(SPropValue));
                    MAPIFreeBuffer(ptrProp);
                    // Value is copied 64 bits wide; for a 32-bit type only the low half is
                    // significant.
                    prop.Value = value; //work directly on the pointer
                    ptrProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
                    Marshal.StructureToPtr(prop, ptrProp, false);
                    HrSetOneProp(imapiProp, ptrProp);
                    Marshal.FreeHGlobal(ptrProp);
                    ptrProp = IntPtr.Zero;
                }
                else
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                //free up any reamining bits
                if (ptrProp != IntPtr.Zero)
                    MAPIFreeBuffer(ptrProp);
                if (imapiProp != IntPtr.Zero)
                    Marshal.Release(imapiProp);
                if (message != IntPtr.Zero)
                    Marshal.Release(message);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
        }
    }
}
