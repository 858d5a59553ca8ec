namespace BravaRex.HardwareAccess
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using BravaRex.Common;

    /// <summary>
    /// Updates global TSC bending map for the bending server
    /// </summary>
    public class TscBendingMap : IDisposable
    {
        /// <summary>
        /// Mapping name to get TSC bending value from HLOS side.
        /// </summary>
        private const string MappingName = @"Global\xtuTSCBend";

        /// <summary>
        /// Value to open map views to indicate write access.
        /// </summary>
        private const ushort SectionMapWrite = 0x2;

        /// <summary>
        /// Value to open map views to indicate read access.
        /// </summary>
        private const ushort SectionMapRead = 0x4;

        /// <summary>
        /// Value to map views with read-write access.
        /// </summary>
        private const uint PageReadWrite = 0x04;

        /// <summary>
        /// Mapping handle file won't be backed by the system paging file if this value is INVALID_HANDLE_VALUE
        /// </summary>
        private const int NoBackingFile = -1;

        /// <summary>
        /// Cleanup data
        /// </summary>
        private readonly IntPtr fileMapHandle;

        /// <summary>
        /// TSC bending value map.
        /// </summary>
        private readonly IntPtr mapViewHandle;

        /// <summary>
        /// True if the bending server mapping opened successfully.
        /// </summary>
        private readonly bool bendingMapActive;

        /// <summary>
        /// True if already disposed.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="TscBendingMap"/> class.
        /// Will create the bending map to set bending values if it hasn't been created yet
        /// </summary>
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke", Justification = "the code between the platform invoke method call and the GetLastWin32Error method call cannot explicitly or implicitly cause the error code to change")]
        public TscBendingMap()
        {
            // Both native buffers start at zero so the finally block frees only what was actually
            // allocated, whichever step throws.
            var securityDescriptor = IntPtr.Zero;
            var securityAttributesPtr = IntPtr.Zero;

            try
            {
                // Grant Read access to BUILTIN\Users and LOCALSYSTEM
                var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                // Only SectionMapRead is granted, to Users and LocalSystem, so processes that open
                // the mapping by name can read the value but cannot map it for writing.
                var discretionaryAcl = new DiscretionaryAcl(false, false, 2);
                discretionaryAcl.AddAccess(AccessControlType.Allow, usersSid, TscBendingMap.SectionMapRead, InheritanceFlags.None, PropagationFlags.None);
                discretionaryAcl.AddAccess(AccessControlType.Allow, localSystemSid, TscBendingMap.SectionMapRead, InheritanceFlags.None, PropagationFlags.None);
                // The descriptor carries only the DACL: owner, group and SACL are all null.
                var commonSecurityDescriptor = new CommonSecurityDescriptor(false, false, ControlFlags.DiscretionaryAclPresent, null, null, null, discretionaryAcl);

                // SECURITY_ATTRIBUTES holds a raw pointer, so the descriptor is converted to its
                // binary form and copied into unmanaged memory.
                var securityDescriptorBinary = new byte[commonSecurityDescriptor.BinaryLength];
                commonSecurityDescriptor.GetBinaryForm(securityDescriptorBinary, 0);
                securityDescriptor = Marshal.AllocHGlobal(securityDescriptorBinary.Length);
                Marshal.Copy(securityDescriptorBinary, 0, securityDescriptor, securityDescriptorBinary.Length);

                // Length must be the marshalled size of the struct. The struct's field order must
                // match the native layout because it goes through StructureToPtr. InheritHandle =
                // 1 makes the mapping handle inheritable by child processes.
                SecurityAttributes securityAttributes = new SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)), 
                    InheritHandle = 1, 
                    SecurityDescriptor = securityDescriptor
                };

                // Both unmanaged buffers only have to outlive the CreateFileMapping call, so the
                // finally block releases them once that call has returned.
                securityAttributesPtr = Marshal.AllocHGlobal(securityAttributes.Length);
                Marshal.StructureToPtr(securityAttributes, securityAttributesPtr, false);

                // Handle -1 means the section is backed by the paging file. It is exactly one
                // ulong (8 bytes) long and lives in the Global namespace. If the name already
                // exists, Win32 returns a handle to that existing mapping instead of failing.
                var hMapFile = NativeMethodsWrapper.CreateFileMapping(
                    new IntPtr(NoBackingFile),
                    securityAttributesPtr,
                    PageReadWrite,
                    0,
                    (uint)sizeof(ulong),
                    MappingName);

                // The error is captured straight after the call, before logging or other calls can
                // overwrite it. It is used only in the failure log.
                var resultCreateFileMap = Marshal.GetLastWin32Error();
                // CreateFileMapping signals failure with a null handle. IsHandleInvalid also
                // rejects -1.
                if (!IsHandleInvalid(hMapFile))
                {
                    // When TscBendServer.exe starts up in other user sessions, the MappingName for
                    // the other TscBendServer.exe process is actually
                    // /Sessions/<Session ID>/BaseNamedObjects/Global/xtuTSCBend.
                    // The call to MapViewOfFile will fail for such case, but we don't care since we don't need
                    // to use bending map with other user sessions.
                    var hMapView = NativeMethodsWrapper.MapViewOfFile(
                        hMapFile,
                        SectionMapWrite,
                        0,
                        0,
                        (uint)sizeof(ulong));

                    // On success both handles are kept until Dispose. The early return skips the
                    // bendingMapActive = false below.
                    if (!IsHandleInvalid(hMapView))
                    {
                        this.mapViewHandle = hMapView;
                        this.fileMapHandle = hMapFile;
                        this.bendingMapActive = true;

                        Log.LogImportant("TSC Bending Server Started");
                        return;
                    }
                    else
                    {
                        Log.LogError("Unable to create mapping for TSC bending server: {0}", Marshal.GetLastWin32Error());
                        // The view failed, so the mapping handle is closed here. The fields stay
                        // zero, so Dispose will not close it a second time.
                        NativeMethodsWrapper.CloseHandle(hMapFile);
                        hMapFile = IntPtr.Zero;
                    }
                }
                else
                {
                    Log.LogError("Unable to create TSC bending server: {0}", resultCreateFileMap);
                }

                // Every failure path ends here. Readonly fields can only be set in the
                // constructor, so the flag must be set now.
                this.bendingMapActive = false;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. The instance stays usable, but UpdateBendingValue
                // becomes a no-op.
                Log.LogError(ex.ToString() + "Unable to start TSC bending server - Exception Caught");
                this.bendingMapActive = false;
            }
            finally
            {
                if (securityDescriptor != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityDescriptor);
                    securityDescriptor = IntPtr.Zero;
                }

                if (securityAttributesPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityAttributesPtr);
                    securityAttributesPtr = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="TscBendingMap" /> class.
        /// </summary>
        ~TscBendingMap()
        {
            // The finalizer releases the same native handles as Dispose, because this class holds
            // only unmanaged handles.
            Dispose(false);
        }

        /// <summary>
        /// Updates the bending value in the bending map
        /// </summary>
        /// <param name="value">New tsc bending value.</param>
        public void UpdateBendingValue(ulong value)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TscBendingMap");
            }

            // This is not an error: without an active map, updates are silently dropped.
            if (!this.bendingMapActive)
            {
                // Open the bending map failed in the constructor. bending map is not available.
                // Exit the function.
                return;
            }

            if (!IsHandleInvalid(this.mapViewHandle))
            {
                // BitConverter uses machine byte order. On little-endian x86/x64, 0x0102 is stored
                // as 02 01 00 00 00 00 00 00 at the start of the view.
                byte[] bendValue = BitConverter.GetBytes(value);
                Marshal.Copy(bendValue, 0, this.mapViewHandle, bendValue.Length);
            }
        }

        /// <summary>
        /// Dispose implementation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Verify that an operating system handle is invalid.
        /// </summary>
        /// <param name="handle">IntPtr handle for verification.</param>
        /// <returns>Whether or not the handle is invalid.</returns>
        private static bool IsHandleInvalid(IntPtr handle)
        {
            // Zero is what CreateFileMapping and MapViewOfFile return on failure, and -1 is
            // INVALID_HANDLE_VALUE. Fields that were never assigned stay IntPtr.Zero and count as
            // invalid.
            return handle.Equals(IntPtr.Zero) || handle.Equals(new IntPtr(-1));
        }

        /// <summary>
        /// Dispose helper
        /// </summary>
        /// <param name="disposing">True if in the process of dispoing</param>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", Justification = "Stupid SCA wants the parameter there")]
        private void Dispose(bool disposing)
        {
            // The disposed flag keeps Dispose and the finalizer from releasing the handles twice.
            // The view is unmapped before the mapping handle is closed. The disposing argument is
            // not consulted.
            if (!this.disposed)
            {
                if (!IsHandleInvalid(this.mapViewHandle))
                {
                    NativeMethodsWrapper.UnmapViewOfFile(this.mapViewHandle);
                }

                if (!IsHandleInvalid(this.fileMapHandle))
                {
                    NativeMethodsWrapper.CloseHandle(this.fileMapHandle);
                }

                this.disposed = true;
            }
        }
        
        /// <summary>
        /// Structure which holds the security attributes
        /// </summary>
        private struct SecurityAttributes
        {
            /// <summary>
            /// Structure length
            /// </summary>
            public int Length;

            /// <summary>
            /// Pointer to the security descriptor
            /// </summary>
            public IntPtr SecurityDescriptor;

            /// <summary>
            /// Indicates whether the returned handle is inherited when a new process is created.
            /// </summary>
            public int InheritHandle;
        }
    }
}
