// Replaces the cloud storage service's entry: a picked file or folder and its path.
namespace CloudStorageService
{
    public interface ICloudEntry
    {
        string Path { get; }
    }

    public class CloudEntry : ICloudEntry
    {
        public CloudEntry(string path)
        {
            this.Path = path;
        }

        public string Path { get; }
    }
}
