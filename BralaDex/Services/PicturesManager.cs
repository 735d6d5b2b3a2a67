using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media;
using BralaDex.Services;
using SkiaSharp;
using Plugin.Media.Abstractions;

namespace BralaDex.Services
{
    /// <summary>
    /// Class used for handling pictures in the app.
    /// </summary>
    public class PicturesManager : IPicturesManager
    {
        /// <summary>
        /// The count of items in a row of a mosaic.
        /// </summary>
        private const int MOSAIC_ITEMS_ROW_COUNT = 5;

        /// <summary>
        /// The span between two pictures in a mosaic.
        /// </summary>
        private const int MOSAIC_SPAN = 5;

        /// <summary>
        /// Indicates whether the <see cref="PicturesManager"/> has already been initialized or not.
        /// </summary>
        private bool m_bIsInitialized = false;

        /// <summary>
        /// The list of file paths of pictures to delete.
        /// </summary>
        private List<string> m_arstrPicturesToDelete;

        /// <summary>
        /// Gets the file path to the list of pictures to delete.
        /// </summary>
        private string DeleteListFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PicturesToDelete.txt"); }
        }

        /// <summary>
        /// Gets the full folder path where to store files.
        /// </summary>
        /// <returns>
        /// The task which will contain the folder path as result.
        /// </returns>
        public async Task<string> GetPicturesFolderPathAsync()
        {
            string l_strResult = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            l_strResult = Path.Combine(l_strResult, "Pictures");

            if (!Directory.Exists(l_strResult))
            {
                await Task.Run(() => Directory.CreateDirectory(l_strResult));
            }

            return l_strResult;
        }

        /// <summary>
        /// Gets the file paths of the pictures linked to a specific inspection report.
        /// </summary>
        /// <param name="p_nInspectionID">The ID of the inspection report.</param>
        /// <returns>
        /// The task which will contain the file paths as result.
        /// </returns>
        public async Task<List<string>> GetPicturesFilesPathsAsync(int p_nInspectionID)
        {
            await LoadPicturesToDeleteAsync();

            DirectoryInfo l_diInfo = new DirectoryInfo(await GetPicturesFolderPathAsync());
            List<string> l_arstrFilePaths = new List<string>();

            string l_strFileName = GetPictureFileName(p_nInspectionID);
            foreach (FileInfo l_fiCurrent in l_diInfo.GetFiles())
            {
                // The names start with the six-digit ID, so ID 42 matches "000042[00].jpg" and
                // "000042[01].jpg"; pictures queued for deletion are hidden before they are
                // actually removed.
                bool l_bIsFilePathValid = (l_fiCurrent.Name.StartsWith(l_strFileName))
                    && (!m_arstrPicturesToDelete.Contains(l_fiCurrent.FullName)) ;

                if (l_bIsFilePathValid)
                {
                    l_arstrFilePaths.Add(l_fiCurrent.FullName);
                }
            }

            return l_arstrFilePaths;
        }

        /// <summary>
        /// Creates the mosaic picture corresponding to an inspection report.
        /// </summary>
        /// <param name="p_strFolderPath">The folder where to store the mosaic.</param>
        /// <param name="p_nInspectionID">The ID of the inspection report.</param>
        /// <returns>
        /// The task which will contain the file path of the mosaic as result.
        /// </returns>
        public async Task<string> CreateMosaicFile(string p_strFolderPath, int p_nInspectionID)
        {
            List<string> l_arstrFilePaths = await GetPicturesFilesPathsAsync(p_nInspectionID);
            if (l_arstrFilePaths == null)
            {
                return null;
            }

            if (l_arstrFilePaths.Count == 0)
            {
                return null;
            }

            // 1. Loads all the pictures for the inspection
            int l_nImageLinesCount = l_arstrFilePaths.Count / MOSAIC_ITEMS_ROW_COUNT;
            if (l_arstrFilePaths.Count % MOSAIC_ITEMS_ROW_COUNT > 0)
            {
                l_nImageLinesCount++;
            }

            // Each of the N rows shares the comment height minus the N-1 spans between rows, e.g.
            // with 12 pictures there are 3 rows, so a height of 300 gives (300 - 2*5) / 3 = 96
            // pixels per picture.
            int l_nResizeMaxHeight = (ApplicationSettings.ExcelCommentPictureHeight - (l_nImageLinesCount - 1) * MOSAIC_SPAN) / l_nImageLinesCount;

            List<MosaicRow> l_armrMosaic = new List<MosaicRow>();
            MosaicRow l_mrCurrent = new MosaicRow();
            foreach (string l_strPictureFilePath in l_arstrFilePaths)
            {
                using (SKBitmap l_sbOriginal = SKBitmap.Decode(l_strPictureFilePath))
                {
                    // Add an empty row
                    if (l_mrCurrent.Pictures.Count == MOSAIC_ITEMS_ROW_COUNT)
                    {
                        l_armrMosaic.Add(l_mrCurrent);

                        l_mrCurrent = new MosaicRow();
                    }

                    SKImageInfo l_NewImageSize = new SKImageInfo(0, 0, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                    // Width over height, so a 4000x3000 landscape picture gives 1.333; the longer
                    // side is brought to the maximum height and the other side follows the ratio.
                    double l_dRatio = (double)l_sbOriginal.Width / l_sbOriginal.Height;
                    if (l_sbOriginal.Height > l_sbOriginal.Width)
                    {
                        l_NewImageSize.Height = l_nResizeMaxHeight;
                        // Portrait: the height is the limit, e.g. 96 high and (int)(96 * 0.75) =
                        // 72 wide.
                        l_NewImageSize.Width = (int)(l_nResizeMaxHeight * l_dRatio);
                    }
                    else
                    {
                        // Landscape or square: the width takes the limit, so the height never
                        // exceeds it, e.g. 96 wide and (int)(96 / 1.333) = 72 high.
                        l_NewImageSize.Width = l_nResizeMaxHeight;
                        l_NewImageSize.Height = (int)(l_nResizeMaxHeight / l_dRatio);
                    }
                    SKBitmap l_sbResized = l_sbOriginal.Resize(l_NewImageSize, SKFilterQuality.High);
                    l_mrCurrent.Pictures.Add(l_sbResized);
                }
            }

            // Don't forget last line
            if (l_mrCurrent.Pictures.Count > 0)
            {
                l_armrMosaic.Add(l_mrCurrent);
            }

            // 2. Compute the mosaic sizes
            int l_nWidth = 0;
            int l_nHeight = 0;
            for (int l_nIndex = 0; l_nIndex < l_armrMosaic.Count; l_nIndex++)
            {
                int l_nRowWidth = 0;
                foreach (SKBitmap l_sbCurrent in l_armrMosaic[l_nIndex].Pictures)
                {
                    // The span goes between pictures only, so a row of k pictures adds k-1 spans.
                    if (l_nRowWidth > 0)
                    {
                        l_nRowWidth += MOSAIC_SPAN;
                    }

                    l_nRowWidth += l_sbCurrent.Width;

                    // The row height is the tallest picture, so shorter pictures can be centred
                    // vertically when drawn.
                    if (l_sbCurrent.Height > l_armrMosaic[l_nIndex].Height)
                    {
                        l_armrMosaic[l_nIndex].Height = l_sbCurrent.Height;
                    }
                }

                if (l_nRowWidth > l_nWidth)
                {
                    l_nWidth = l_nRowWidth;
                }

                // The span goes between rows only, never above the first one.
                if (l_nHeight > 0)
                {
                    l_nHeight += MOSAIC_SPAN;
                }

                l_armrMosaic[l_nIndex].Top = l_nHeight;
                l_nHeight += l_armrMosaic[l_nIndex].Height;
            }

            // 3. Creates the mosaic
            SKSurface l_skSurface = SKSurface.Create(new SKImageInfo(l_nWidth, l_nHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            l_skSurface.Canvas.Clear(SKColors.White);
            foreach (MosaicRow l_mrRow in l_armrMosaic)
            {
                float l_fLeft = 0;
                foreach (SKBitmap l_sbPicture in l_mrRow.Pictures)
                {
                    // Centres the picture within the row height; landscape pictures are shorter
                    // than portrait ones in the same row.
                    float l_fTop = l_mrRow.Top + (l_mrRow.Height - l_sbPicture.Height) / 2.0f;
                    l_skSurface.Canvas.DrawBitmap(l_sbPicture, l_fLeft, l_fTop);
                    l_fLeft += l_sbPicture.Width + MOSAIC_SPAN;
                }
            }

            // The mosaic is named by the six-digit ID only, so creating it again in the same
            // folder overwrites the previous one.
            string l_strFileName = string.Format("{0:000000}.jpg", p_nInspectionID);
            string l_strFilePath = Path.Combine(p_strFolderPath, l_strFileName);

            // 4. Saves the mosaic
            using (SKImage l_siImage = l_skSurface.Snapshot())
            {
                // JPEG at quality 80.
                using (SKData l_sdData = l_siImage.Encode(SKEncodedImageFormat.Jpeg, 80))
                {
                    await Task.Run(() =>
                    {
                        File.WriteAllBytes(l_strFilePath, l_sdData.ToArray());
                    });
                }
            }

            // Don't forget to dispose the surface and the bitmaps
            l_skSurface.Dispose();
            l_armrMosaic.ForEach((X) =>
            {
                X.Pictures.ForEach((Y) =>
                {
                    Y.Dispose();
                    Y = null;
                });
            });

            return l_strFilePath;
        }

        /// <summary>
        /// Allows the user to take a picture.
        /// </summary>
        /// <param name="p_nInspectionID">The ID of the inspection report the pictures is linked to.</param>
        /// <returns>
        /// The task which will contain the file path of the taken picture as result, 
        /// or null if the taking failed.
        /// </returns>
        public async Task<string> TakePictureAsync(int p_nInspectionID)
        {
            string l_strFileName = await GetFreePictureFileNameAsync(p_nInspectionID);

            StoreCameraMediaOptions l_scmoOptions = new StoreCameraMediaOptions { Directory = "TakenPictures", Name = l_strFileName };

            // The media plugin is initialized once per instance, before its first use.
            if (!m_bIsInitialized)
            {
                await CrossMedia.Current.Initialize();
                m_bIsInitialized = true;
            }

            string l_strTakenPictureFilePath = null;
            if (CrossMedia.Current.IsCameraAvailable)
            {
                // Null means the user cancelled; the media file is disposed once its path has been
                // read.
                using (MediaFile l_mfToFree = await CrossMedia.Current.TakePhotoAsync(l_scmoOptions))
                {
                    if (l_mfToFree != null)
                    {
                        l_strTakenPictureFilePath = l_mfToFree.Path;
                    }
                }
            }

            string l_strResult = null;
            if (l_strTakenPictureFilePath != null)
            {
                // Moves the picture from the taken pictures folder to the pictures folder
                l_strResult = await GetPicturesFolderPathAsync();
                l_strResult = Path.Combine(l_strResult, l_strFileName);

                await Task.Run(() =>
                {
                    // The picture ends up in the pictures folder under the free name picked before
                    // the camera was opened.
                    File.Move(l_strTakenPictureFilePath, l_strResult);
                });
            }

            return l_strResult;
        }

        /// <summary>
        /// Deletes all the pictures in the folder.
        /// </summary>
        public async Task EmptyPicturesFolderAsync()
        {
            // Remove the pictures one by one
            DirectoryInfo l_diFolder = new DirectoryInfo(await GetPicturesFolderPathAsync());
            foreach (FileInfo l_fiCurrent in l_diFolder.GetFiles())
            {
                await Task.Run(() =>
                {
                    l_fiCurrent.Delete();
                });
            }
        }

        /// <summary>
        /// Marks a picture as to delete.
        /// </summary>
        /// <param name="p_strFilePath">The file path to the picture to mark.</param>
        public async Task MarkPictureToDeleteAsync(string p_strFilePath)
        {
            await LoadPicturesToDeleteAsync();

            // Avoids duplicates
            if (m_arstrPicturesToDelete.Contains(p_strFilePath))
            {
                return;
            }

            await AddPictureToDeleteAsync(p_strFilePath);
        }

        /// <summary>
        /// Permanently deletes the marked pictures.
        /// </summary>
        public async Task DeleteMarkedPicturesAsync()
        {
            await Task.Run(async () =>
            {
                string l_strFolder = await GetPicturesFolderPathAsync();

                DirectoryInfo l_diInfo = new DirectoryInfo(l_strFolder);
                // Resized pictures are removed every time, whether or not they were marked.
                foreach (FileInfo l_fiCurrent in l_diInfo.GetFiles("*Resized.*"))
                {
                    l_fiCurrent.Delete();
                }

            });

            await LoadPicturesToDeleteAsync();

            if (m_arstrPicturesToDelete.Count == 0)
            {
                return;
            }

            // Looks for the paths of the pictures which can still be deleted
            // All the rest will be in the list of pictures which will remain after the deletions
            for (int l_nIndex = 0; l_nIndex < m_arstrPicturesToDelete.Count; )
            {
                bool l_bStayInList = false;
                string l_strCurrent = m_arstrPicturesToDelete[l_nIndex];

                // A file that no longer exists needs no deletion, so its path also leaves the
                // list.
                l_bStayInList = File.Exists(l_strCurrent);
                if (l_bStayInList)
                {
                    // A failed deletion keeps the path in the list so it is retried on the next
                    // call.
                    try
                    {
                        File.Delete(l_strCurrent);
                        l_bStayInList = false;
                    }
                    catch (Exception)
                    { }
                }

                if (l_bStayInList == false)
                {
                    m_arstrPicturesToDelete.RemoveAt(l_nIndex);
                }
                else
                {
                    l_nIndex++;
                }
            }

            // Saves the remaining pictures and deletes the file if no picture remains
            if (m_arstrPicturesToDelete.Count > 0)
            {
                // Rewrites the whole list file with just the paths still pending.
                using (StreamWriter l_swRemaining = new StreamWriter(DeleteListFilePath))
                {
                    foreach (string l_strCurrent in m_arstrPicturesToDelete)
                    {
                        await l_swRemaining.WriteLineAsync(l_strCurrent);
                    }
                }
            }
            else if (File.Exists(DeleteListFilePath))
            {
                File.Delete(DeleteListFilePath);
            }
        }

        /// <summary>
        /// Gets the name of pictures linked to an inspection report.
        /// </summary>
        /// <param name="p_nInspectionID">The ID of the inspection report.</param>
        /// <returns>
        /// The name of the picture.
        /// </returns>
        private string GetPictureFileName(int p_nInspectionID)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:000000}", p_nInspectionID);
        }

        /// <summary>
        /// Gets a free name of pictures linked to an inspection report.
        /// </summary>
        /// <param name="p_nInspectionID">The ID of the inspection report.</param>
        /// <returns>
        /// The task which will contain the free picture file name as result.
        /// </returns>
        private async Task<string> GetFreePictureFileNameAsync(int p_nInspectionID)
        {
            string l_strPicturesFolderPath = await GetPicturesFolderPathAsync();
            // The doubled braces survive this first format as "{0:00}", giving a second format
            // string such as "000042[{0:00}].jpg" for the index.
            string l_strFileNameFormat = string.Format(CultureInfo.InvariantCulture, "{0}[{{0:00}}].jpg", GetPictureFileName(p_nInspectionID));

            int l_nIndex = 0;
            string l_strFilePath = null;
            bool l_bAlreadyExisting = false;
            string l_strFileName;

            // Tries indexes 0, 1, 2... until no file with that name exists, so the first free slot
            // is reused after a deletion.
            do
            {
                l_strFileName = string.Format(CultureInfo.InvariantCulture, l_strFileNameFormat, l_nIndex++);
                l_strFilePath = Path.Combine(l_strPicturesFolderPath, l_strFileName);

                l_bAlreadyExisting = await Task.Run(() =>
                {
                    return File.Exists(l_strFilePath);
                });
            }
            while (l_bAlreadyExisting);

            return l_strFileName;
        }

        /// <summary>
        /// Loads the list of pictures to delete.
        /// </summary>
        private async Task LoadPicturesToDeleteAsync()
        {
            // The list is read from the file only once; afterwards the in-memory list is kept in
            // step with the file by the methods that change it.
            if (m_arstrPicturesToDelete != null)
            {
                return;
            }

            m_arstrPicturesToDelete = new List<string>();

            if (File.Exists(DeleteListFilePath) == false)
            {
                return;
            }

            using (StreamReader l_srReader = new StreamReader(DeleteListFilePath))
            {
                string l_strCurrent = await l_srReader.ReadLineAsync();
                // Reading stops at the first empty line, so paths after it are ignored.
                while (String.IsNullOrEmpty(l_strCurrent) == false)
                {
                    // Duplicate lines in the file are loaded only once.
                    if (!m_arstrPicturesToDelete.Contains(l_strCurrent))
                    {
                        m_arstrPicturesToDelete.Add(l_strCurrent);
                    }

                    l_strCurrent = await l_srReader.ReadLineAsync();
                }
            }
        }

        /// <summary>
        /// Adds a picture to the list of pictures to delete.
        /// </summary>
        /// <param name="p_strFilePath">The file path of the picture to add to the list.</param>
        private async Task AddPictureToDeleteAsync(string p_strFilePath)
        {
            await LoadPicturesToDeleteAsync();

            if (m_arstrPicturesToDelete.Contains(p_strFilePath))
            { return; }

            m_arstrPicturesToDelete.Add(p_strFilePath);

            // Appends to the list file, so earlier entries are kept.
            using (StreamWriter l_swAdd = new StreamWriter(DeleteListFilePath, true))
            {
                await l_swAdd.WriteLineAsync(p_strFilePath);
            }
        }

        /// <summary>
        /// Class which represents a row in the mosaic.
        /// </summary>
        private class MosaicRow
        {
            /// <summary>
            /// Gets the vertical value for this row in the mosaic.
            /// </summary>
            public int Top { get; set; }

            /// <summary>
            /// Gets the row height.
            /// </summary>
            public int Height { get; set; }

            /// <summary>
            /// Gets the row width.
            /// </summary>
            public int Width { get; set; }

            /// <summary>
            /// Gets the pictures in this row of the mosaic.
            /// </summary>
            public List<SKBitmap> Pictures { get; } = new List<SKBitmap>();
        }
    }
}
