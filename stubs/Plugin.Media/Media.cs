// Stand-in for the Plugin.Media package: there is no camera or gallery, so picking or taking a
// photo returns the file named by the EVLEVIA_MEDIA_FILE environment variable, or null (the user
// cancelled) when it is unset or the file is missing.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new FileMedia();
    }

    class FileMedia : IMedia
    {
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> PickPhotoAsync() => Task.FromResult(ChosenFile());

        public Task<MediaFile> TakePhotoAsync() => Task.FromResult(ChosenFile());

        static MediaFile ChosenFile()
        {
            var path = Environment.GetEnvironmentVariable("EVLEVIA_MEDIA_FILE");
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? new MediaFile(Path.GetFullPath(path)) : null;
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<bool> Initialize();
        /// <summary>The photo chosen, or null when cancelled.</summary>
        Task<MediaFile> PickPhotoAsync();
        /// <summary>The photo taken, or null when cancelled.</summary>
        Task<MediaFile> TakePhotoAsync();
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void Dispose()
        {
        }
    }
}
