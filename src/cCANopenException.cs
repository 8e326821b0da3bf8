/*
 * Wraps a CANopen kernel error code in an exception whose message is a readable description
 * followed by the code in parentheses. Both constructors lead to the one taking enumCopKernel.
 * That constructor builds the message through the static GetErrorDescription and then stores the
 * code in m_ErrorCode. A handler can then show the message and still branch on the exact code.
 */
using System;
using System.Resources;

namespace CANopenDotNET
{
    /// <summary>
    /// Derives from ApplicationException, so handlers that catch that type, or Exception, also
    /// catch this one.
    /// </summary>
    public class cCANopenException : System.ApplicationException
    {
        /// <summary>
        /// Public and writable. The constructor sets it to the code that produced the message, so
        /// handlers can test the code instead of parsing the message text.
        /// </summary>
        public enumCopKernel m_ErrorCode;

        /// <summary>
        /// Initializes the exception with the error code and its description as the message.
        /// </summary>
        /// <param name="ErrorCode_p">The error code.</param>
        public cCANopenException(enumCopKernel ErrorCode_p) : base(GetErrorDescription(ErrorCode_p))
        {
            // By this point the base constructor has already built the message from this same
            // code, so the message and the field agree unless the field is reassigned later.
            m_ErrorCode = ErrorCode_p;
        }

        /// <summary>
        /// Initializes the exception with an error code of the native stack.
        /// </summary>
        /// <param name="ErrorCode_p">The error code.</param>
        public cCANopenException(tCopKernel ErrorCode_p) : this((enumCopKernel)ErrorCode_p)
        {
        }

        /// <summary>
        /// Static so that the constructor initializer can call it before the instance exists.
        /// Callers can also use it to format a code without throwing an exception.
        /// </summary>
        public static string GetErrorDescription(enumCopKernel ErrorCode_p)   
        {
            // Every branch of the switch below, default included, assigns a string, so this null
            // never reaches the concatenation.
            string strErrorDesc = null;
            switch (ErrorCode_p)
            {
                case enumCopKernel.kSuccessful:
                    strErrorDesc = "No error occured";
                    break;
                case enumCopKernel.kIllegalInstance:
                    strErrorDesc = "The CANopen instance does not exist or was already initialized";
                    break;
                case enumCopKernel.kNoFreeInstance:
                    strErrorDesc = "The maximum number of CANopen instances has been reached";
                    break;
                case enumCopKernel.kInvalidNodeId:
                    strErrorDesc = "An invalid node ID was specified.";
                    break;
                case enumCopKernel.kNoResource:
                    strErrorDesc = "A resource of the operating system could not be created";
                    break;
                case enumCopKernel.kInvalidParam:
                    strErrorDesc = "Invalid parameters were specified";
                    break;
                case enumCopKernel.kCdrvInitError:
                    strErrorDesc = "An error occurred while initializing the CAN driver (e.g. the selected hardware is not present)";
                    break;
                case enumCopKernel.kCdrvInvalidDriverType:
                    strErrorDesc = "An invalid driver type was requested, the requested hardware is not present or no free device is available";
                    break;
                case enumCopKernel.kCdrvDriverNotFound:
                    strErrorDesc = "The necessary driver DLL (e.g. USBCAN32.DLL or ETHCAN.DLL) was not found";
                    break;
                case enumCopKernel.kCdrvInvalidParam:
                    strErrorDesc = "Version of CDRVWRAP.DLL is less than V4.0 but CAN channel > 0 requested";
                    break;
                case enumCopKernel.kCdrvInvalidDevNumber:
                    strErrorDesc = "An invalid device number was specified";
                    break;
                case enumCopKernel.kCdrvDevAlreadyInUse:
                    strErrorDesc = "The device which was selected is already in use";
                    break;
                case enumCopKernel.kCobAlreadyExist:
                    strErrorDesc = "The requested COB-ID exists already. This may occur if a SDO client to the very same SDO server has been created before and was not disposed yet";
                    break;
                case enumCopKernel.kCobCdrvStateSet:
                    strErrorDesc = "The CAN driver changed its state";
                    break;
                case enumCopKernel.kCobRestrictedCanId:
                    strErrorDesc = "The value for the COB-ID is a restricted CAN-ID according to CiA-301.";
                    break;
                case enumCopKernel.kSdocInvalidParam:
                    strErrorDesc = "Invalid parameters were specified for the SDO client";
                    break;
                case enumCopKernel.kSdocClientNotExist:
                    strErrorDesc = "The selected SDO client does not exist in the object dictionary";
                    break;
                case enumCopKernel.kSdocBusy:
                    strErrorDesc = "The SDO client is busy, i.e. a transfer is already running";
                    break;
                case enumCopKernel.kSdocNoFreeEntry:
                    strErrorDesc = "No free SDO client index available";
                    break;
                // Any code without its own case gets this generic text, and the code appended
                // after the switch still tells such codes apart.
                default:
                    strErrorDesc = "Unknown error";
                    break;
            }
            // Appends the code's ToString text. For example, kSdocBusy gives "The SDO client is
            // busy, i.e. a transfer is already running (kSdocBusy)", and kSuccessful gives "No
            // error occured (kSuccessful)".
            strErrorDesc = strErrorDesc + " (" + ErrorCode_p.ToString() + ")";
            return strErrorDesc;
        }
    }
}
