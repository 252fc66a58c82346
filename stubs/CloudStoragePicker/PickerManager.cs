// Replaces the cloud storage picker library's manager: its enterprise data protection policy.
// The managed locations (folder paths or link prefixes) are read from the environment variable
// CLOUDPICKER_EDP_MANAGED, separated by ';'.
using System;
using System.Linq;

namespace CloudStoragePicker
{
    public sealed class PickerManager
    {
        public static PickerManager Instance { get; } = new PickerManager();

        /// <summary>
        /// A shared link is allowed unless it lies under a managed location.
        /// </summary>
        public bool EDPCheckSharedLinkAllowed(string link)
        {
            if (link == null) {
                throw new ArgumentNullException(nameof(link));
            }

            return !IsUnderManagedLocation(link);
        }

        public bool EDPCheckCloudFolderIsManaged(string folder)
        {
            if (folder == null) {
                throw new ArgumentNullException(nameof(folder));
            }

            return IsUnderManagedLocation(folder);
        }

        private static bool IsUnderManagedLocation(string location)
        {
            var managed = Environment.GetEnvironmentVariable("CLOUDPICKER_EDP_MANAGED") ?? string.Empty;
            return managed.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(prefix => location.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
