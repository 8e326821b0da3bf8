/*
 * Producer handle that keeps only a reference to its owning instance. Disposing it drops that
 * reference.
 */
using System;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
    public class cEmergencyProducer : IDisposable
    {
        protected cCANopen m_Instance;
        private void SafeFree()
        {
            m_Instance = null;
        }
        protected internal cEmergencyProducer(cCANopen Instance_p)
        {
            m_Instance = Instance_p;
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Only explicit disposal clears the reference, because the instance is a managed
                // object.
                SafeFree();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
