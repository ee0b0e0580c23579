/*
 * Checks, through Module1's statics, three things: that the controller getter gives one stable
 * pointer, that a domain unload runs both atexit lists from their end back and empties them so
 * they run only once, and that a native GUID maps to the expected System.Guid.
 */
using System;
using System.Collections.Generic;
using Xunit;

// the controller, and the module's load and unload
public unsafe class ModuleTests
{
    /// <summary>
    /// Shared by the three functions below, which record the order in which the exit lists call
    /// them.
    /// </summary>
    private static readonly List<string> calls = new List<string>();

    private static void First() => calls.Add("first");

    private static void Second() => calls.Add("second");

    private static void Process() => calls.Add("process");

    // what an atexit registration does: the function, encoded, at the list's end
    private static void Register(ref delegate*<void>* end, delegate*<void> function)
    {
        // The list's end is stored encoded, so it is decoded before the function is written, and
        // the next slot is encoded again. This relies on the list having room after its end.
        var last = (delegate*<void>*)Module1.DecodePointer(end);
        *last = (delegate*<void>)Module1.EncodePointer(function);
        end = (delegate*<void>*)Module1.EncodePointer(last + 1);
    }

    [Fact]
    public void KGetSqlBulkImExportHandsBackTheSameController()
    {
        ISqlBulkImExport* first = Module1.KGetSqlBulkImExport();
        Assert.True(first != null);
        Assert.True(first == Module1.KGetSqlBulkImExport());
    }

    [Fact]
    public void DomainUnloadRunsTheExitListsFromTheEndBackOnceAndReleasesTheLock()
    {
        Assert.Equal(1, Module1.Initialized);
        Assert.True(Module1.InitializedPerProcess);
        Assert.True(Module1.NeedsUninitialization());
        Assert.NotNull(Module1.GetLockObject());
        Assert.Equal(32u, Module1.__exit_list_size);
        Assert.Equal(32u, Module1.__exit_list_size_app_domain);
        Register(ref Module1.__onexitend_app_domain, &First);
        Register(ref Module1.__onexitend_app_domain, &Second);
        Register(ref Module1.__onexitend_m, &Process);

        Module1.DomainUnload(null, EventArgs.Empty);

        // The app-domain list runs first, from its end back, so Second comes before First; the
        // process list follows.
        Assert.Equal(new[] { "second", "first", "process" }, calls);
        Assert.False(Module1.InitializedPerProcess);
        Assert.Null(Module1.GetLockObject());
        Assert.Equal(0, Module1.LockRefCount);
        Assert.Equal(0u, Module1.__exit_list_size);

        // Both list sizes are now 0, so a second unload calls nothing.
        Module1.DomainUnload(null, EventArgs.Empty);

        Assert.Equal(3, calls.Count);
    }

    [Fact]
    public void FromGUIDReadsTheNativeLayout()
    {
        var guid = new _GUID { Data1 = 0x12345678, Data2 = 0x9abc, Data3 = 0xdef0 };
        for (int i = 0; i < 8; i++)
        {
            guid.Data4[i] = (byte)(i + 1);
        }

        // Data4's eight bytes fill the last two groups of the Guid in order.
        Assert.Equal(new Guid("12345678-9abc-def0-0102-030405060708"), Module1.FromGUID(&guid));
    }
}
