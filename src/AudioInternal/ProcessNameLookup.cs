/*
 * Looks up a process's executable image path by pid through Win32 and returns it together with the
 * file name without its extension; Capture uses only the path.
 */
using System.IO;
using Cylanex.Interop;


namespace AudioInternal {
    internal static class ProcessNameLookup {
        public static (string name, string path) ResolveProcessName(uint pid)
        {
            // A failed open returns empty name and path, which makes a capture invalid.
            var handle = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero)
            {
                return ("", "");
            }

            try
            {
                // nSize goes in as the 1024-character capacity and comes back as the written
                // length. A longer path makes the query fail and yields empty strings.
                var buffer = new System.Text.StringBuilder(1024);
                var nSize = (uint)buffer.Capacity;
                if (Win32.QueryFullProcessImageName(handle, 0u, buffer, ref nSize))
                {
                    var path = buffer.ToString();
                    return (Path.GetFileNameWithoutExtension(path), path);
                }

                return ("", "");
            }
            finally
            {
                // The handle is closed on every path after a successful open, including a failed
                // query.
                Win32.CloseHandle(handle);
            }
        }
    }
}
