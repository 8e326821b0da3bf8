using System;
using System.Resources;

namespace CANopenDotNET
{
    public class cCANopenException : System.ApplicationException
    {
        public CANopenDotNET.Enums.enumCopKernel m_ErrorCode;

        public static string GetErrorDescription(CANopenDotNET.Enums.enumCopKernel ErrorCode_p)   
        {
            string strErrorDesc = null;
            switch (ErrorCode_p)
            {
                case CANopenDotNET.Enums.enumCopKernel.kSuccessful:
                    strErrorDesc = "No error occured";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kIllegalInstance:
                    strErrorDesc = "The CANopen instance does not exist or was already initialized";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kNoFreeInstance:
                    strErrorDesc = "The maximum number of CANopen instances has been reached";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kInvalidNodeId:
                    strErrorDesc = "An invalid node ID was specified.";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kNoResource:
                    strErrorDesc = "A resource of the operating system could not be created";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kInvalidParam:
                    strErrorDesc = "Invalid parameters were specified";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvInitError:
                    strErrorDesc = "An error occurred while initializing the CAN driver (e.g. the selected hardware is not present)";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvInvalidDriverType:
                    strErrorDesc = "An invalid driver type was requested, the requested hardware is not present or no free device is available";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvDriverNotFound:
                    strErrorDesc = "The necessary driver DLL (e.g. USBCAN32.DLL or ETHCAN.DLL) was not found";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvInvalidParam:
                    strErrorDesc = "Version of CDRVWRAP.DLL is less than V4.0 but CAN channel > 0 requested";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvInvalidDevNumber:
                    strErrorDesc = "An invalid device number was specified";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCdrvDevAlreadyInUse:
                    strErrorDesc = "The device which was selected is already in use";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCobAlreadyExist:
                    strErrorDesc = "The requested COB-ID exists already. This may occur if a SDO client to the very same SDO server has been created before and was not disposed yet";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCobCdrvStateSet:
                    strErrorDesc = "The CAN driver changed its state";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kCobRestrictedCanId:
                    strErrorDesc = "The value for the COB-ID is a restricted CAN-ID according to CiA-301.";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kSdocInvalidParam:
                    strErrorDesc = "Invalid parameters were specified for the SDO client";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kSdocClientNotExist:
                    strErrorDesc = "The selected SDO client does not exist in the object dictionary";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kSdocBusy:
                    strErrorDesc = "The SDO client is busy, i.e. a transfer is already running";
                    break;
                case CANopenDotNET.Enums.enumCopKernel.kSdocNoFreeEntry:
                    strErrorDesc = "No free SDO client index available";
                    break;
                default:
                    strErrorDesc = "Unknown error";
                    break;
            }
            strErrorDesc = strErrorDesc + " (" + ErrorCode_p.ToString() + ")";
            return strErrorDesc;
        }
    }
}
