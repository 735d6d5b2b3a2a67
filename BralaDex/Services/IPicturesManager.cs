/*
 * Picture storage keyed by inspection ID: folder and file paths, capture, marking files for later
 * bulk deletion, emptying the folder, and building a mosaic file.
 */
namespace BralaDex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IPicturesManager
    {
        Task<string> GetPicturesFolderPathAsync();
        Task<List<string>> GetPicturesFilesPathsAsync( int p_nInspectionID );

        Task MarkPictureToDeleteAsync( string p_strFilePath );
        Task<string> TakePictureAsync( int p_nInspectionID );

        Task DeleteMarkedPicturesAsync();

        Task EmptyPicturesFolderAsync();

        Task<string> CreateMosaicFile( string p_strFolderPath , int p_nInspectionID);
    }
}
