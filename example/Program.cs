using System;
using CloudStoragePicker;
using CloudStorageService;

/// <summary>
/// Plays the native host: it allocates the string slots a host would, makes each of its calls
/// into the module once and prints what came back. Leaving Main ends the process, and the module
/// unloads through its own handler.
/// </summary>
internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 5) {
            Console.Error.WriteLine("usage: Example.exe SHARED_LINK CLOUD_FOLDER PICKER_PATH SEMICOLON_LIST ENTRY_PATH");
            return 2;
        }

        dcp owner;
        deo folderOwner;
        dcm context;
        Module1.AllocStringHandle((NativeHeader8*)&owner);
        Module1.AllocStringHandle((NativeHeader8*)&folderOwner);
        Module1.AllocStringHandle((NativeHeader8*)&context);
        fixed (char* link = args[0], folder = args[1], path = args[2], list = args[3]) {
            Console.WriteLine("shared link allowed: " + Answer(Module1.TryCheckSharedLinkAllowed(&owner, link), (NativeHeader8*)&owner));
            Console.WriteLine("cloud folder managed: " + Answer(Module1.TryCheckCloudFolderManaged(&folderOwner, folder), (NativeHeader8*)&folderOwner));
            bool hadWildcard;
            var trimmed = Module1.TrimPickerPath(path, &hadWildcard);
            Console.WriteLine("picker path: " + trimmed + " (wildcard: " + hadWildcard + ")");
            Console.WriteLine("list pieces: " + string.Join(" | ", Module1.SplitSemicolonList(list)));
            var picker = new Picker { PickerCreatorId = 42, PickerAuthId = "example-auth", AuthNickName = "Example host" };
            Module1.ReportPickedEntry(picker, new CloudEntry(args[4]), true, &context);
            Console.WriteLine("picked entry: " + Module1.GetStringHandle((NativeHeader8*)&context));
            Console.WriteLine("picker request taken: " + Module1.ForwardPickerRequest(&owner, null, null, path, null, null, null, false, false, false, false, false, false, false, 0, null, null));
        }

        // A native object of the host's: its first int is the live mark.
        var liveMark = 1;
        var native = (db5*)&liveMark;
        var before = Module1.GetValidatedPointer(&owner, native);
        Module1.ForwardToDea((den*)native);
        Console.WriteLine("native object: 0x" + before.ToString("x") + " before ForwardToDea, 0x" + Module1.GetValidatedPointer(&owner, native).ToString("x") + " after");
        return 0;
    }

    // A call that answered false may have left the reason in its owner's string slot.
    private static string Answer(bool answer, NativeHeader8* owner)
    {
        var reason = Module1.GetStringHandle(owner);
        return answer || reason == null ? answer.ToString() : answer + " (" + reason + ")";
    }
}
