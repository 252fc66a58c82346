/*
 * Drives the module's calls as the native host would. The tests use stack structs of eight bytes
 * as string slots: AllocStringHandle must prepare a slot before a call can leave a message in it,
 * and FreeStringHandle releases it afterwards. The policy checks take their managed locations from
 * CLOUDPICKER_EDP_MANAGED.
 */
using System;
using CloudStoragePicker;
using CloudStorageService;
using Xunit;

public unsafe class PickerCallTests
{
    [Fact]
    public void PolicyChecksFollowTheManagedLocations()
    {
        Environment.SetEnvironmentVariable("CLOUDPICKER_EDP_MANAGED", @"https://corp.example/;\\corp\share");
        dcp linkOwner;
        deo folderOwner;
        Module1.AllocStringHandle((NativeHeader8*)&linkOwner);
        Module1.AllocStringHandle((NativeHeader8*)&folderOwner);
        fixed (char* managedLink = "HTTPS://corp.example/s/1", otherLink = "https://other.example/s/1", managedFolder = @"\\corp\share\docs", otherFolder = @"\\home\docs") {
            Assert.False(Module1.TryCheckSharedLinkAllowed(&linkOwner, managedLink));
            Assert.True(Module1.TryCheckSharedLinkAllowed(&linkOwner, otherLink));
            Assert.True(Module1.TryCheckCloudFolderManaged(&folderOwner, managedFolder));
            Assert.False(Module1.TryCheckCloudFolderManaged(&folderOwner, otherFolder));
        }

        // A null string makes the policy call throw ArgumentNullException. The call answers false,
        // and the owner's slot holds that exception's message.
        Assert.False(Module1.TryCheckSharedLinkAllowed(&linkOwner, null));
        Assert.Equal(new ArgumentNullException("link").Message, Module1.GetStringHandle((NativeHeader8*)&linkOwner));
        Assert.False(Module1.TryCheckCloudFolderManaged(&folderOwner, null));
        Assert.Equal(new ArgumentNullException("folder").Message, Module1.GetStringHandle((NativeHeader8*)&folderOwner));
        Module1.FreeStringHandle((NativeHeader8*)&linkOwner);
        Module1.FreeStringHandle((NativeHeader8*)&folderOwner);
    }

    [Fact]
    public void ReportPickedEntryLeavesTheRecordInTheContext()
    {
        dcm context;
        Module1.AllocStringHandle((NativeHeader8*)&context);
        var picker = new Picker { PickerCreatorId = 7, PickerAuthId = "auth-1", AuthNickName = "Ann" };
        Module1.ReportPickedEntry(picker, new CloudEntry(@"\Docs\a.txt"), true, &context);
        // The fields are joined with ';': id 7, auth id, nickname, path, then the flag as
        // bool.ToString writes it.
        Assert.Equal(@"7;auth-1;Ann;\Docs\a.txt;True", Module1.GetStringHandle((NativeHeader8*)&context));
        Module1.FreeStringHandle((NativeHeader8*)&context);
    }

    [Fact]
    public void ForwardPickerRequestAnswersWhetherTheHostTookIt()
    {
        fixed (char* text = @"\Docs\*.*", empty = "") {
            // With every other argument null or off, a path text is taken and an empty text is
            // refused.
            Assert.True(Module1.ForwardPickerRequest(null, null, null, text, null, null, null, false, false, false, false, false, false, false, 0, null, null));
            Assert.False(Module1.ForwardPickerRequest(null, null, null, empty, null, null, null, false, false, false, false, false, false, false, 0, null, null));
        }
    }

    [Fact]
    public void GetValidatedPointerPassesOnlyLiveObjects()
    {
        var liveMark = 1;
        var native = (db5*)&liveMark;
        // A null object gives zero. An object whose first int is 1 passes through unchanged, and
        // after ForwardToDea the same object gives zero. A null owner is accepted throughout.
        Assert.Equal<IntPtr>(IntPtr.Zero, Module1.GetValidatedPointer((dcp*)null, null));
        Assert.Equal<IntPtr>((IntPtr)native, Module1.GetValidatedPointer((dcp*)null, native));
        Module1.ForwardToDea((den*)native);
        Assert.Equal<IntPtr>(IntPtr.Zero, Module1.GetValidatedPointer((dcp*)null, native));
    }

    [Fact]
    public void PathAndListText()
    {
        bool hadWildcard;
        fixed (char* wildcard = @"C:\Docs\*.*", txt = @"C:\Docs\*.txt", list = "a;;b; c;", separators = ";;") {
            // A trailing "\*.*" is cut together with its separator and sets the flag. A trailing
            // "\*.txt" is left whole and clears it.
            Assert.Equal(@"C:\Docs", Module1.TrimPickerPath(wildcard, &hadWildcard));
            Assert.True(hadWildcard);
            Assert.Equal(@"C:\Docs\*.txt", Module1.TrimPickerPath(txt, &hadWildcard));
            Assert.False(hadWildcard);
            // Empty pieces are dropped and spaces kept: "a;;b; c;" gives a, b and " c". Text made
            // only of separators gives an empty array.
            Assert.Equal(new[] { "a", "b", " c" }, Module1.SplitSemicolonList(list));
            Assert.Empty(Module1.SplitSemicolonList(separators));
        }

        // Null input gives null, not an empty result, and the wildcard flag is cleared.
        Assert.Null(Module1.TrimPickerPath(null, &hadWildcard));
        Assert.False(hadWildcard);
        Assert.Null(Module1.SplitSemicolonList(null));
    }

    [Fact]
    public void HandleSlotsKeepTheirTargets()
    {
        dcr pickerSlot;
        var picker = new V205.Picker();
        Module1.SetPickerHandle(Module1.AllocHandleDcr(&pickerSlot), picker);
        Assert.Same(picker, Module1.GetPickerTarget(&pickerSlot));
        Module1.FreeHandleDcr(&pickerSlot);
        // Freeing the handle zeroes all eight bytes of the slot.
        Assert.Equal(0L, *(long*)&pickerSlot);

        dcs source, copy;
        var value = new dbs();
        Module1.SetTargetDcs(Module1.AllocHandleDcsNull(&source), value);
        Module1.CopyHandleDcs(&copy, &source);
        // The source is freed before the copy is read, so the copy must still reach the same
        // target without it.
        Module1.FreeHandleDcs(&source);
        Assert.Same(value, Module1.GetTargetDcs(&copy));
        Module1.FreeHandleDcs(&copy);
    }
}
