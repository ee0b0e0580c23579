/*
 * Builds SQL SELECT text that reads whole tables or filtered slices of them, lists a database's
 * user tables by name pattern, and imports a folder of per-table XML files over one connection.
 * Callers get the shared control object from KGetSqlBulkImExport and pass it as t to the
 * Build*Select methods. Each of those overwrites readCommand.CommandText with psCommand plus the
 * bracket-closed table name, then appends a WHERE, AND or ORDER BY fragment chosen by the
 * upper-cased table name. None of them executes anything. The rest is module start-up and
 * tear-down support: an error-message GCHandle, a domain counter, a reference-counted lock and
 * encoded exit-list buffers, used in the order ConstructLanguageSupport, Initialize, and later
 * DomainUnload or Cleanup.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Encoded end pointer of the app-domain exit list, written by _initatexit_app_domain to the
    /// same value as __onexitbegin_app_domain. FixedAddressValueType keeps this static field at one
    /// address for the life of the domain.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Capacity value of the app-domain exit list; zero until _initatexit_app_domain sets it to 32
    /// together with the 128-byte block it allocates.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the 128-byte block from Marshal.AllocHGlobal, held only in EncodePointer form; it
    /// has to go through DecodePointer before it can be followed.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    // ==================== External functions ====================

    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Counterpart of DecodePointer: a value encoded here is only usable after DecodePointer
    /// reverses it in the same process, which is why the exit-list fields never hold a plain
    /// address.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Allocates size bytes from the native heap, uninitialized. NativeMemory.Alloc throws
    /// OutOfMemoryException when it cannot allocate, and KGetSqlBulkImExport pairs each call with
    /// delete on failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void* @new(uint size)
    {
        return NativeMemory.Alloc(size);
    }

    [DllImport("vcruntime140.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void fg(void* p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void delete(void* pointer, uint size)
    {
        NativeMemory.Free(pointer);
    }

    /// <summary>
    /// Returns the address of the element at the current index inside the list's items array, not a
    /// copy. There is no bounds check, so call it only while IteratorHasItem is true; with count 3
    /// the valid indexes are 0, 1 and 2.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe K_LStringW* IteratorItem(K_String_ListIterator* t)
    {
        return t->list->list.items + t->index;
    }

    /// <summary>
    /// True while index is below the list's count. An empty list (count 0) gives false straight
    /// after IteratorStart, so a loop body never runs.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IteratorHasItem(K_String_ListIterator* t)
    {
        return t->index < t->list->list.count;
    }

    /// <summary>
    /// Moves one element forward and returns the same iterator so calls can be chained. It does not
    /// test for the end; IteratorHasItem does that.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe K_String_ListIterator* IteratorNext(K_String_ListIterator* t)
    {
        t->index++;
        return t;
    }

    [DllImport("KFramework.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_String_ListIterator* fk(K_String_ListIterator* p0);

    /// <summary>
    /// Binds the iterator to list and rewinds it to index 0. A walk runs IteratorStart, then
    /// IteratorItem and IteratorNext for as long as IteratorHasItem holds. The iterator keeps only
    /// the list pointer, so the list must stay alive and unchanged during the walk.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe K_String_ListIterator* IteratorStart(K_String_ListIterator* t, K_String_ListBase* list)
    {
        t->list = list;
        t->index = 0;
        return t;
    }

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ISystemSettings* fm(K_Settings* p0);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_Settings* KGetSettings();

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe IVersionManager* fn(K_Settings* p0);

    /// <summary>
    /// True only when count is zero. BuildMaterialpreiseSelect reaches it through a cast from
    /// K_String_List to decide whether a customer filter is needed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEmpty(K_List* t)
    {
        return t->count == 0;
    }

    [DllImport("KFramework.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringBase* fp(K_LStringBase* p0, char* p1, K_LStringBase* p2);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringBase* fq(K_LStringBase* p0, K_LStringBase* p1, char* p2);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fr(K_LStringW* p0, K_LStringBase* p1);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe IErrorHandler* KGetActiveErrorHandler();

    /// <summary>
    /// Win32 Unicode message box, stdcall. The arguments are the owner window, the text, the
    /// caption and the style flags, and the return value is the id of the button pressed.
    /// </summary>
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MessageBoxW(HWND__* p0, char* p1, char* p2, uint p3);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* MakeString(K_LStringW* p0, int p1);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* fs(K_LStringBase* p0);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ft(K_LStringBase* p0, char* p1, char* p2);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fr(K_LStringW* p0, char* p1);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_Resource* KGetResource();

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fu(K_Resource* p0, K_LStringW* p1, K_LStringW* p2);

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fr(K_LStringW* p0);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fv(K_LStringW* p0, K_LStringW* p1);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void fw(K_LStringW* p0);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void fx(K_LStringBase* p0);

    [DllImport("KFramework.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe K_LStringW* fr(K_LStringW* p0, K_LStringW* p1);

    /// <summary>
    /// Returns the raw character pointer held by the string object, without copying. It is valid
    /// only while that object lives and is not changed, which is why ToNetString copies from it at
    /// once.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe char* GetBuffer(K_LStringBase* t)
    {
        return t->buffer;
    }

    [DllImport("vcruntime140.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// UCRT cleanup that runs registered exit handlers and flushes streams without ending the
    /// process. UninitializeDefaultDomain calls it only when this module drove native startup.
    /// </summary>
    [DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// Suspends the calling thread for the given number of milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    /// <summary>
    /// Initializes the stack-protection cookie that the C runtime checks on return from protected
    /// native functions.
    /// </summary>
    [DllImport("vcruntime140.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);


    // ==================== Methods ====================

    internal static unsafe ISqlBulkImExport* AssignSqlBulkImExport(ISqlBulkImExport* t, ISqlBulkImExport* other)
    {
        // Returns t as it is; other is never read, so nothing from other reaches t.
        return t;
    }

    /// <summary>
    /// Lazily creates the single control object and caches it in gpkSqlBulkImExport. Every later
    /// call returns the cached pointer without allocating again.
    /// </summary>
    internal static unsafe ISqlBulkImExport* KGetSqlBulkImExport()
    {
        // Creation runs only while the cache is null. A null result also leaves the cache null, so
        // the next call tries again.
        if (gpkSqlBulkImExport == null)
        {
            // allocate K_SqlBulkImExportCtrl
            K_SqlBulkImExportCtrl* t = (K_SqlBulkImExportCtrl*)@new(4u);
            // Receives the constructed object, or null when the block pointer is null; it is
            // copied into the cache only after the try block.
            K_SqlBulkImExportCtrl* result;
            // Set only after the construction step returns, so the finally block can tell normal
            // completion from an exception thrown by the constructor.
            bool constructed = false;

            try
            {
                if (t != null)
                {
                    // ConstructSqlBulkImExportCtrl builds the object inside the 4-byte block, and
                    // its return value is what gets cached.
                    result = ConstructSqlBulkImExportCtrl(t);
                }
                else
                {
                    result = null;
                }
                constructed = true;
            }
            finally
            {
                // Reached with constructed false only when the constructor threw. The block is
                // freed and the exception goes on to the caller, so the cache stays null and no
                // memory is held.
                if (!constructed)
                {
                    delete(t, 4u);
                }
            }

            // The control object is cached through its ISqlBulkImExport view. Nothing in this
            // class frees it afterwards.
            gpkSqlBulkImExport = (ISqlBulkImExport*)result;
        }

        return gpkSqlBulkImExport;
    }

    /// <summary>
    /// Opens a connection, runs sp_help, keeps the user tables whose name (or owner.name) starts
    /// with a match for any pattern, and returns them sorted. t is only passed on to
    /// MatchesPattern.
    /// </summary>
    internal static unsafe string[] GetTableNames(
        K_SqlBulkImExportCtrl* t,
        string ConnectionString,
        Regex[] patterns,
        [MarshalAs(UnmanagedType.U1)] bool includeOwner)
    {
        // Collects matching names in the order the server returns them; sorting happens once at
        // the end.
        var tables = new List<string>();

        // A malformed connection string throws here in the constructor, and an unreachable server
        // throws from Open. In either case no table has been collected and the exception reaches
        // the caller.
        SqlConnection c_conn = new SqlConnection(ConnectionString);
        c_conn.Open();

        SqlCommand c_command = c_conn.CreateCommand();
        // With no arguments, sp_help's first result set lists one row per database object, with
        // name, owner and object type in columns 0, 1 and 2. Only that first result set is read.
        c_command.CommandText = "exec sp_help";
        // CommandTimeout counts seconds, so the listing may run up to 1000 seconds before a
        // timeout exception.
        c_command.CommandTimeout = 1000;
        SqlDataReader dr = c_command.ExecuteReader();

        // The if/do-while pair visits each row exactly once and does nothing when the result set
        // has no rows.
        if (dr.Read())
        {
            do
            {
                // Keeps only rows whose type text is exactly "user table". The == comparison is
                // ordinal and case-sensitive, so views and procedures are skipped.
                if (dr.GetString(2) == "user table")
                {
                    // Bare table name from column 0, used as the candidate when owners are not
                    // wanted.
                    string text = dr.GetString(0);
                    // With includeOwner the candidate becomes owner.name, e.g. dbo.KST_HERSTELLER.
                    // That combined text is what the patterns must match from its first character,
                    // so the patterns have to cover the owner part too.
                    if (includeOwner)
                    {
                        text = dr.GetString(1) + "." + dr.GetString(0);
                    }

                    // A table is kept when any pattern matches the start of its candidate text. An
                    // empty patterns array keeps none.
                    if (MatchesPattern(t, text, patterns))
                    {
                        tables.Add(text);
                    }
                }
            } while (dr.Read());
        }

        // The reader is closed before the connection; the connection cannot run another command
        // while the reader is open.
        dr.Close();
        c_conn.Close();

        // sort
        tables.Sort();

        // Returned in ascending order under the default string comparer. With owners included the
        // owner decides first, so dbo.Z comes before sales.A.
        return tables.ToArray();
    }

    /// <summary>
    /// Uses each Regex only for its pattern text. The text is unescaped, prefixed with ^ and
    /// compiled anew, so a match must begin at the first character of tablename but may end
    /// anywhere: KST_ matches KST_HERSTELLER but not ALU_KST_X. The new Regex has default options,
    /// so options set on the passed objects do not apply. Returns at the first hit; t is not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MatchesPattern(K_SqlBulkImExportCtrl* t, string tablename, Regex[] patterns)
    {
        // Patterns are tried in array order; the first success ends the loop.
        for (int i = 0; i < patterns.Length; i++)
        {
            string s = patterns[i].ToString();
            // Regex.Unescape turns escape sequences in the text into the characters they stand for
            // before the text is compiled again.
            s = Regex.Unescape(s);
            // The leading ^ anchors the match to the start of the name. No $ is added, so a prefix
            // of the name is enough.
            Regex regex = new Regex("^" + s);

            Match m = regex.Match(tablename);
            if (m.Success)
            {
                return true;
            }
        }
        // No pattern matched, which includes the case of an empty array.
        return false;
    }

    /// <summary>
    /// Doubles every closing bracket so the name can sit between [ and ] as one identifier: a]b
    /// becomes a]]b. Opening brackets and all other characters are left unchanged.
    /// </summary>
    private static string QuoteTableName(string psTableName)
    {
        return psTableName.Replace("]", "]]");
    }

    private static void SetIntervallParameter(SqlCommand readCommand, string psIntervallID)
    {
        if (readCommand.Parameters.Contains("@IntervallID"))
        {
            readCommand.Parameters.RemoveAt("@IntervallID");
        }
        readCommand.Parameters.AddWithValue("@IntervallID", psIntervallID);
    }

    /// <summary>
    /// Rebuilds readCommand as psCommand plus the bracket-closed table name and appends a filter
    /// chosen by table. Some tables filter on a Hersteller column with psHerstellerIDs, others on a
    /// Profilgruppe column with psProfilgruppenIDs, a few on a Beschichter column with
    /// psBeschichterIDs. Tables without an entry get no filter and select every row. Nothing is
    /// executed, and the result is always true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildFilteredSelect(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        K_String_List* psHerstellerIDs,
        K_String_List* psProfilgruppenIDs,
        K_String_List* psBeschichterIDs)
    {
        // Only the closing bracket is added here, so psCommand has to end with the opening one.
        // "SELECT * FROM [" plus KST_X gives SELECT * FROM [KST_X]. Whatever CommandText the
        // command held before is replaced.
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        // Timeout in seconds for the later execution; setting it here gives each rebuilt command
        // the same 1000-second limit.
        readCommand.CommandTimeout = 1000;
        // Stays null when no branch below matches. Appending null later leaves the command text
        // unchanged.
        string sWhereArg = null;
        // Upper-casing happens after the SQL text is built, so the query keeps the caller's
        // spelling while the lookups ignore case: kst_Hersteller finds the KST_HERSTELLER branch.
        psTableName = psTableName.ToUpper();
        // The first four characters pick the family: KST_, ALU_ or ROLL. A name shorter than four
        // characters is used whole and matches no family, so AB gives prefix AB and no filter.
        string sPrefix = psTableName.Length >= 4 ? psTableName.Substring(0, 4) : psTableName;
        // Inside the family the exact name picks the column. The first equal name wins, and a KST_
        // name not listed gets no filter.
        if ("KST_" == sPrefix)
        {
            if (psTableName == "KST_HERSTELLER")
            {
                // Every Hersteller-filtered table draws on the same psHerstellerIDs list; only the
                // column passed to BuildHerstellerWhere changes from table to table.
                sWhereArg = BuildHerstellerWhere(t, "HST_ID", psHerstellerIDs);
            }
            else if (psTableName == "KST_AUSFPALTECH")
            {
                sWhereArg = BuildHerstellerWhere(t, "PALTECH_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_PREISGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "PRG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_PROFILGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "PG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_AUSFGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "AG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_AUSFUEHRUNGTAB")
            {
                sWhereArg = BuildHerstellerWhere(t, "AUF_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_BESTELLNUMMER")
            {
                sWhereArg = BuildHerstellerWhere(t, "BNR_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "KST_RABATTGRUPPEN")
            {
                // From this branch to the end of the KST_ family, every table filters on a
                // Profilgruppe column with psProfilgruppenIDs.
                sWhereArg = BuildProfilgruppenWhere(t, "RA_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_TEXTDICHTFORMELN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TDF_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_TEXTEDICHTRAHMENFLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TDT_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_TEXTEECKVB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TEV_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFILEALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFZULVW")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFFORMELHP")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VGLASVARALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VGLASTABALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTTABELLE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "V01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZBLDFALZMASS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK1_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZFLGFALZMASS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK3_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZAUSFALZ")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKA_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZSONSTIGES")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKS_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTVARALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VSV_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTBESCHLAGALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VSB_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTBESCHLAGVARIANTEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VBV_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTBESCHLAGRAHMEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VSR_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VSTBESCHLAGZUORDNUNG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VSZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFFORMELGLAS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFFORMELDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR5_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFAUSFUEHRUNGTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR7_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFAUSFUEHRUNGGRUPPENTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFPREISGRUPPEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFVSTTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR8_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFVSTAUFBAU")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR13_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFZUSATZPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PRZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFZEITEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PRT_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFPREISE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PRE_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FLUEGELVSTDIAGRAMM")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FVD_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSZULPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y12_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSDICHTRAHMEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSDICHTGLAS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SPROSSENVARZULPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y13_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VOR_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGANSCHL")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO1_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGVST")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGBOGEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO3_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGSONST")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VORBELEGAUSFUEHRUNG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO5_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERZULAUSF")
            {
                // The column name here ends in PROFILGRUPPEID rather than PROFILGRUPPE, and is
                // passed exactly as written.
                sWhereArg = BuildProfilgruppenWhere(t, "S01_PROFILGRUPPEID", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERZULPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERVERWEISTABNEW")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDZULAESSIGEPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S20_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDZULKOPP")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S05_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDZULROLLADENSYSTEME")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "s23_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDZULFLUEGELSYS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S20_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZULAESSIGEPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S21_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZULSYSTEME")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZULSPROSSENVAR")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZULVGLASVAR")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S22_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERIENALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S00_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLD")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S04_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S09_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENVARALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y05_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSTEMEALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y00_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFMASSE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFAUSFDICHTVAR")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR12_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZULBESCHLAG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S12_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_VGLASTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZBLDFALZDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZFLGFALZDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_FALZKZGLASFALZ")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKG_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSKOPPTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y04_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSKOPPZUSATZPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y14_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP1")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y06_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP2")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y07_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP3")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y08_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP4")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y09_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP5")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SYSSPROSSENTYP6")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDRAHMENAUFBAU")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S06_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDKAEMPFER")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S07_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERBLDZUSPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S08_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGRAHMENAUFBAU")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S13_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGZUSPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S16_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERVBFLGPROFDATEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S17_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_SERFLGSTULP")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S14_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFFORMELVST")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR9_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_PROFFORMELRASTER")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR6_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "KST_UFPROFILKOMBINATION")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "UFP_PROFILGRUPPE", psProfilgruppenIDs);
            }
        }

        // The three prefix tests are separate ifs, but one four-character prefix can equal only
        // one of the three literals, so at most one family assigns sWhereArg.
        if ("ALU_" == sPrefix)
        {
            if (psTableName == "ALU_BESCHICHTER")
            {
                // psBeschichterIDs is read only in this family, for the Beschichter tables, with
                // BuildBeschichterWhere.
                sWhereArg = BuildBeschichterWhere(t, "BS_ID", psBeschichterIDs);
            }
            else if (psTableName == "ALU_BESCHICHTERAUSFPAL")
            {
                sWhereArg = BuildBeschichterWhere(t, "BAUS_BESCHICHTER", psBeschichterIDs);
            }
            else if (psTableName == "ALU_BESCHICHTERPREISGRUPPE")
            {
                sWhereArg = BuildBeschichterWhere(t, "BPRG_IDBESCHICHTER", psBeschichterIDs);
            }
            else if (psTableName == "ALU_BESCHICHTERRABATTGRUPPE")
            {
                sWhereArg = BuildBeschichterWhere(t, "BRAB_IDBESCHICHTER", psBeschichterIDs);
            }
            else if (psTableName == "ALU_AUSFGRUPPEN")
            {
                // ALU_ tables may also filter by Hersteller or Profilgruppe, using the same
                // helpers and ID lists as the KST_ family.
                sWhereArg = BuildHerstellerWhere(t, "AG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_AUSFPALTECH")
            {
                sWhereArg = BuildHerstellerWhere(t, "PALTECH_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_AUSFUEHRUNGTAB")
            {
                sWhereArg = BuildHerstellerWhere(t, "AUF_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_BEDINGUNGSATTRIBUT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "BED_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_BEARBEITUNGSMAKRO")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PBM_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_BEARBEITUNGSSYSTEM")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PBS_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_BESTELLNUMMER")
            {
                sWhereArg = BuildHerstellerWhere(t, "BNR_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_ECKVB_GLASLEI_DICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TE2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZBLDFALZDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZBLDFALZMASS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK1_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZFLGFALZDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZFLGFALZMASS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FK3_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZGLASFALZ")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKG_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_FALZKZSONSTIGES")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "FKS_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_HERSTELLER")
            {
                sWhereArg = BuildHerstellerWhere(t, "HST_ID", psHerstellerIDs);
            }
            else if (psTableName == "ALU_KOMPONENTENPREISGRUPPE")
            {
                sWhereArg = BuildHerstellerWhere(t, "KPG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_LIEFERVARIANTEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "LIV_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PREISGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "PRG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_PROFAUSFUEHRUNG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR9_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFAUSFUEHRUNGGRUPPENTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFFORMELDICHT")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR5_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFFORMELGLAS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFFORMELHP")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFILEALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFILGEWICHTSKLASSE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PGK_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFILGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "PG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ALU_PROFMASSE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFPREISGRUPPEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PR11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFZEITEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PRT_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFZULVW")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "P02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFZUSATZPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PRZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_RABATTGRUPPEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "RA_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERBLD")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S04_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERBLDZULFLUEGELSYS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S20_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERBLDZULROLLADENSYSTEME")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S23_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERBLDZUSPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S08_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S09_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGSTULP")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S14_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGZULBESCHLAG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S12_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGZULSPROSSENVAR")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGZULSYSTEME")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGZULVGLASVAR")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S22_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERFLGZUSPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S16_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERIENALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S00_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERVERWEISTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERZULAUSF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S01_PROFILGRUPPEID", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SERZULPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "S02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_STANGENLAENGE")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "STL_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSDICHTGLAS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSDICHTRAHMEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSKOPPTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y04_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSKOPPZUSATZPROF")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y14_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP1")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y06_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP2")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y07_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP3")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y08_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP4")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y09_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP5")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y10_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENTYP6")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y11_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSSPROSSENVARALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y05_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_SYSTEMEALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "Y00_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_TEXTEDICHTRAHMENFLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TDT_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_TEXTEECKVB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "TEV_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VERBINDERKENNZEICHEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VKZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VGLASTAB")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G03_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VGLASTABALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G02_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VGLASVARALLG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "G01_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VORBELEGANSCHL")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO1_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VORBELEGAUSFUEHRUNG")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO5_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VORBELEGBOGEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO3_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VORBELEGSONST")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO4_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VORBELEGSTATIK")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VO2_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_UFPROFILKOMBINATION")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "UFP_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_UF_BT_B_DIAGRAMM")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "BTB_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_VERBINDERSETS")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "VBS_PROFILGRUPPE", psProfilgruppenIDs);
            }
            else if (psTableName == "ALU_PROFILDAEMMZONEN")
            {
                sWhereArg = BuildProfilgruppenWhere(t, "PDZ_PROFILGRUPPE", psProfilgruppenIDs);
            }
        }

        // The literal has no underscore because only four characters are compared; every table
        // name in this family starts with ROLL_. All of these tables filter by Hersteller.
        if ("ROLL" == sPrefix)
        {
            if (psTableName == "ROLL_AUSFGRUPPE")
            {
                sWhereArg = BuildHerstellerWhere(t, "AG_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_AUSFPALETTE")
            {
                sWhereArg = BuildHerstellerWhere(t, "PAL_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_AUSFTABELLE")
            {
                sWhereArg = BuildHerstellerWhere(t, "AUF_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_BEDIENSYSTEM")
            {
                sWhereArg = BuildHerstellerWhere(t, "S01_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_HERSTELLER")
            {
                sWhereArg = BuildHerstellerWhere(t, "HST_ID", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_KASTENSYSTEM")
            {
                sWhereArg = BuildHerstellerWhere(t, "S03_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_PANZERSYSTEM")
            {
                sWhereArg = BuildHerstellerWhere(t, "S02_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_PROFILEALLG")
            {
                sWhereArg = BuildHerstellerWhere(t, "P01_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_PROFILEAUSFUEHRUNG")
            {
                sWhereArg = BuildHerstellerWhere(t, "P02_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_RABATTGRUPPEN")
            {
                sWhereArg = BuildHerstellerWhere(t, "RA_HERSTELLER", psHerstellerIDs);
            }
            else if (psTableName == "ROLL_ROLLLADENSYSTEM")
            {
                sWhereArg = BuildHerstellerWhere(t, "S04_HERSTELLER", psHerstellerIDs);
            }
        }

        // The helper's text goes straight after the closing bracket with no separator added here.
        // A null sWhereArg adds nothing.
        readCommand.CommandText = readCommand.CommandText + sWhereArg;
        // Always true, whether or not a filter was added.
        return true;
    }

    /// <summary>
    /// Builds a paged read for three tables: with psIntervallID set, only rows whose ID is greater
    /// than it are selected, ordered by that ID, so passing the largest ID of one batch selects the
    /// rows after it. Other tables get neither filter nor ORDER BY. psHerstellerIDs is not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildIntervallSelect(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        K_String_List* psHerstellerIDs,
        K_String_List* psProfilgruppenIDs,
        string psIntervallID)
    {
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        readCommand.CommandTimeout = 1000;
        string sWhereArg = null;
        string sOrderBy = null;
        psTableName = psTableName.ToUpper();
        // KST_DIFFENTRY has no ID-list filter, so its bound starts a WHERE clause of its own.
        if (psTableName == "KST_DIFFENTRY")
        {
            // A null or empty psIntervallID means no lower bound: no condition is added and no
            // parameter is set, but the rows are still ordered by DIF_ID.
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                sWhereArg = " WHERE DIF_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            // The ORDER BY is added whether or not a bound is used, so batches come back in ID
            // order.
            sOrderBy = " ORDER BY DIF_ID";
        }
        else if (psTableName == "KST_PROFAUSFDICHTVAR")
        {
            // The Profilgruppe filter comes first and the ID bound is added onto it.
            sWhereArg = BuildProfilgruppenWhere(t, "PR12_PROFILGRUPPE", psProfilgruppenIDs);
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                // Joined with AND to the fragment from BuildProfilgruppenWhere, extending that
                // condition instead of starting a new WHERE. With psIntervallID "500",
                // @IntervallID is bound to "500" and only PR12_ID values above it are read.
                sWhereArg += " AND PR12_ID > @IntervallID";
                // The value travels as a parameter, not inside the SQL text.
                SetIntervallParameter(readCommand, psIntervallID);
            }
            sOrderBy = " ORDER BY PR12_ID";
        }
        else if (psTableName == "KST_PROFAUSFUEHRUNGTAB")
        {
            sWhereArg = BuildProfilgruppenWhere(t, "PR7_PROFILGRUPPE", psProfilgruppenIDs);
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                sWhereArg += " AND PR7_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            sOrderBy = " ORDER BY PR7_ID";
        }

        // Null pieces append nothing, so for an unlisted table the command is just psCommand plus
        // the bracketed name.
        readCommand.CommandText += sWhereArg;
        readCommand.CommandText += sOrderBy;
        return true;
    }

    /// <summary>
    /// Same paging as BuildIntervallSelect but without ID-list filters, so every bound starts its
    /// own WHERE. It also covers PRFIVW_BEDINGUNGEN; t is not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildIntervallSelectUnfiltered(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        string psIntervallID)
    {
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        readCommand.CommandTimeout = 1000;
        string sWhereArg = null;
        string sOrderBy = null;
        // Upper-casing only affects the comparisons below; the SQL text already holds the caller's
        // spelling.
        psTableName = psTableName.ToUpper();

        if (psTableName == "KST_DIFFENTRY")
        {
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                sWhereArg = " WHERE DIF_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            sOrderBy = " ORDER BY DIF_ID";
        }
        else if (psTableName == "KST_PROFAUSFDICHTVAR")
        {
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                // sWhereArg is null here, and += on a null string gives just the right-hand text,
                // so the result is " WHERE PR12_ID > @IntervallID".
                sWhereArg += " WHERE PR12_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            sOrderBy = " ORDER BY PR12_ID";
        }
        else if (psTableName == "KST_PROFAUSFUEHRUNGTAB")
        {
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                sWhereArg += " WHERE PR7_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            sOrderBy = " ORDER BY PR7_ID";
        }
        else if (psTableName == "PRFIVW_BEDINGUNGEN")
        {
            if (!string.IsNullOrEmpty(psIntervallID))
            {
                sWhereArg += " WHERE BED_ID > @IntervallID";
                SetIntervallParameter(readCommand, psIntervallID);
            }
            // As with the other tables, ordering by the ID column is added even without a bound.
            sOrderBy = " ORDER BY BED_ID";
        }

        // For a table that matched no branch, both pieces are null and the command stays as
        // psCommand plus the bracketed name.
        readCommand.CommandText += sWhereArg;
        readCommand.CommandText += sOrderBy;
        return true;
    }

    /// <summary>
    /// Filters the KST_ and ALU_ TRANSTEXTE tables on TRA_SECTION through the Hersteller helper,
    /// with psHerstellerKbz as the value list. Any other table gets the full unfiltered SELECT.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildTransTexteSelect(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        K_String_List* psHerstellerKbz)
    {
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        readCommand.CommandTimeout = 1000;
        string sWhereArg = null;
        psTableName = psTableName.ToUpper();

        // The comparison uses the upper-cased name, so the caller's casing does not matter.
        if (psTableName == "KST_TRANSTEXTE" || psTableName == "ALU_TRANSTEXTE")
        {
            sWhereArg = BuildHerstellerWhere(t, "TRA_SECTION", psHerstellerKbz);
        }

        readCommand.CommandText += sWhereArg;
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildDiffEntrySelect(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        K_String_List* psHerstellerKbz)
    {
        // Same command setup as the other Build*Select methods; psCommand must end with the
        // opening bracket.
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        readCommand.CommandTimeout = 1000;
        string sWhereArg = null;
        psTableName = psTableName.ToUpper();

        // Applies to the KST_ and ALU_ DIFFENTRY tables; other names are read unfiltered.
        if (psTableName == "KST_DIFFENTRY" || psTableName == "ALU_DIFFENTRY")
        {
            sWhereArg = BuildHerstellerWhere(t, "DIF_KEYPATH0", psHerstellerKbz);
            // Appended after the helper's fragment with OR, so rows whose DIF_CLASSNR is 202 are
            // selected in addition to those matched on DIF_KEYPATH0.
            sWhereArg += " OR DIF_CLASSNR = 202";
        }

        readCommand.CommandText += sWhereArg;
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BuildMaterialpreiseSelect(
        K_SqlBulkImExportCtrl* t,
        string psCommand,
        SqlCommand readCommand,
        string psTableName,
        K_String_List* psCustomerIDs)
    {
        readCommand.CommandText = psCommand + QuoteTableName(psTableName) + "]";
        readCommand.CommandTimeout = 1000;
        string sWhereArg = null;
        psTableName = psTableName.ToUpper();

        // Filters only KST_MATERIALPREISE, and only when psCustomerIDs has at least one entry; an
        // empty list reads every row. Because && short-circuits, psCustomerIDs is dereferenced
        // only for that table. The customer IDs go to the Hersteller helper on MAT_HERSTELLER.
        if (psTableName == "KST_MATERIALPREISE" && !IsEmpty((K_List*)psCustomerIDs))
        {
            sWhereArg = BuildHerstellerWhere(t, "MAT_HERSTELLER", psCustomerIDs);
        }

        readCommand.CommandText += sWhereArg;
        return true;
    }

    /// <summary>
    /// Imports every file in psImportPath that matches Btr_*.xml, one ImportBtrFile call per file,
    /// all over one open connection. Returns false and imports nothing when Open throws a
    /// SqlException; other exceptions reach the caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ImportBtrFiles(
        K_SqlBulkImExportCtrl* t,
        K_LStringW* psImportPath,
        K_LStringW* psConnectionString)
    {
        // Convert psImportPath and psConnectionString to managed strings
        string importPath = ToNetString(psImportPath);
        // Both native strings are copied into managed strings first, so the native objects are not
        // read again after this point.
        string connstr = ToNetString(psConnectionString);

        // Directory search pattern. On Windows a three-letter extension in a pattern also matches
        // longer extensions that begin with it, such as .xmlx, and the .XML cut below still turns
        // those into table names.
        string pattern = "Btr_*.xml";

        SqlConnection c_conn = new SqlConnection(connstr);
        // Starts true and drops to false only when Open fails with a SqlException; it is also the
        // return value.
        bool bOpened = true;
        try
        {
            // Only SqlException counts as a failed connection. Any other exception from Open
            // leaves the method at once.
            c_conn.Open();
        }
        catch (SqlException)
        {
            bOpened = false;
        }

        if (bOpened)
        {
            var directory = new DirectoryInfo(importPath);
            // GetFiles throws when the directory does not exist. The order of the returned files
            // is not guaranteed, so tables may be imported in any order.
            var filesFinder = directory.GetFiles(pattern);

            foreach (FileInfo fileInfo in filesFinder)
            {
                // The table name is the upper-cased file name cut at the first .XML, so
                // Btr_Kst_Profile.xml gives BTR_KST_PROFILE. The Btr_ part stays in the name
                // passed on.
                string tableName = fileInfo.Name.ToUpper();
                int idx = tableName.IndexOf(".XML");
                // A name without .XML anywhere is skipped instead of being imported under its full
                // name.
                if (idx > -1)
                {
                    tableName = tableName.Remove(idx);
                    // Each file uses the same open connection, and ImportBtrFile gets the full
                    // path to read from.
                    ImportBtrFile(t, tableName, fileInfo.FullName, c_conn);
                }
            }
        }

        // Close runs whether or not Open succeeded; closing a connection that never opened does
        // nothing.
        c_conn.Close();
        // Reports only whether the connection opened, not whether each file imported.
        return bOpened;
    }

    /// <summary>
    /// Copies the native character buffer into a new managed string, reading up to the first '\0'
    /// character, so the buffer must be NUL-terminated. The result does not depend on the native
    /// object afterwards.
    /// </summary>
    internal static unsafe string ToNetString(K_LStringW* psString)
    {
        return new string(GetBuffer((K_LStringBase*)psString));
    }

    // ==================== Module load / initialization ====================

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Carries both the exception that failed the load and the one raised while cleaning up
        // after it. Cleanup passes null as the nested exception when what it caught was not an
        // Exception.
        throw new ModuleLoadExceptionHandlerException(
            "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n",
            innerException,
            nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        // Raised by Initialize with the stage message last stored through SetErrorMessage.
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        // Same as the single-argument form, but keeps the failure that caused it as the inner
        // exception.
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to the module uninitializer list; InitializeUninitializer uses it to hook
    /// DomainUnload.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Copies a native GUID field by field into System.Guid: Data1 as 32 bits, Data2 and Data3 as
    /// 16 bits each, then the eight Data4 bytes in order, the same layout the Guid constructor
    /// takes.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Guid FromGUID(_GUID* guid)
    {
        return new Guid(
            guid->Data1,
            guid->Data2,
            guid->Data3,
            guid->Data4[0],
            guid->Data4[1],
            guid->Data4[2],
            guid->Data4[3],
            guid->Data4[4],
            guid->Data4[5],
            guid->Data4[6],
            guid->Data4[7]);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // True only when the stored reason value is greater than 1: a value of 2 gives true, while
        // 0 or 1 give false.
        return __scrt_native_dllmain_reason > 1;
    }

    [SecuritySafeCritical]
    internal static unsafe int DefaultDomainCallback(void* cookie)
    {
        // Ignores cookie and always reports 0.
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when either job is still pending: per-process setup in the default domain, or
        // native startup for a module that has native code and whose startup state is still
        // uninitialized. In the default domain, with per-process setup done and native code
        // already initialized, it returns false.
        return (IsDefaultDomain() && !InitializedPerProcess) || (HasNativeCode() && !InitializedNative && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        // Returns the UninitializeOnUnload flag as it is; this method computes nothing.
        return UninitializeOnUnload;
    }

    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* t)
    {
        // The stage message is stored before the call, so if InitializeDefaultDomain throws, the
        // catch in Initialize reads this text through GetErrorMessage and reports it.
        SetErrorMessage((gcroot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void InitializeUninitializer(LanguageSupport* t)
    {
        // Stage message first, so a failure while registering DomainUnload is reported with this
        // text.
        SetErrorMessage((gcroot*)t, "The C++ module failed to load during registration for the unload events.\n");
        // After this, DomainUnload runs on unload through the handler list in ModuleUninitializer.
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        // Per-domain teardown. DomainUnload and Cleanup call it before any default-domain
        // teardown.
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        // Runs the exit callbacks first, then clears the state flags so a later start can
        // initialize again.
        _exit_callback();
        InitializedPerProcess = false;
        // Only when native startup was driven from module start does this code also run the C
        // runtime's cleanup and reset the startup state.
        if (InitializedNativeFromModuleStart)
        {
            _cexit();
            // Reset after _cexit, so a later initialization sees native startup as not yet done.
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            InitializedNativeFromModuleStart = false;
        }
        InitializedNative = false;
        // cookie is not read, and the result is always 0.
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Requires Initialized to be nonzero. Interlocked.Exchange lets only the first caller that
        // swaps Uninitialized from 0 to 1 go on, so repeated unload events tear down only once.
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // Decrementing DomainCount from 2 to 1 leaves default-domain state alone; going from 1
            // to 0 makes this the last domain, which also tears that down after the per-domain
            // step.
            bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomainIfNeeded();
            }
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void Cleanup(LanguageSupport* t, Exception innerException)
    {
        try
        {
            // The same count test as in DomainUnload: reaching zero means no other domain still
            // uses default-domain state.
            bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomainIfNeeded();
            }
        }
        catch (Exception e)
        {
            // A failure during cleanup is reported together with the original one. Since this
            // throws, Initialize never reaches its own ModuleLoadException.
            ThrowNestedModuleLoadException(innerException, e);
        }
        catch
        {
            // Catches thrown objects that are not Exception, so there is no nested exception to
            // pass on.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* t)
    {
        // Gives t an empty GCHandle slot for the stage message. It must run before SetErrorMessage
        // or GetErrorMessage touch t, and DestructLanguageSupport releases it.
        AllocHandle((gcroot*)t);
        return t;
    }

    [SecurityCritical]
    internal static unsafe void DestructLanguageSupport(LanguageSupport* t)
    {
        // Frees the handle that ConstructLanguageSupport allocated; t's error message cannot be
        // read after this.
        FreeHandle((gcroot*)t);
    }

    /// <summary>
    /// Counts this domain, then initializes it. On any failure it undoes the count through Cleanup
    /// and throws ModuleLoadException with the message of the last stage begun.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void Initialize(LanguageSupport* t)
    {
        // Tells the catch blocks whether DomainCount was actually raised and must be lowered
        // again.
        bool counted = false;

        // Marks the following try as a constrained region, so its finally code is prepared ahead
        // of time and is not cut short by a thread abort.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Generic message; later stages overwrite it, so a failure is reported with the text
            // of the last stage begun.
            SetErrorMessage((gcroot*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try puts the work in finally, so the increment and the setting of counted
            // happen together or not at all.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref DomainCount);
                counted = true;
            }

            // All further start-up goes through here; each stage it runs can replace the stored
            // message first.
            InitializeAppDomain(t);
        }
        catch (Exception e)
        {
            // When the count was raised, Cleanup lowers it and tears down. If Cleanup itself
            // throws, its nested exception replaces the one below.
            if (counted)
            {
                Cleanup(t, e);
            }
            ThrowModuleLoadException(GetErrorMessage((gcroot*)t), e);
        }
        catch
        {
            // Handles thrown objects that are not Exception; no inner exception is attached.
            if (counted)
            {
                Cleanup(t, null);
            }
            ThrowModuleLoadException(GetErrorMessage((gcroot*)t), null);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(gcroot* t)
    {
        // Rebuilds the GCHandle from the stored IntPtr, which is valid only between AllocHandle
        // and FreeHandle.
        GCHandle handle = GCHandle.FromIntPtr(t->handle);
        // The target is always a string or null, since SetErrorMessage is the only code shown that
        // writes it.
        return (string)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot* SetErrorMessage(gcroot* t, string message)
    {
        // Keeps the same handle and replaces only its target, so storing a message allocates no
        // handle and only the latest text is kept.
        GCHandle handle = GCHandle.FromIntPtr(t->handle);
        handle.Target = message;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeHandle(gcroot* t)
    {
        // The handle is freed, and then the stored value is set to 0, so t no longer refers to a
        // handle that has been released.
        GCHandle handle = GCHandle.FromIntPtr(t->handle);
        handle.Free();
        t->handle = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe gcroot* AllocHandle(gcroot* t)
    {
        // GCHandle.Alloc(null) creates a Normal handle with no target; its IntPtr form is stored
        // so the native-layout structure can hold it.
        t->handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ValueType GetLockHandle()
    {
        // LockHandle of 0 means no handle has been allocated; otherwise the stored IntPtr is
        // turned back into a GCHandle and returned boxed.
        if (LockHandle != 0)
        {
            return GCHandle.FromIntPtr(LockHandle);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void SetLockObject(object value)
    {
        // Cleared before AllocLockHandle, so the new handle replaces any earlier value rather than
        // being mixed with it.
        LockHandle = 0;
        AllocLockHandle(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        // The lock counts as set up when GetLockObject returns any object.
        if (GetLockObject() == null)
        {
            return false;
        }
        return true;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockRef()
    {
        // The first reference creates the lock object and resets the count, so after one call
        // LockRefCount is 1; each later call adds 1.
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            LockRefCount = 0;
        }
        LockRefCount = LockRefCount + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockRef()
    {
        // Two AddLockRef calls followed by two RemoveLockRef calls move the count through 1, 2, 1
        // and 0, and the handle is freed on reaching 0.
        LockRefCount = LockRefCount - 1;
        if (LockRefCount == 0)
        {
            FreeLockHandle();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AddLockRefAndCheck()
    {
        // Adds the reference first, then reports whether a lock object exists.
        AddLockRef();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLockRef()
    {
        // Undoes one AddLockRef or AddLockRefAndCheck.
        RemoveLockRef();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_m()
    {
        // Stays 0, meaning failure, unless the lock check succeeds and the list is set up.
        int result = 0;
        if (AddLockRefAndCheck())
        {
            // 128 bytes from the process heap through AllocHGlobal. The address is kept only in
            // EncodePointer form, so readers must call DecodePointer first.
            __onexitbegin_m = (delegate*<void>*)EncodePointer((void*)Marshal.AllocHGlobal(128));
            // End starts out as the same encoded value as begin.
            __onexitend_m = __onexitbegin_m;
            // Capacity value stored alongside the 128-byte block.
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        // Same setup for the app-domain fields, but this method returns 1 even when the lock check
        // fails, in which case the three fields keep their earlier values.
        if (AddLockRefAndCheck())
        {
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer((void*)Marshal.AllocHGlobal(128));
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // ThisModule serves only to reach the module that contains this code.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The incoming value is used as a metadata method token: it is cast to int and resolved
        // within this module.
        RuntimeMethodHandle runtimeMethodHandle = GetThisModuleHandle().ResolveMethodHandle((int)methodToken);
        // GetFunctionPointer gives the entry point of the resolved method, which is returned as a
        // function pointer.
        return (delegate*<void*>)runtimeMethodHandle.GetFunctionPointer();
    }
}
