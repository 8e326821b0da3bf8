/*
 * Holds device identity values as five signed ints plus name and version strings.
 */
using System;
namespace CANopenDotNET
{
	public struct tIdentParam
	{
		public int m_dwDeviceType;
		public int m_dwVendorId;
		public int m_dwProductCode;
		public int m_dwRevision;
		public int m_dwSerNum;
		public String m_sDevName;
		public String m_sHwVersion;
		public String m_sSwVersion;
	}
}
