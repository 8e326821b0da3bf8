/*
 * Keeps a reference to the cCANopen instance it was created with. Disposing only drops that
 * reference; nothing else is released.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
namespace CANopenDotNET
{
    public class cOD : IDisposable
    {
#region "Members"

        protected cCANopen m_Instance;

#endregion

#region "Methods"
        private void DestroyInstance()
        {
            m_Instance = null;
        }
        //Instance should be memorized
        //  m_Instance is for internal use only!
        protected internal cOD(cCANopen Instance_p)
        {
            m_Instance = Instance_p;
        }
#endregion

#region "IDisposable Support"
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing_p)
        {
            // Only an explicit Dispose() clears m_Instance; a call with false changes nothing.
            if (Disposing_p)
            {
                DestroyInstance();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed once the reference is dropped.
            GC.SuppressFinalize(this);
        }
#endregion

    }
}
