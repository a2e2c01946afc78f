using System.IO;
using Cylanex.Interop;


namespace AudioInternal {
    internal static class ProcessNameLookup {
        public static (string name, string path) ResolveProcessName(uint pid)
        {
            // 4096 is passed as the access mask; a failed open returns empty name and path, which
            // makes a capture invalid.
            var intPtr = Win32.OpenProcess(4096u, false, pid);
            if (intPtr == IntPtr.Zero)
            {
                return ("", "");
            }

            try
            {
                var stringBuilder = new System.Text.StringBuilder(1024);
                // Passed by ref: holds buffer capacity in, characters written out.
                var nSize = (uint)stringBuilder.Capacity;
                if (Win32.QueryFullProcessImageName(intPtr, 0u, stringBuilder, ref nSize))
                {
                    var text = stringBuilder.ToString();
                    return (Path.GetFileNameWithoutExtension(text), text);
                }

                return ("", "");
            }
            finally
            {
                Win32.CloseHandle(intPtr);
            }
        }
    }
}
