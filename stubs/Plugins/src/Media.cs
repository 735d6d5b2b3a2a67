// Stand-in for Plugin.Media's camera: a "taken" photo is a copy of the picture file named by BRALADEX_CAMERA_PICTURE.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string p_strPath)
        {
            Path = p_strPath;
        }

        public string Path { get; }

        public void Dispose()
        {
        }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        private static readonly IMedia m_mCurrent = new FileCamera();

        public static IMedia Current
        {
            get => m_mCurrent;
        }
    }

    /// <summary>
    /// The camera is there while BRALADEX_CAMERA_PICTURE names an existing file (default: none, so no camera).
    /// A photo is stored as the options ask, under the app's data folder: Pictures/[Directory]/[Name].
    /// </summary>
    internal class FileCamera : IMedia
    {
        private static string PictureFilePath
        {
            get => Environment.GetEnvironmentVariable("BRALADEX_CAMERA_PICTURE");
        }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsCameraAvailable
        {
            get => !String.IsNullOrEmpty(PictureFilePath) && File.Exists(PictureFilePath);
        }

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string l_strFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pictures", options.Directory ?? String.Empty);
            string l_strName = String.IsNullOrEmpty(options.Name) ? $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}.jpg" : options.Name;
            string l_strPath = Path.Combine(l_strFolder, l_strName);

            await Task.Run(() =>
            {
                Directory.CreateDirectory(l_strFolder);
                File.Copy(PictureFilePath, l_strPath, true);
            });

            return new MediaFile(l_strPath);
        }
    }
}
