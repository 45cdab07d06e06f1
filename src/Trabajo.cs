/*
 * Puts started child processes into one shared Windows job object whose kill-on-close limit makes
 * the system end them once this program's process exits and its job handle closes. Asignar creates
 * and configures the job on its first call and keeps the handle in a static field. Every later
 * call only adds the given process to that same job.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CopieX {
    // Agrupa los procesos hijo en un "job" de Windows
    // con KILL_ON_JOB_CLOSE: si CopieX muere, el SO cierra el job y mata a los hijos.
    internal static class Trabajo {
        /// <summary>
        /// Handle of the single job, zero until the first Asignar call; it is never closed here, so
        /// it lives as long as the process.
        /// </summary>
        private static IntPtr job = IntPtr.Zero;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr a, string nombre);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int clase, IntPtr info, uint tam);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr proceso);

        [StructLayout(LayoutKind.Sequential)]
        private struct BASIC {
            public long a, b; public uint LimitFlags; public UIntPtr c, d;
            public uint e; public UIntPtr f; public uint g, h;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct IO { public ulong a, b, c, d, e, f; }
        [StructLayout(LayoutKind.Sequential)]
        private struct EXTENDED {
            public BASIC Basic; public IO Io;
            public UIntPtr m1, m2, m3, m4;
        }

        public static void Asignar(Process p) {
            try {
                if (job == IntPtr.Zero) {
                    // The job is unnamed with default security; only LimitFlags is set, and the
                    // rest of the record stays zero.
                    job = CreateJobObject(IntPtr.Zero, null);
                    var info = new EXTENDED();
                    info.Basic.LimitFlags = 0x2800; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE | JOB_OBJECT_LIMIT_BREAKAWAY_OK
                    int tam = Marshal.SizeOf(typeof(EXTENDED));
                    IntPtr ptr = Marshal.AllocHGlobal(tam);
                    Marshal.StructureToPtr(info, ptr, false);
                    SetInformationJobObject(job, 9 /*ExtendedLimitInformation*/, ptr, (uint)tam);
                    Marshal.FreeHGlobal(ptr);
                }
                // p must already be started, since its handle is needed; any exception in this
                // method is swallowed.
                AssignProcessToJobObject(job, p.Handle);
            } catch { }
        }
    }
}
