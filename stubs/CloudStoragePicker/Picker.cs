// Replaces the cloud storage picker library's picker and list types: only what the module keeps
// in its handle slots and reads.
namespace CloudStoragePicker
{
    public class Picker
    {
        public int PickerCreatorId { get; set; }

        public string PickerAuthId { get; set; }

        public string AuthNickName { get; set; }
    }

    public class PickerCreator
    {
    }

    public class MoveCopyList
    {
    }

    public class RenameList
    {
    }

    public class SharedList
    {
    }

    public class UploadList
    {
    }

    public class DownloadList
    {
    }

    public static class V205
    {
        public class Picker
        {
        }

        public class MoveCopyList
        {
        }

        public class RenameList
        {
        }

        public class SharedList
        {
        }

        public class UploadList
        {
        }

        public class DownloadList
        {
        }
    }
}
