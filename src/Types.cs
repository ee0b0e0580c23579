/*
 * Declares the structs that the module passes by pointer: the controller and a native GUID. It
 * also declares the load-support types: a holder for the load's error-message handle, the load
 * exceptions, and ModuleUninitializer. ModuleUninitializer is a single process-wide instance that
 * runs its registered handlers in reverse order when the process exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// what KGetSqlBulkImExport() hands the host; its calls are Module1's functions with the controller as t
internal struct ISqlBulkImExport
{
}

// the controller: an ISqlBulkImExport of 4 bytes (@new(4u))
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct K_SqlBulkImExportCtrl
{
    /// <summary>
    /// The only field is an empty struct, so the size of 4 comes from the StructLayout attribute
    /// alone.
    /// </summary>
    public ISqlBulkImExport sqlBulkImExport;
}

// a native GUID: 16 bytes
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    /// <summary>
    /// Eight fixed bytes bring the struct to 16 bytes, the layout the tests build for
    /// Module1.FromGUID.
    /// </summary>
    public fixed byte Data4[8];
}

namespace CrtImplementationDetails
{
    // holds the GCHandle of the load's error message
    internal struct gcroot
    {
        public nint handle;
    }

    internal struct LanguageSupport
    {
        public gcroot errorMessage;
    }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; }
    }

    // calls its handlers, the last added first, when the process exits
    internal sealed class ModuleUninitializer
    {
        /// <summary>
        /// Created on first use of the class. Its constructor subscribes to ProcessExit, so the
        /// process has one subscription.
        /// </summary>
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        /// <summary>
        /// A Stack enumerates from the most recently pushed item, so handlers run last added first.
        /// They all run under the same lock that AddHandler takes.
        /// </summary>
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (handlers)
            {
                foreach (EventHandler handler in handlers)
                {
                    handler(source, arguments);
                }
            }
        }
    }

    internal class ThisModule
    {
    }

    internal enum __scrt_native_startup_state
    {
        uninitialized,
        initializing,
        initialized
    }
}
