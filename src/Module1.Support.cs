using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

// Module1's state and helpers: the controller's constructor, the WHERE clauses of the selects, the
// import of one Btr file, and the module's start and exit
internal partial class Module1
{
    /// <summary>
    /// Set by KGetSqlBulkImExport on its first successful call and returned as is after that.
    /// </summary>
    internal static unsafe ISqlBulkImExport* gpkSqlBulkImExport;

    // the default domain
    internal static bool InitializedPerProcess;
    internal static bool InitializedNative;
    internal static bool InitializedNativeFromModuleStart;

    // this domain
    internal static bool UninitializeOnUnload;
    /// <summary>
    /// Set to 1 by the first DomainUnload that gets past its check. Interlocked.Exchange lets only
    /// one caller through.
    /// </summary>
    internal static int Uninitialized;
    /// <summary>
    /// Raised by Initialize and lowered by DomainUnload or Cleanup. The caller that brings it to 0
    /// also tears down the default domain state.
    /// </summary>
    internal static int DomainCount;
    /// <summary>
    /// DomainUnload does nothing while this is 0. InitializeAppDomain sets it only after the unload
    /// handler is registered.
    /// </summary>
    internal static int Initialized;

    // the lock: its GCHandle and its references
    internal static nint LockHandle;
    /// <summary>
    /// The lock handle is freed when this count drops back to 0.
    /// </summary>
    internal static int LockRefCount;

    // the process atexit list
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_m;

    /// <summary>
    /// 0 means no list is set up, and RunExitList then returns without touching the list pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size;

    // no DllMain call under way
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// While HasNativeCode returns false, NeedsInitialization never reads this state.
    /// </summary>
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    // the C++ module's own start
    [ModuleInitializer]
    internal static unsafe void ModuleStart()
    {
        // The LanguageSupport holds a GCHandle to the current error message. The finally frees
        // that handle whether or not Initialize throws.
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            DestructLanguageSupport(&languageSupport);
        }
    }

    /// <summary>
    /// Zeroes the whole struct in place. t must point to writable memory of at least that struct's
    /// size.
    /// </summary>
    internal static unsafe K_SqlBulkImExportCtrl* ConstructSqlBulkImExportCtrl(K_SqlBulkImExportCtrl* t)
    {
        *t = default;
        return t;
    }

    // " WHERE psColumn IN ('id', …)" for the Hersteller ids or short names, or the customer ids
    internal static unsafe string BuildHerstellerWhere(K_SqlBulkImExportCtrl* t, string psColumn, K_String_List* psIDs)
    {
        // Builds, for example, the ids "1" and "2" with psColumn HST_ID into " WHERE HST_ID IN
        // ('1', '2')".
        var ids = new List<string>();
        K_String_ListIterator it;
        for (IteratorStart(&it, (K_String_ListBase*)psIDs); IteratorHasItem(&it); IteratorNext(&it))
        {
            // A quote inside an id is doubled, so O'Neil becomes 'O''Neil' and stays one SQL
            // string literal.
            ids.Add("'" + ToNetString(IteratorItem(&it)).Replace("'", "''") + "'");
        }
        // psColumn goes into the SQL unquoted. Every caller shown passes a literal column name.
        return " WHERE " + psColumn + " IN (" + string.Join(", ", ids) + ")";
    }

    // the same for the Profilgruppen ids
    internal static unsafe string BuildProfilgruppenWhere(K_SqlBulkImExportCtrl* t, string psColumn, K_String_List* psProfilgruppenIDs)
    {
        return BuildHerstellerWhere(t, psColumn, psProfilgruppenIDs);
    }

    // the same for the Beschichter ids
    internal static unsafe string BuildBeschichterWhere(K_SqlBulkImExportCtrl* t, string psColumn, K_String_List* psBeschichterIDs)
    {
        return BuildHerstellerWhere(t, psColumn, psBeschichterIDs);
    }

    // replaces the rows of the table psTableName by those of the Btr file psFile (DataSet XML), in one
    // transaction: a failed bulk copy rolls the DELETE back
    internal static unsafe void ImportBtrFile(K_SqlBulkImExportCtrl* t, string psTableName, string psFile, SqlConnection c_conn)
    {
        // ReadXml runs before the transaction starts, so a file that cannot be read throws before
        // any row is deleted.
        var ds = new DataSet();
        ds.ReadXml(psFile);
        // QuoteTableName doubles any "]", so a name with a bracket stays one bracketed identifier:
        // a]b gives [a]]b].
        string sTable = "[" + QuoteTableName(psTableName) + "]";

        using (SqlTransaction c_transaction = c_conn.BeginTransaction())
        {
            SqlCommand c_command = c_conn.CreateCommand();
            c_command.Transaction = c_transaction;
            // The DELETE and every bulk copy share c_transaction. Leaving the using block without
            // Commit rolls back the DELETE too.
            c_command.CommandText = "DELETE FROM " + sTable;
            // The timeout is in seconds, as is BulkCopyTimeout below.
            c_command.CommandTimeout = 1000;
            c_command.ExecuteNonQuery();

            // Every DataTable in the file is copied into the same destination table, sTable.
            foreach (DataTable table in ds.Tables)
            {
                using (var bulkCopy = new SqlBulkCopy(c_conn, SqlBulkCopyOptions.Default, c_transaction))
                {
                    bulkCopy.DestinationTableName = sTable;
                    bulkCopy.BulkCopyTimeout = 1000;
                    foreach (DataColumn column in table.Columns)
                    {
                        // Columns are mapped by name, so each column in the file must exist under
                        // the same name in the destination.
                        bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    }
                    bulkCopy.WriteToServer(table);
                }
            }

            // Commit is reached only after all tables of the file have been copied.
            c_transaction.Commit();
        }
    }

    internal static unsafe void InitializeAppDomain(LanguageSupport* t)
    {
        // The default domain state comes first. The app-domain exit list, the unload handler and
        // the Initialized flag follow in that order.
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(t);
        }
        _initatexit_app_domain();
        InitializeUninitializer(t);
        // Initialized is set only after the unload handler is registered. DomainUnload ignores any
        // call made before this point.
        Initialized = 1;
        // This makes NeedsUninitialization true, so the last DomainUnload also runs
        // UninitializeDefaultDomain.
        UninitializeOnUnload = true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomain()
    {
        return AppDomain.CurrentDomain.IsDefaultAppDomain();
    }

    // this build has no native code
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeCode()
    {
        // Because this is false, NeedsInitialization reduces to "default domain and not yet
        // InitializedPerProcess".
        return false;
    }

    internal static unsafe void InitializeDefaultDomain()
    {
        // The process exit list must exist before InitializedPerProcess is set, because
        // UninitializeDefaultDomain runs it.
        _initatexit_m();
        DefaultDomainCallback(null);
        InitializedPerProcess = true;
    }

    internal static unsafe void UninitializeDefaultDomainIfNeeded()
    {
        if (NeedsUninitialization())
        {
            UninitializeDefaultDomain(null);
        }
    }

    internal static void AllocLockHandle(object value)
    {
        // A null value leaves LockHandle as it was, and SetLockObject has set it to 0 beforehand.
        if (value != null)
        {
            LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value));
        }
    }

    internal static object GetLockObject()
    {
        // Returns null while no lock handle is held.
        return LockHandle != 0 ? GCHandle.FromIntPtr(LockHandle).Target : null;
    }

    /// <summary>
    /// Precondition: LockHandle is set. RemoveLockRef calls this only when the count reaches 0.
    /// </summary>
    internal static void FreeLockHandle()
    {
        ((GCHandle)GetLockHandle()).Free();
        LockHandle = 0;
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    // calls the functions of an atexit list from its end back, frees the list and releases its lock reference
    private static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref uint size)
    {
        // A size of 0 means the list was never set up, so there is nothing to run or free.
        if (size == 0)
        {
            return;
        }
        // begin and end are stored encoded by EncodePointer, and each entry is encoded too, so all
        // of them are decoded before use.
        delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
        delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
        try
        {
            // Runs from the last entry back to the first, so functions run in the reverse order of
            // their addition. When begin equals end, nothing runs.
            while (--last >= first)
            {
                delegate*<void> function = (delegate*<void>)DecodePointer((void*)*last);
                if (function != null)
                {
                    function();
                }
            }
        }
        finally
        {
            // The finally frees the block and resets the list even if a function throws, and it
            // releases the lock reference taken by _initatexit_m or _initatexit_app_domain.
            Marshal.FreeHGlobal((IntPtr)first);
            begin = null;
            end = null;
            size = 0;
            ReleaseLockRef();
        }
    }
}
