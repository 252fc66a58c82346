/*
 * Checks the module's load and unload bookkeeping. FirstUseLoadsTheModule reads the state that
 * touching Module1 leaves in the test's own domain. The other tests run a callback in a fresh
 * AppDomain through RunInOwnDomain. The child domain gets the parent domain under "parent", writes
 * its answer there under "result", and is then unloaded.
 */
using System;
using System.Reflection;
using Xunit;

public unsafe class ModuleLoadTests
{
    private static AppDomain Parent => (AppDomain)AppDomain.CurrentDomain.GetData("parent");

    [Fact]
    public void FirstUseLoadsTheModule()
    {
        Assert.True(Module1.isLoaded);
        Assert.Equal(1, Module1.loadCount);
        Assert.Equal(1, Module1.unloadRegistered);
        Assert.True(Module1.nativeBufferStart != null && Module1.processExitListStart != null);
        // The load leaves two init scopes open, one for each exit list, because ReleaseExitList
        // leaves one scope for each list it frees.
        Assert.Equal(2, Module1.initDepth);
        Assert.False(Module1.ShouldUnloadNow());
        Assert.True(Module1.IsUnloadEnabled());
    }

    [Fact]
    public void DomainUnloadCleansUpOnce()
    {
        // UnloadState's fields in order: both lists freed, depth 0, handle slot empty, no shutdown
        // pending, native part NotStarted, ShouldUnloadNow true, loadCount 0. The two halves must
        // match, so a second unload event changes nothing.
        const string cleanedUp = "True,True,0,True,False,NotStarted,True,0";
        Assert.Equal(cleanedUp + "|" + cleanedUp, RunInOwnDomain(WatchUnload));
    }

    [Fact]
    public void InitScopesNest()
    {
        Assert.Equal("True,False", RunInOwnDomain(NestInitScopes));
    }

    [Fact]
    public void ResolvesMethodTokensAndReadsPendingUnload()
    {
        var method = typeof(Module1).GetMethod(nameof(Module1.IsPendingUnload), BindingFlags.Static | BindingFlags.NonPublic);
        // The method's metadata token, cast to a function pointer type, is what
        // ResolveFunctionPointer takes. It must resolve to the same entry point the runtime gives
        // for IsPendingUnload.
        var pointer = Module1.ResolveFunctionPointer((delegate*<void*>)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)pointer);

        var state = Module1.unloadState;
        try {
            // Value 1 reads as not pending and 2 as pending. The finally restores the loaded value
            // for later tests in this domain.
            Module1.unloadState = 1;
            Assert.False(Module1.IsPendingUnload());
            Module1.unloadState = 2;
            Assert.True(Module1.IsPendingUnload());
        } finally {
            Module1.unloadState = state;
        }
    }

    private static object RunInOwnDomain(CrossAppDomainDelegate callback)
    {
        // Cleared first, so a callback that fails before SetData yields null and not an earlier
        // test's answer.
        AppDomain.CurrentDomain.SetData("result", null);
        var domain = AppDomain.CreateDomain("module", null, AppDomain.CurrentDomain.SetupInformation);
        try {
            domain.SetData("parent", AppDomain.CurrentDomain);
            domain.DoCallBack(callback);
        } finally {
            // Unloading raises DomainUnload inside the child, which is where WatchUnload reports.
            AppDomain.Unload(domain);
        }

        return AppDomain.CurrentDomain.GetData("result");
    }

    // Loads the module, then reads its state in the domain's unload after the module's own
    // handler has run, and again after a second event, as the process exit would send.
    private static void WatchUnload()
    {
        Assert.True(Module1.isLoaded);
        AppDomain.CurrentDomain.DomainUnload += (sender, e) => {
            var afterUnload = UnloadState();
            // This second call to the module's handler stands in for the process exit event.
            Module1.OnUnloadEvent(sender, e);
            Parent.SetData("result", afterUnload + "|" + UnloadState());
        };
    }

    private static string UnloadState()
    {
        return string.Join(",", Module1.nativeBufferStart == null, Module1.processExitListStart == null, Module1.initDepth, Module1.handleSlot == null, Module1.nativeShutdownPending, Module1.nativeStartupState, Module1.ShouldUnloadNow(), Module1.loadCount);
    }

    // Leaves the two scopes of the load, then nests two of its own.
    private static void NestInitScopes()
    {
        Module1.ExitInitScope();
        Module1.ExitInitScope();
        Module1.EnterInitScope();
        Module1.EnterInitScope();
        Module1.ExitInitScope();
        // Two entries and one exit still leave a scope open, so this reads True; after the last
        // exit it reads False.
        var afterOneExit = Module1.IsInitialized();
        Module1.ExitInitScope();
        Parent.SetData("result", afterOneExit + "," + Module1.IsInitialized());
    }
}
