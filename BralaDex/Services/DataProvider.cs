/*
 * Keeps zones, lines, inspections and inspectors in a local SQLite file and builds an export
 * package from them. Each read and write runs on a worker task under one static lock, using a
 * fresh connection from OpenConnexion, which creates the tables on first use and again after
 * DeleteDatabaseAsync. PrepareDataToSendAsync walks the zones held in memory and reads each line's
 * inspections. It draws a PNG force chart per measurement on a shared SkiaSharp surface, fills one
 * spreadsheet row per inspection from an embedded template, attaches charts and picture mosaics as
 * cell comments, and then deletes the columns the current settings do not use. Progress goes out
 * through PrepareDataProgressChanged as an integer percentage.
 */
using WELRINEX.Polux;
using WELRINEX.Polux.Calculation;
using WELRINEX.Polux.Measurement;

using FlexCel.Core;
using FlexCel.XlsAdapter;

using BralaDex.Models;
using BralaDex.Properties;

using SkiaSharp;

using SQLite;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace BralaDex.Services
{
    #region DataProvider

    /// <summary>
    /// Instances share the static lock and the static chart drawing objects, but each keeps its own
    /// table-creation flag.
    /// </summary>
    public class DataProvider : IDataProvider
    {
        #region Const

        /// <summary>
        /// The same file name serves the live database in local application data and the copy
        /// placed in each export folder.
        /// </summary>
        private const string DATABASE_FILE_NAME = "BralaDex.db3";

        /// <summary>
        /// Table names are interpolated into SQL here, but the first delete statement in
        /// DeleteZoneAsync spells the same names literally, so a rename must change both places.
        /// </summary>
        private const string ZONES_TABLE_NAME = "Zones";
        private const string LINES_TABLE_NAME = "Lines";
        private const string INSPECTIONS_TABLE_NAME = "Inspections";
        private const string INSPECTORS_TABLE_NAME = "Inspectors";

        #endregion
        #region Enum

        /// <summary>
        /// One-based worksheet column indices of the Data sheet template, in template order: ID is
        /// column 1 and each later member is one more, so Measurement1 is 44, Remarks 74 and Charts
        /// 76. Count (77) is one past the last data column and bounds the border range. Row writes,
        /// header translation and column removal all use these fixed indices, so the order must
        /// match the template as it is before any column is deleted.
        /// </summary>
        private enum ExcelColumns
        {
            ID = 1,
            Zone,
            Line,
            PoleNumber,
            PoleTag,
            CrossBeam,
            PoleLength,
            Circumference,
            Species,
            ImpregnationType,
            ImpregnationYear,
            Date,
            Time,
            Inspector,
            Temperature,
            Rain,
            Latitude,
            Longitude,
            Accuracy,
            WetGround,
            MechDamage,
            Woodpecker,
            Cracks,
            Insects,
            Knots,
            MechDamageNumeric,
            SurfaceDecay,
            TopDecay,
            CarpenterAnts,
            ButtRot,
            FireDamage,
            BentPole,
            LightningDamage,
            SplitTop,
            BrokenGround,
            LooseHardware,
            Termites,
            VoleDamage,
            FrayedPrimaryOrNeutralWire,
            Critical,
            BadCrossarm,
            TrimTrees,
            PoluxDevice,
            Measurement1,
            Force1,
            Moisture1,
            Sigma1,
            Analysis1,
            Result1,
            Measurement2,
            Force2,
            Moisture2,
            Sigma2,
            Analysis2,
            Result2,
            Measurement3,
            Force3,
            Moisture3,
            Sigma3,
            Analysis3,
            Result3,
            Measurement4,
            Force4,
            Moisture4,
            Sigma4,
            Analysis4,
            Result4,
            Nominal,
            SigmaAvg,
            SigmaRatio,
            ResultAvg,
            ResultCorrection,
            ResultFinal,
            Remarks,
            Pictures,
            Charts,
            Count
        }

        /// <summary>
        /// Chooses the MIME type stored with an image comment: Jpg gives image/jpeg, and anything
        /// else gives image/png.
        /// </summary>
        private enum ImageTypes
        {
            Png,
            Jpg,
        }

        #endregion
        #region Members

        /// <summary>
        /// Static, so every DataProvider instance serialises its database work and
        /// DeleteDatabaseAsync through the same lock.
        /// </summary>
        private static readonly object m_objLocker = new object();

        /// <summary>
        /// Set by OpenConnexion once the tables are created and cleared by DeleteDatabaseAsync. It
        /// is per instance, so a new instance re-runs table creation on its first connection.
        /// </summary>
        private bool m_bInitialized;

        #region Chart member

        /// <summary>
        /// Paints and surface are static and built once by CreateChartBackground. They stay null
        /// until it runs, so chart drawing must come after that call.
        /// </summary>
        private static SKPaint m_spTitle;
        private static SKPaint m_spYAxisValues;
        private static SKPaint m_spXAxisValues;
        private static SKPaint m_spAxis;
        private static SKPaint m_spForce;
        /// <summary>
        /// A single surface reused for every chart: each chart clears it, draws on it and snapshots
        /// it to a file before the next chart starts.
        /// </summary>
        private static SKSurface m_sfBackground;

        /// <summary>
        /// Chart layout in pixels: the plot runs from x 25 to 240 (CHART_LEFT plus CHART_WIDTH) and
        /// from y 225 up to 25 (CHART_BOTTOM minus CHART_HEIGHT). This leaves the top strip for the
        /// title at y 15 and the bottom strip for the x labels.
        /// </summary>
        private const int CHART_SIZE = 250;
        private const float CHART_LEFT = 25;
        private const float CHART_BOTTOM = 225;
        private const float CHART_WIDTH = 215;
        private const float CHART_HEIGHT = 200;
        private const float CHART_TITLE_POS = 15;
        private const string CHART_FONT_FAMILY = "sans-serif";

        #endregion

        #endregion // Members 
        #region Events

        /// <summary>
        /// Raised during PrepareDataToSendAsync with an integer percentage and null user state.
        /// </summary>
        public event ProgressChangedEventHandler PrepareDataProgressChanged;

        #endregion
        #region Properties

        /// <summary>
        /// Root folder for the database; BackupDatabaseAsync and PrepareDataToSendAsync build their
        /// paths from the same special folder.
        /// </summary>
        private string DataFolderPath
        {
            get
            {
                return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            }
        }

        /// <summary>
        /// Parent of the timestamped folders that PrepareDataToSendAsync creates.
        /// </summary>
        public string ToSendFolderPath
        {
            get { return Path.Combine(DataFolderPath, "ToSend"); }
        }

        public string DatabaseFilePath
        {
            get { return Path.Combine(DataFolderPath, DATABASE_FILE_NAME); }
        }

        #endregion // Properties
        #region interface IDataProvider

        /// <summary>
        /// Counts every row of the inspections table, whatever zone or line it belongs to.
        /// PrepareDataToSendAsync uses the count to size its progress total.
        /// </summary>
        public Task<int> GetTotalInspectionsCountAsync()
        {
            // Pattern shared by the data methods below: run on a worker task, hold the static lock
            // for the whole call, and dispose the connection before the lock is released.
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        return l_cConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {INSPECTIONS_TABLE_NAME}");
                    }
                }
            });
        }

        public Task<IList<Zone>> GetZonesAsync()
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        // Rows come back sorted by name, and each is flagged as saved and loaded
                        // so callers treat it as matching the database.
                        IList<Zone> l_lstResult = l_cConnection.Query<Zone>($"SELECT * FROM [{ZONES_TABLE_NAME}] ORDER BY [Name]").ToList();

                        foreach (Zone l_zItem in l_lstResult)
                        {
                            l_zItem.IsSaved = true;
                            l_zItem.IsLoaded = true;
                        }

                        return l_lstResult;
                    }
                }
            });
        }

        /// <summary>
        /// Counts the inspections of every line in the zone.
        /// </summary>
        public Task<int> GetZoneInspectionsCountAsync(int p_nZoneID)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        // Zone membership is indirect because inspections carry only a LineID, so
                        // the subquery collects the zone's line IDs first. A zone with no lines
                        // gives 0.
                        return l_cConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {INSPECTIONS_TABLE_NAME} WHERE LineID IN (SELECT ID FROM {LINES_TABLE_NAME} WHERE ZoneID=?)", p_nZoneID);
                    }
                }
            });
        }

        /// <summary>
        /// Counts the inspections whose InspectorID matches; an unknown ID gives 0.
        /// </summary>
        public Task<int> GetInspectorInspectionsCountAsync(int p_nInspectorID)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        return l_cConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {INSPECTIONS_TABLE_NAME} WHERE InspectorID=?", p_nInspectorID);
                    }
                }
            });
        }

        /// <summary>
        /// Returns only the lines whose ZoneID matches, ordered by name and flagged as saved and
        /// loaded.
        /// </summary>
        public Task<IList<Line>> GetLinesAsync(int p_nZoneID)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        string l_strSQL = $"SELECT * FROM [{LINES_TABLE_NAME}] WHERE ZoneID=? ORDER BY [Name]";

                        IList<Line> l_lstResult = l_cConnection.Query<Line>(l_strSQL, p_nZoneID).ToList();

                        foreach (Line l_lItem in l_lstResult)
                        {
                            l_lItem.IsSaved = true;
                            l_lItem.IsLoaded = true;
                        }

                        return l_lstResult;
                    }
                }
            });
        }

        /// <summary>
        /// Always inserts, whatever the object's ID. The flags are set only after the insert
        /// returns, so an exception leaves them unchanged.
        /// </summary>
        public Task AddAsync(ObservableDataObject p_odoNew)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        l_cConnection.Insert(p_odoNew);
                    }

                    p_odoNew.IsSaved = true;
                    p_odoNew.IsLoaded = true;
                }
            });
        }

        /// <summary>
        /// Results are ordered by inspection time. The result is a List, which
        /// PrepareDataToSendAsync relies on when it casts it back.
        /// </summary>
        public Task<IList<Inspection>> GetInspectionsAsync(int p_nLineID)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        string l_strSQL = $"SELECT * FROM [{INSPECTIONS_TABLE_NAME}] WHERE LineID=? ORDER BY [Time]";

                        IList<Inspection> l_lstResult = l_cConnection.Query<Inspection>(l_strSQL, p_nLineID).ToList();

                        foreach (Inspection l_iItem in l_lstResult)
                        {
                            l_iItem.IsSaved = true;
                            l_iItem.IsLoaded = true;
                        }

                        return l_lstResult;
                    }
                }
            });
        }

        /// <summary>
        /// Returns all inspectors sorted by name.
        /// </summary>
        public Task<IList<Inspector>> GetInspectorsAsync()
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        IList<Inspector> l_lstResult = l_cConnection.Query<Inspector>($"SELECT * FROM [{INSPECTORS_TABLE_NAME}] ORDER BY [Name]").ToList();

                        foreach (Inspector l_iItem in l_lstResult)
                        {
                            // Unlike zones, lines and inspections, inspectors are flagged only as
                            // saved; IsLoaded keeps whatever value the object was built with.
                            l_iItem.IsSaved = true;
                        }

                        return l_lstResult;
                    }
                }
            });
        }

        /// <summary>
        /// A positive ID means the row exists and is updated, while zero or a negative ID means a
        /// new row is inserted. The returned value is the object's ID as read after the write.
        /// </summary>
        public Task<int> SaveAsync(ObservableDataObject p_odoItem)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    int l_nResult;

                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        if (p_odoItem.ID > 0)
                        {
                            l_cConnection.Update(p_odoItem);
                        }
                        else
                        {
                            l_cConnection.Insert(p_odoItem);
                        }

                        p_odoItem.IsSaved = true;

                        l_nResult = p_odoItem.ID;
                    }

                    return l_nResult;
                }
            });
        }

        /// <summary>
        /// Returns the row count reported by the delete, which is 0 when no row matches the
        /// object's key. The object is flagged as saved afterwards in either case.
        /// </summary>
        public Task<int> DeleteAsync(ObservableDataObject p_odoItem)
        {
            return Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    int l_nResult;

                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        l_nResult = l_cConnection.Delete(p_odoItem);

                        p_odoItem.IsSaved = true;
                    }

                    return l_nResult;
                }
            });
        }

        /// <summary>
        /// Deletes a zone and everything under it in child-first order within one lock:
        /// inspections, then lines, then the zone.
        /// </summary>
        public async Task DeleteZoneAsync(int p_nZoneID)
        {
            await Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        // Runs first because it reaches the inspections through the zone's lines.
                        // Once those lines are deleted, the inspections could no longer be matched
                        // by this query.
                        string l_strSQL = "DELETE FROM Inspections WHERE Inspections.LineID IN" +
                                                                        "(SELECT Lines.ID FROM Lines INNER JOIN " +
                                                                                             "Zones ON Lines.ZoneID = Zones.ID " +
                                                                                             "WHERE Zones.ID=?)";

                        l_cConnection.Execute(l_strSQL, p_nZoneID);

                        // With the inspections gone, the zone's lines can be removed, and then the
                        // zone row itself.
                        l_strSQL = $"DELETE FROM {LINES_TABLE_NAME} WHERE ZoneID=?";
                        l_cConnection.Execute(l_strSQL, p_nZoneID);

                        l_strSQL = $"DELETE FROM {ZONES_TABLE_NAME} WHERE ID=?";
                        l_cConnection.Execute(l_strSQL, p_nZoneID);
                    }
                }
            });
        }

        /// <summary>
        /// Removes one line together with its inspections.
        /// </summary>
        public async Task DeleteLineAsync(int p_nLineID)
        {
            await Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    using (SQLiteConnection l_cConnection = OpenConnexion())
                    {
                        // Inspections go before the line itself, so none is left pointing at a
                        // deleted line ID.
                        string l_strSQL = $"DELETE FROM {INSPECTIONS_TABLE_NAME} WHERE LineID=?";
                        l_cConnection.Execute(l_strSQL, p_nLineID);

                        l_strSQL = $"DELETE FROM {LINES_TABLE_NAME} WHERE ID=?";
                        l_cConnection.Execute(l_strSQL, p_nLineID);
                    }
                }
            });
        }

        /// <summary>
        /// Copies the live database into Backup/yyyy/MM/dd under local application data, names the
        /// copy by the time of day, and returns its path. Example: a backup taken at 14:05:09 is
        /// written as 140509.db3 inside that day's folder.
        /// </summary>
        public async Task<string> BackupDatabaseAsync()
        {
            string l_strBackupFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            l_strBackupFolderPath = Path.Combine(l_strBackupFolderPath,
                                                 "Backup",
                                                 string.Format(CultureInfo.InvariantCulture, "{0:yyyy}", DateTime.Today),
                                                 string.Format(CultureInfo.InvariantCulture, "{0:MM}", DateTime.Today),
                                                 string.Format(CultureInfo.InvariantCulture, "{0:dd}", DateTime.Today));
            if (!Directory.Exists(l_strBackupFolderPath))
            {
                await Task.Run(() => Directory.CreateDirectory(l_strBackupFolderPath));
            }

            string l_strFileName = string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}.db3", DateTime.Now);
            string l_strBackupFilePath = Path.Combine(l_strBackupFolderPath, l_strFileName);
            // File.Copy is called without overwrite, so a second backup within the same second
            // throws an IOException instead of replacing the first.
            await Task.Run(() => System.IO.File.Copy(DatabaseFilePath, l_strBackupFilePath));

            return l_strBackupFilePath;
        }

        /// <summary>
        /// Removes the database file under the lock and clears the table flag, so the next
        /// OpenConnexion creates the empty tables in a new file.
        /// </summary>
        public async Task DeleteDatabaseAsync()
        {
            await Task.Run(() =>
            {
                lock (m_objLocker)
                {
                    System.IO.File.Delete(DatabaseFilePath);
                    m_bInitialized = false;
                }
            });
        }

        /// <summary>
        /// Builds ToSend/yyyyMMdd_HHmmss holding a copy of the database, Charts and Mosaics folders
        /// and Data.xlsx, then returns that folder's path. Rows follow the in-memory Zone.Items and
        /// each zone's Lines, while the inspections themselves are read from the database line by
        /// line.
        /// </summary>
        public async Task<string> PrepareDataToSendAsync()
        {
            int l_nOperationsCount = await GetTotalInspectionsCountAsync();

            // Three fixed steps are added to one step per inspection: creating the folder, loading
            // the template and saving. Example: 5 inspections give a total of 8, reported as 12,
            // 25, 37, 50, 62, 75, 87 and 100 percent because the division uses integers.
            l_nOperationsCount += 3;

            int l_nCurrentOperation = 0;

            // Second-level timestamp, so two exports in the same second share a folder and the
            // database copy below would then fail because the file already exists.
            string l_strFolderName = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss}", DateTime.Now);
            string l_strResult = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToSend", l_strFolderName);
            if (!Directory.Exists(l_strResult))
            {
                await Task.Run(() => Directory.CreateDirectory(l_strResult));
            }

            RaisePrepareDataProgressChanged(++l_nCurrentOperation, l_nOperationsCount);

            string l_strChartsFolderPath = Path.Combine(l_strResult, "Charts");

            // Charts and Mosaics are created before any inspection is processed, since chart and
            // mosaic files are written into them inside the loop.
            await Task.Run(() => Directory.CreateDirectory(l_strChartsFolderPath));

            string l_strMosaicsFolderPath = Path.Combine(l_strResult, "Mosaics");

            await Task.Run(() => Directory.CreateDirectory(l_strMosaicsFolderPath));

            // Must run before any chart is drawn, because CreateMeasurementChartAsync draws on the
            // surface this creates; calls after the first return at once.
            CreateChartBackground();

            string l_strDestDataFilePath = Path.Combine(l_strResult, DATABASE_FILE_NAME);
            // The copy is taken before the spreadsheet is built, so it holds the data as of this
            // moment.
            await Task.Run(() => System.IO.File.Copy(DatabaseFilePath, l_strDestDataFilePath));

            XlsFile l_xfData = new XlsFile();

            // The workbook is read from the embedded template bytes. Rows 1 to 3 hold the headers
            // that TranslateExcelColsTitle fills in.
            using (MemoryStream l_sData = new MemoryStream(Resources.DataTemplate))
            {
                l_xfData.Open(l_sData);
            }

            // All later cell, comment and column operations act on the sheet selected here.
            l_xfData.ActiveSheetByName = "Data";

            RaisePrepareDataProgressChanged(++l_nCurrentOperation, l_nOperationsCount);

            TranslateExcelColsTitle(l_xfData);

            // Data starts below the three header rows.
            int l_nCurrRow = 4;
            foreach (Zone l_zCurrent in Zone.Items)
            {
                foreach (Line l_lCurrent in l_zCurrent.Lines)
                {
                    // Each call opens its own connection under the lock; the cast holds because
                    // GetInspectionsAsync builds its result with ToList.
                    List<Inspection> l_liInspections = (List<Inspection>)await GetInspectionsAsync(l_lCurrent.ID);
                    foreach (Inspection l_iCurrent in l_liInspections)
                    {
                        // One slot per measurement index 0 to 3. Slots stay null for missing
                        // measurements and are skipped when image comments are attached.
                        string[] l_arstrGraphFilePaths = new string[4];

                        if (l_iCurrent.HasMeasurement)
                        {
                            for (int l_nIndex = 0; l_nIndex < 4; ++l_nIndex)
                            {
                                // A null measurement at an index gets no chart, and its slot stays
                                // empty.
                                PoluxMeasurement l_pmMeasurement = l_iCurrent.GetMeasurement(l_nIndex);
                                if (l_pmMeasurement != null)
                                {
                                    // Charts are written before the row's cells so that
                                    // GetChartFileNames, which scans the Charts folder, finds this
                                    // inspection's files.
                                    l_arstrGraphFilePaths[l_nIndex] = await CreateMeasurementChartAsync(l_iCurrent.ID, l_strChartsFolderPath, l_iCurrent.PoluxSerialNumber, l_pmMeasurement);
                                }
                            }
                        }

                        // Every write below addresses the full template layout by enum index;
                        // column removal happens only after the loop.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ID, l_iCurrent.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Zone, l_zCurrent.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Line, l_lCurrent.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.PoleNumber, l_iCurrent.PoleNumber);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.PoleTag, l_iCurrent.PoleTag);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.CrossBeam, l_iCurrent.IsCrossBeam);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.PoleLength, l_iCurrent.DisplayPoleLength);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Circumference, l_iCurrent.ExcelCircumference);
                        // Missing related records give null, which leaves the cell empty.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Species, l_iCurrent.Species?.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ImpregnationType, l_iCurrent.Impregnation?.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ImpregnationYear, l_iCurrent.ImpregnationYear);
                        // Date and Time columns both receive the same DateTime value.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Date, l_iCurrent.Time);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Time, l_iCurrent.Time);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Inspector, l_iCurrent.Inspector?.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Temperature, l_iCurrent.DisplayTemperature);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Rain, l_iCurrent.Rain?.Name);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Longitude, l_iCurrent.Longitude);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Latitude, l_iCurrent.Latitude);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Accuracy, l_iCurrent.Accuracy);
                        // The true flag makes SetCellValue read these integer levels as damage
                        // intensities: 0 is blank, 1 is light and 2 is yes.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.WetGround, l_iCurrent.WetGround, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.MechDamage, l_iCurrent.MechanicalDamage, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Woodpecker, l_iCurrent.Woodpecker, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Cracks, l_iCurrent.Cracks, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Insects, l_iCurrent.Insects, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Knots, l_iCurrent.Knots);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.MechDamageNumeric, l_iCurrent.ExcelMechanicalDamageNumeric);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.SurfaceDecay, l_iCurrent.ExcelSurfaceDecay);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.TopDecay, l_iCurrent.TopDecay, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.CarpenterAnts, l_iCurrent.CarpenterAnts, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ButtRot, l_iCurrent.ButtRot, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.FireDamage, l_iCurrent.FireDamage, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.BentPole, l_iCurrent.BentPole, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.LightningDamage, l_iCurrent.LightningDamage, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.SplitTop, l_iCurrent.SplitTop, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.BrokenGround, l_iCurrent.BrokenGround, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.LooseHardware, l_iCurrent.LooseHardware, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Termites, l_iCurrent.Termites, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.VoleDamage, l_iCurrent.VoleDamage, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.FrayedPrimaryOrNeutralWire, l_iCurrent.FrayedPrimaryOrNeutralWire, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Critical, l_iCurrent.Critical, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.BadCrossarm, l_iCurrent.BadCrossarm, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.TrimTrees, l_iCurrent.TrimTrees, true);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.PoluxDevice, l_iCurrent.PoluxSerialNumber);
                        // Only the measurement's ID goes into this column; the chart for it is
                        // attached below as a comment on the same cell.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Measurement1, l_iCurrent.Measurement1?.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Force1, l_iCurrent.Force1);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Moisture1, l_iCurrent.Moisture1);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Sigma1, l_iCurrent.ExcelSigma1);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Analysis1, l_iCurrent.Analysis1);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Result1, l_iCurrent.Result1);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Measurement2, l_iCurrent.Measurement2?.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Force2, l_iCurrent.Force2);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Moisture2, l_iCurrent.Moisture2);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Sigma2, l_iCurrent.ExcelSigma2);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Analysis2, l_iCurrent.Analysis2);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Result2, l_iCurrent.Result2);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Measurement3, l_iCurrent.Measurement3?.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Force3, l_iCurrent.Force3);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Moisture3, l_iCurrent.Moisture3);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Sigma3, l_iCurrent.ExcelSigma3);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Analysis3, l_iCurrent.Analysis3);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Result3, l_iCurrent.Result3);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Measurement4, l_iCurrent.Measurement4?.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Force4, l_iCurrent.Force4);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Moisture4, l_iCurrent.Moisture4);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Sigma4, l_iCurrent.ExcelSigma4);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Analysis4, l_iCurrent.Analysis4);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Result4, l_iCurrent.Result4);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Nominal, l_iCurrent.ExcelSpeciesNominal);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.SigmaAvg, l_iCurrent.ExcelSigmaAvg);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.SigmaRatio, l_iCurrent.SigmaNominalFactor);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ResultAvg, l_iCurrent.ResultAvg);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ResultCorrection, l_iCurrent.ResultCorrection);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.ResultFinal, l_iCurrent.FinalResult);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Remarks, l_iCurrent.Remarks);

                        // The picture paths feed only the file-name list written to the Pictures
                        // column.
                        var l_liPicturesFilesPaths = await App.Locator.PicturesManager.GetPicturesFilesPathsAsync(l_iCurrent.ID);
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Pictures, ConcatFileNames(l_liPicturesFilesPaths));
                        // Lists every file in Charts whose name starts with the inspection ID
                        // padded to six digits, e.g. 000042[1].png and 000042[2].png for
                        // inspection 42.
                        SetCellValue(l_xfData, l_nCurrRow, ExcelColumns.Charts, GetChartFileNames(l_strResult, l_iCurrent.ID));

                        // Each chart becomes the picture of a comment on its measurement's column:
                        // index 0 maps to Measurement1 (column 44), 1 to Measurement2 (50), 2 to
                        // Measurement3 (56) and 3 to Measurement4 (62).
                        for (int l_nIndex = 0; l_nIndex < 4; ++l_nIndex)
                        {
                            string l_strGraphFilePath = l_arstrGraphFilePaths[l_nIndex];

                            if (!string.IsNullOrEmpty(l_strGraphFilePath))
                            {
                                int l_nCol = 0;
                                switch (l_nIndex)
                                {
                                    case 0:
                                        l_nCol = (int)ExcelColumns.Measurement1;
                                        break;

                                    case 1:
                                        l_nCol = (int)ExcelColumns.Measurement2;
                                        break;

                                    case 2:
                                        l_nCol = (int)ExcelColumns.Measurement3;
                                        break;

                                    case 3:
                                        l_nCol = (int)ExcelColumns.Measurement4;
                                        break;
                                }

                                SetImageComment(l_xfData, l_nCurrRow, l_nCol, l_strGraphFilePath, ImageTypes.Png);
                            }
                        }

                        // The mosaic image goes into a comment on the Remarks column; an empty or
                        // whitespace path makes SetImageComment do nothing.
                        string l_strMosaicImagePath = await App.Locator.PicturesManager.CreateMosaicFile(l_strMosaicsFolderPath, l_iCurrent.ID);
                        SetImageComment(l_xfData, l_nCurrRow, (int)ExcelColumns.Remarks, l_strMosaicImagePath, ImageTypes.Jpg);

                        ++l_nCurrRow;

                        // One progress step per inspection, raised after its row is complete.
                        RaisePrepareDataProgressChanged(++l_nCurrentOperation, l_nOperationsCount);
                    }

                    // Medium border under the last row of each line. For a line that produced no
                    // rows it lands on the row above, which is the previous line's last row or
                    // header row 3.
                    SetRowBottomBorder(l_xfData, l_nCurrRow - 1, TFlxBorderStyle.Medium);
                }

                // Thick border under the zone's last row. It is applied after that line's medium
                // border and so replaces it there.
                SetRowBottomBorder(l_xfData, l_nCurrRow - 1, TFlxBorderStyle.Thick);
            }

            // Must come after every write, because all the writes above address columns by their
            // fixed enum index.
            RemoveUnusedCols(l_xfData);

            await Task.Run(() => l_xfData.Save(Path.Combine(l_strResult, "Data.xlsx")));

            // Saving is the last counted step, so this event reports 100 percent.
            RaisePrepareDataProgressChanged(++l_nCurrentOperation, l_nOperationsCount);

            return l_strResult;
        }

        #endregion // interface IDataProvider 
        #region Methods

        #region Private

        /// <summary>
        /// Fills the three header rows: row 1 gets group titles on the first column of each group,
        /// row 2 a per-column title, and row 3 the unit names from the current unit settings for
        /// measured columns.
        /// </summary>
        private void TranslateExcelColsTitle(XlsFile p_xfData)
        {
            SetCellValue(p_xfData, 1, ExcelColumns.ID, Resources.DataTemplateIdentification);
            SetCellValue(p_xfData, 1, ExcelColumns.PoleNumber, Resources.DataTemplatePole);
            SetCellValue(p_xfData, 1, ExcelColumns.Date, Resources.DataTemplateInspection);
            SetCellValue(p_xfData, 1, ExcelColumns.ImpregnationType, Resources.DataTemplateImpregnation);
            SetCellValue(p_xfData, 1, ExcelColumns.Latitude, Resources.DataTemplateLocation);
            SetCellValue(p_xfData, 1, ExcelColumns.WetGround, Resources.DataTemplateVisualInspection);
            SetCellValue(p_xfData, 1, ExcelColumns.PoluxDevice, Resources.DataTemplatePoluxMeasurement);
            SetCellValue(p_xfData, 1, ExcelColumns.Nominal, Resources.DataTemplateResult);
            SetCellValue(p_xfData, 1, ExcelColumns.Remarks, Resources.DataTemplateRemarks);
            SetCellValue(p_xfData, 1, ExcelColumns.Pictures, Resources.DataTemplatePictures);
            SetCellValue(p_xfData, 1, ExcelColumns.Charts, Resources.DataTemplateCharts);

            // Every member, Count included, is looked up as the resource named DataTemplate plus
            // the enum name, e.g. DataTemplateSigma1.
            foreach (ExcelColumns l_ecColumn in Enum.GetValues(typeof(ExcelColumns)))
            {
                // ResourceManager.GetString returns null for a missing name, and a null value
                // clears the cell.
                string l_strValue = Resources.ResourceManager.GetString($"DataTemplate{l_ecColumn}");

                SetCellValue(p_xfData, 2, l_ecColumn, l_strValue);
            }

            // Row 3 carries units only for the columns that hold lengths, temperature or strength.
            SetCellValue(p_xfData, 3, ExcelColumns.PoleLength, UnitsConverter.Current.LengthMediumUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Circumference, UnitsConverter.Current.LengthSmallUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Temperature, UnitsConverter.Current.TemperatureUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.MechDamageNumeric, UnitsConverter.Current.LengthSmallUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.SurfaceDecay, UnitsConverter.Current.LengthSmallUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Sigma1, UnitsConverter.Current.StrengthUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Sigma2, UnitsConverter.Current.StrengthUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Sigma3, UnitsConverter.Current.StrengthUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Sigma4, UnitsConverter.Current.StrengthUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.Nominal, UnitsConverter.Current.StrengthUnits);
            SetCellValue(p_xfData, 3, ExcelColumns.SigmaAvg, UnitsConverter.Current.StrengthUnits);
        }

        /// <summary>
        /// Deletes whole columns that the current customer settings or the extended-visual option
        /// leave unused, and keeps any row 1 group title that sat on a deleted column.
        /// </summary>
        private void RemoveUnusedCols(XlsFile p_xfData)
        {
            List<ExcelColumns> l_liColsToRemove = new List<ExcelColumns>();

            // Standard and multivariate calculations exclude each other here. The cross-beam,
            // extended-visual and measurement-count checks below add to the list independently.
            if (Customer.Current.IsStandardCalculation)
            {
                l_liColsToRemove.Add(ExcelColumns.Species);
                l_liColsToRemove.Add(ExcelColumns.Knots);
                l_liColsToRemove.Add(ExcelColumns.MechDamageNumeric);
                l_liColsToRemove.Add(ExcelColumns.SurfaceDecay);
                l_liColsToRemove.Add(ExcelColumns.Nominal);
                l_liColsToRemove.Add(ExcelColumns.SigmaRatio);
            }
            else if (Customer.Current.IsMultivariateCalculation)
            {
                l_liColsToRemove.Add(ExcelColumns.ImpregnationType);
                l_liColsToRemove.Add(ExcelColumns.MechDamage);
            }
            // The cross-beam column stays only for the AdditionalDamageWithProbe parameter set.
            if (Customer.Current.CalcParametersID != CalcParameterIDs.AdditionalDamageWithProbe)
            {
                l_liColsToRemove.Add(ExcelColumns.CrossBeam);
            }

            if (!ApplicationSettings.ExtendedVisual)
            {
                l_liColsToRemove.Add(ExcelColumns.TopDecay);
                l_liColsToRemove.Add(ExcelColumns.CarpenterAnts);
                l_liColsToRemove.Add(ExcelColumns.ButtRot);
                l_liColsToRemove.Add(ExcelColumns.FireDamage);
                l_liColsToRemove.Add(ExcelColumns.BentPole);
                l_liColsToRemove.Add(ExcelColumns.LightningDamage);
                l_liColsToRemove.Add(ExcelColumns.SplitTop);
                l_liColsToRemove.Add(ExcelColumns.BrokenGround);
                l_liColsToRemove.Add(ExcelColumns.LooseHardware);
                l_liColsToRemove.Add(ExcelColumns.Termites);
                l_liColsToRemove.Add(ExcelColumns.VoleDamage);
                l_liColsToRemove.Add(ExcelColumns.FrayedPrimaryOrNeutralWire);
                l_liColsToRemove.Add(ExcelColumns.Critical);
                l_liColsToRemove.Add(ExcelColumns.BadCrossarm);
                l_liColsToRemove.Add(ExcelColumns.TrimTrees);
            }

            // Measurement sets 1 and 2 are always kept, while sets 3 and 4 are removed when the
            // customer uses fewer measurements. Example: a count of 2 removes both sets, and a
            // count of 3 removes only set 4.
            if (Customer.Current.MeasurementsCount < 3)
            {
                l_liColsToRemove.Add(ExcelColumns.Measurement3);
                l_liColsToRemove.Add(ExcelColumns.Force3);
                l_liColsToRemove.Add(ExcelColumns.Moisture3);
                l_liColsToRemove.Add(ExcelColumns.Sigma3);
                l_liColsToRemove.Add(ExcelColumns.Analysis3);
                l_liColsToRemove.Add(ExcelColumns.Result3);
            }
            if (Customer.Current.MeasurementsCount < 4)
            {
                l_liColsToRemove.Add(ExcelColumns.Measurement4);
                l_liColsToRemove.Add(ExcelColumns.Force4);
                l_liColsToRemove.Add(ExcelColumns.Moisture4);
                l_liColsToRemove.Add(ExcelColumns.Sigma4);
                l_liColsToRemove.Add(ExcelColumns.Analysis4);
                l_liColsToRemove.Add(ExcelColumns.Result4);
            }

            // Sorting by ascending column is needed for the offset below.
            l_liColsToRemove.Sort();

            for (int l_nCurrent = 0; l_nCurrent < l_liColsToRemove.Count; ++l_nCurrent)
            {
                // Each earlier deletion has moved later columns one place left, so the index is
                // reduced by the number of columns already removed. Example: removing Species (9)
                // and Knots (25) deletes column 9 first and then column 24, where Knots now sits.
                int l_nCol = (int)l_liColsToRemove[l_nCurrent] - l_nCurrent;

                // Read before the deletion so that a group title in row 1 is not lost.
                string l_strLabel = p_xfData.GetCellValue(1, l_nCol) as string;

                // The range spans every row of the column, from row 1 to the last row the file
                // format allows.
                TXlsCellRange l_rRemove = new TXlsCellRange(1, l_nCol, FlxConsts.MaxRowCount, l_nCol);

                p_xfData.DeleteRange(l_rRemove, TFlxInsertMode.ShiftColRight);

                // Writing the title back to the same index puts it on the column that moved into
                // place. Example: in multivariate mode, deleting ImpregnationType (10) moves its
                // row 1 title onto ImpregnationYear.
                if (!string.IsNullOrEmpty(l_strLabel))
                {
                    p_xfData.SetCellValue(1, l_nCol, l_strLabel);
                }
            }
        }

        /// <summary>
        /// The percentage is 100 times current divided by total in integer arithmetic, e.g. 3 of 8
        /// gives 37. The total is at least 3, so the division never meets zero.
        /// </summary>
        private void RaisePrepareDataProgressChanged(int p_nCurrentOperation, int p_nOperationsCount)
        {
            PrepareDataProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100 * p_nCurrentOperation / p_nOperationsCount, null));
        }

        /// <summary>
        /// Draws a bottom border across columns 1 to 76 (Count minus 1) of one row.
        /// </summary>
        private void SetRowBottomBorder(XlsFile p_xfData, int p_nRow, TFlxBorderStyle p_bsStyle)
        {
            TFlxFormat l_ffBorders = p_xfData.GetDefaultFormat;
            l_ffBorders.Borders.Bottom = new TFlxOneBorder(p_bsStyle, TExcelColor.Automatic);

            // The apply mask is cleared and then only the bottom border is enabled, so fonts,
            // fills and number formats of those cells stay as they were.
            TFlxApplyFormat l_afBorders = new TFlxApplyFormat();
            l_afBorders.SetAllMembers(false);
            l_afBorders.Borders.Bottom = true;

            p_xfData.SetCellFormat(p_nRow, 1, p_nRow, (int)ExcelColumns.Count - 1, l_ffBorders, l_afBorders);
        }

        /// <summary>
        /// Builds the static paints and the chart surface. The null check on the surface is the
        /// only guard, and the paints are assigned only alongside it.
        /// </summary>
        private void CreateChartBackground()
        {
            // Already exist.
            if (m_sfBackground != null)
            {
                return;
            }

            m_spTitle = new SKPaint
            {
                Color = SKColors.Black,
                IsAntialias = true,
                IsLinearText = true,
                TextAlign = SKTextAlign.Center,
                TextSize = 12,
                Typeface = SKTypeface.FromFamilyName(CHART_FONT_FAMILY, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            };

            m_spYAxisValues = new SKPaint
            {
                Color = SKColors.Black,
                IsAntialias = true,
                IsLinearText = true,
                TextAlign = SKTextAlign.Right,
                TextSize = 8,
                Typeface = SKTypeface.FromFamilyName(CHART_FONT_FAMILY)
            };

            // X-axis labels share the Y-axis font and size but are centred on their tick.
            m_spXAxisValues = m_spYAxisValues.Clone();
            m_spXAxisValues.TextAlign = SKTextAlign.Center;

            m_spAxis = new SKPaint
            {
                Color = SKColors.LightGray,
                IsStroke = true,
                StrokeWidth = 1
            };

            // Thick 5-pixel antialiased stroke for the force curve.
            m_spForce = new SKPaint
            {
                Color = SKColor.Parse("4C8C00"),
                IsAntialias = true,
                IsStroke = true,
                StrokeWidth = 5
            };

            // Square surface of CHART_SIZE pixels using the platform's native colour type with
            // premultiplied alpha.
            m_sfBackground = SKSurface.Create(new SKImageInfo(CHART_SIZE, CHART_SIZE, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
        }

        /// <summary>
        /// Draws one force curve on the shared surface, saves it as a PNG named by the six-digit
        /// inspection ID and the measurement ID, and returns the file path. Example: inspection 42
        /// with measurement 3 gives 000042[3].png.
        /// </summary>
        private async Task<string> CreateMeasurementChartAsync(int p_nID, string p_strFolderPath, string p_strPoluxSerial, PoluxMeasurement p_pmMeasurement)
        {
            // Cleared first because the previous chart is still on the surface.
            m_sfBackground.Canvas.Clear(SKColors.White);

            // DrawAxis returns the value mapped to the top of the plot, 250 or more. The curve is
            // scaled by that same value so that it lines up with the grid labels.
            float l_fMaxHeight = DrawAxis(m_sfBackground, p_pmMeasurement);

            string l_strTitle = $"{p_strPoluxSerial} - {p_pmMeasurement.ID}";

            // The title is drawn along a horizontal path across the whole canvas at y 15 and
            // centred by the paint's alignment.
            using (SKPath l_spTitle = new SKPath())
            {
                l_spTitle.MoveTo(0,
                                 CHART_TITLE_POS);

                l_spTitle.LineTo(m_sfBackground.Canvas.LocalClipBounds.Width,
                                 CHART_TITLE_POS);

                m_sfBackground.Canvas.DrawTextOnPath(l_strTitle,
                                                     l_spTitle,
                                                     0,
                                                     0,
                                                     m_spTitle);
            }

            // 4.3 pixels per sample, so 50 samples cover CHART_WIDTH (4.3 × 50 = 215), matching
            // the 0 to 50 x-axis that DrawAxis draws.
            float l_fWidth = 4.3f;
            float l_fCurrentPos = CHART_LEFT;

            using (SKPath l_spForce = new SKPath())
            {
                // The path starts at the plot origin (25, 225), so the curve rises from zero force
                // to the first sample.
                l_spForce.MoveTo(CHART_LEFT,
                                 CHART_BOTTOM);

                foreach (int l_nCurrentForce in p_pmMeasurement.SmoothForceValues)
                {
                    // Maps force to pixels. With a top of 250 each unit is 0.8 pixels, so a force
                    // of 125 sits at y 225 − 100 = 125.
                    float l_fNormalizedCurrentForce = CHART_BOTTOM - (CHART_HEIGHT / l_fMaxHeight) * l_nCurrentForce;

                    l_spForce.LineTo(l_fCurrentPos,
                                     l_fNormalizedCurrentForce);

                    l_fCurrentPos += l_fWidth;
                }

                m_sfBackground.Canvas.DrawPath(l_spForce,
                                               m_spForce);
            }

            // The ID prefix is what GetChartFileNames matches when it lists an inspection's
            // charts.
            string l_strFileName = string.Format("{0:000000}[{1}].png", p_nID, p_pmMeasurement.ID);
            string l_strFilePath = Path.Combine(p_strFolderPath, l_strFileName);

            // The snapshot is encoded as PNG and written before the method returns, so the surface
            // can be reused for the next chart.
            using (SKImage l_siImage = m_sfBackground.Snapshot())
            {
                using (SKData l_sdData = l_siImage.Encode(SKEncodedImageFormat.Png, 100))
                {
                    await Task.Run(() => System.IO.File.WriteAllBytes(l_strFilePath, l_sdData.ToArray()));
                }
            }

            return l_strFilePath;
        }

        /// <summary>
        /// Draws the horizontal grid with force labels and the x-axis ticks labelled 0 to 50, and
        /// returns the force value at the top of the grid. SmoothForceValues must not be empty,
        /// because Max throws on an empty sequence.
        /// </summary>
        private int DrawAxis(SKSurface p_sfSurface, PoluxMeasurement p_pmMeasurement)
        {
            int l_nMaxForceValue = p_pmMeasurement.SmoothForceValues.Max();
            int l_nMaxHeight = CHART_SIZE;

            // Up to 240 the grid keeps a fixed top of 250. Above that, the maximum plus 10 is
            // rounded up to the next multiple of 25: 263 gives 273 and then 275, while 265 gives
            // exactly 275.
            if (l_nMaxForceValue > 240)
            {
                l_nMaxHeight = l_nMaxForceValue + 10;
                int l_nSup = l_nMaxHeight % 25 == 0 ? 0 : 1;
                l_nMaxHeight = ((l_nMaxHeight / 25) + l_nSup) * 25;
            }

            float l_fStart = CHART_BOTTOM;

            // Pixels per 25-unit step: a top of 250 gives 10 steps of 20 pixels, and a top of 275
            // gives 11 steps of about 18.2 pixels.
            float l_fHeightStep = CHART_HEIGHT / (l_nMaxHeight / 25);

            // The inclusive bound draws a line at 0 and at the top value, which is 11 lines for a
            // top of 250.
            for (int l_nIndex = 0; l_nIndex <= l_nMaxHeight; l_nIndex += 25)
            {
                p_sfSurface.Canvas.DrawLine(CHART_LEFT,
                                            l_fStart,
                                            CHART_LEFT + CHART_WIDTH,
                                            l_fStart,
                                            m_spAxis);

                using (SKPath l_spYAxisValue = new SKPath())
                {
                    // Labels sit on a short path from x 5 to 20, right-aligned so they end just
                    // left of the plot, and are shifted 4 pixels down to centre on the line.
                    l_spYAxisValue.MoveTo(5,
                                         l_fStart);

                    l_spYAxisValue.LineTo(20,
                                         l_fStart);

                    p_sfSurface.Canvas.DrawTextOnPath(l_nIndex.ToString(),
                                                      l_spYAxisValue,
                                                      0,
                                                      4,
                                                      m_spYAxisValues);
                }

                l_fStart -= l_fHeightStep;
            }

            const int WIDTH_STEP = 10;

            float l_fCurrentPos = CHART_LEFT;
            // Five intervals of 43 pixels across the 215-pixel width, giving ticks at 0, 10, 20,
            // 30, 40 and 50.
            float l_fWidthStep = CHART_WIDTH / (50 / WIDTH_STEP);

            for (int l_nIndex = 0; l_nIndex <= 50; l_nIndex += WIDTH_STEP)
            {
                // Each tick is an 8-pixel line below the plot bottom.
                p_sfSurface.Canvas.DrawLine(l_fCurrentPos,
                                            CHART_BOTTOM,
                                            l_fCurrentPos,
                                            CHART_BOTTOM + 8,
                                            m_spAxis);

                using (SKPath l_spXAxisValue = new SKPath())
                {
                    // The label path spans 10 pixels on each side of the tick, 20 pixels below the
                    // axis, and the text is centred on it.
                    l_spXAxisValue.MoveTo(l_fCurrentPos - (WIDTH_STEP),
                                         CHART_BOTTOM + 20);

                    l_spXAxisValue.LineTo(l_fCurrentPos + (WIDTH_STEP),
                                         CHART_BOTTOM + 20);

                    p_sfSurface.Canvas.DrawTextOnPath(l_nIndex.ToString(),
                                                      l_spXAxisValue,
                                                      0,
                                                      0,
                                                      m_spXAxisValues);
                }

                l_fCurrentPos += l_fWidthStep;
            }

            // Returned as an int and received as a float by the chart method.
            return l_nMaxHeight;
        }

        /// <summary>
        /// Overload that turns the enum column into its one-based index.
        /// </summary>
        private void SetCellValue(XlsFile p_xfData, int p_nRow, ExcelColumns p_ecColumn, object p_objValue, bool p_bIsDamage = false)
        {
            SetCellValue(p_xfData, p_nRow, (int)p_ecColumn, p_objValue, p_bIsDamage);
        }

        /// <summary>
        /// Writes one cell and chooses the cell type from the value's runtime type. The damage flag
        /// is tested before any type check, so a flagged value is always read as an intensity.
        /// </summary>
        private void SetCellValue(XlsFile p_xfData, int p_nRow, int p_nColumn, object p_objValue, bool p_bIsDamage = false)
        {
            // No value.
            if (p_objValue == null)
            {
                p_xfData.SetCellValue(p_nRow, p_nColumn, null);
                return;
            }

            if (p_bIsDamage)
            {
                // The value must be a boxed int here. Levels other than 0, 1 and 2 write nothing
                // and leave the cell as it was.
                switch ((int)p_objValue)
                {
                    case 0:
                        {
                            p_xfData.SetCellValue(p_nRow, p_nColumn, null);
                        }
                        break;

                    case 1:
                        {
                            p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.DamageIntensityLight);
                        }
                        break;

                    case 2:
                        {
                            p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.DamageIntensityYes);
                        }
                        break;
                }

                return;
            }
            // Dates, doubles and ints keep their native cell type, so the sheet can format and
            // compute with them.
            if (p_objValue is DateTime)
            {
                p_xfData.SetCellValue(p_nRow, p_nColumn, (DateTime)p_objValue);
                return;
            }
            if (p_objValue is double)
            {
                p_xfData.SetCellValue(p_nRow, p_nColumn, (double)p_objValue);
                return;
            }
            if (p_objValue is int)
            {
                p_xfData.SetCellValue(p_nRow, p_nColumn, (int)p_objValue);
                return;
            }
            // True becomes the text X and false an empty cell, so booleans export as tick marks.
            if (p_objValue is bool)
            {
                if ((bool)p_objValue)
                {
                    p_xfData.SetCellValue(p_nRow, p_nColumn, "X");
                }
                else
                {
                    p_xfData.SetCellValue(p_nRow, p_nColumn, null);
                }

                return;
            }
            if (p_objValue is PoluxResults)
            {
                PoluxResults l_prSigmaCodeColour = (PoluxResults)p_objValue;

                // Shifted by one so that the enum value −1 lands on case 0 and gives an empty
                // cell. Then 0 gives black, 1 red, 2 orange, and both 3 and 4 give green. Any
                // other value writes nothing.
                switch ((int)l_prSigmaCodeColour + 1)
                {
                    case 0:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, null);
                        break;

                    case 1:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.PoluxResultBlack);
                        break;

                    case 2:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.PoluxResultRed);
                        break;

                    case 3:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.PoluxResultOrange);
                        break;

                    case 4:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.PoluxResultGreen);
                        break;

                    case 5:
                        p_xfData.SetCellValue(p_nRow, p_nColumn, Resources.PoluxResultGreen);
                        break;
                }

                return;
            }

            // Strings and all remaining types are written as their text.
            p_xfData.SetCellValue(p_nRow, p_nColumn, p_objValue.ToString());
        }

        /// <summary>
        /// Adds the chart image anchored at row 1, column 1, sized CHART_SIZE square, and places a
        /// comment carrying the software description on the measurement's column. An index outside
        /// 0 to 3 leaves the column at 0.
        /// </summary>
        private void SetCellMeasurementGraph(XlsFile p_xfData, int p_nRow, int p_nMeasurementIndex, string p_strGraphFilePath)
        {
            int l_nImageCol = 0;

            switch (p_nMeasurementIndex)
            {
                case 0:
                    l_nImageCol = (int)ExcelColumns.Measurement1;
                    break;

                case 1:
                    l_nImageCol = (int)ExcelColumns.Measurement2;
                    break;

                case 2:
                    l_nImageCol = (int)ExcelColumns.Measurement3;
                    break;

                case 3:
                    l_nImageCol = (int)ExcelColumns.Measurement4;
                    break;
            }

            TClientAnchor l_caAnchor = new TClientAnchor(TFlxAnchorType.DontMoveAndDontResize, 1, 0, 1, 0, CHART_SIZE, CHART_SIZE, p_xfData);

            TImageProperties l_ipProps = new TImageProperties();

            string l_strImageName = Path.GetFileNameWithoutExtension(p_strGraphFilePath);

            l_ipProps.AltText = l_strImageName;
            l_ipProps.Anchor = l_caAnchor;
            l_ipProps.DefaultSize = true;
            l_ipProps.LockAspectRatio = true;
            l_ipProps.ShapeName = l_strImageName;

            // The image takes its alt text and shape name from the chart file name without its
            // extension.
            p_xfData.AddImage(p_strGraphFilePath, l_ipProps);

            // Add info comment
            p_xfData.SetComment(p_nRow, l_nImageCol, string.Empty, App.SoftwareDescription, l_ipProps);

            TCommentProperties l_cpProps = p_xfData.GetCommentProperties(p_nRow, l_nImageCol);
            TShapeFill l_sfBackground = l_cpProps.ShapeFill;
        }

        /// <summary>
        /// Resolves the platform's connection factory on every call; the caller owns the returned
        /// connection and must dispose it.
        /// </summary>
        private SQLiteConnection OpenConnexion()
        {
            IPlatformSpecific l_psPlatformSpecific = DependencyService.Get<IPlatformSpecific>(); 

            SQLiteConnection l_cResult = l_psPlatformSpecific.GetSQLiteConnection(DatabaseFilePath);

            // Tables are created on the first connection of this instance and again after the
            // database file is deleted. Tables that already exist are kept, and this runs before
            // any query that needs them.
            if (!m_bInitialized)
            {
                m_bInitialized = true;
                l_cResult.CreateTable<Zone>();
                l_cResult.CreateTable<Line>();
                l_cResult.CreateTable<Inspection>();
                l_cResult.CreateTable<Inspector>();
            }

            return l_cResult;
        }

        /// <summary>
        /// Joins the file names, without their folders, using a comma and a space, e.g. two paths
        /// ending in a.jpg and b.jpg give "a.jpg, b.jpg". A null or empty list gives null, which
        /// leaves the cell empty.
        /// </summary>
        private string ConcatFileNames(List<string> p_arstrFilePaths)
        {
            if (p_arstrFilePaths == null)
            {
                return null;
            }

            if (p_arstrFilePaths.Count == 0)
            {
                return null;
            }

            StringBuilder l_sbChain = new StringBuilder();

            // The first-item flag keeps a separator off the front of the list.
            bool l_bIsFirst = true;
            foreach (string l_strCurrent in p_arstrFilePaths)
            {
                if (l_bIsFirst)
                {
                    l_bIsFirst = false;
                }
                else
                {
                    _ = l_sbChain.Append(", ");
                }

                _ = l_sbChain.Append(Path.GetFileName(l_strCurrent));
            }

            return l_sbChain.ToString();
        }

        /// <summary>
        /// Lists the chart files of one inspection as comma-separated names. It returns null if the
        /// Charts folder is missing and an empty string if no file matches; the empty string is
        /// still written to the cell as text.
        /// </summary>
        private string GetChartFileNames(string p_strRootFolderPath, int p_nInspectionID)
        {
            string l_strChartFolderPath = Path.Combine(p_strRootFolderPath, "Charts");
            if (!Directory.Exists(l_strChartFolderPath))
            {
                return null;
            }

            DirectoryInfo l_diChart = new DirectoryInfo(l_strChartFolderPath);

            StringBuilder l_sbResult = new StringBuilder();

            bool l_bIsFirst = true;
            // The pattern is the ID padded to six digits followed by anything, the same prefix
            // that CreateMeasurementChartAsync gives its files.
            foreach (FileInfo l_fiCurrentFile in l_diChart.GetFiles($"{p_nInspectionID:000000}*.*"))
            {
                if (l_bIsFirst)
                {
                    l_bIsFirst = false;
                }
                else
                {
                    _ = l_sbResult.Append(", ");
                }

                _ = l_sbResult.Append(l_fiCurrentFile.Name);
            }

            return l_sbResult.ToString();
        }

        /// <summary>
        /// Puts an image file into a cell comment as the comment's background fill, sized to the
        /// image, so the picture shows when the comment is displayed. A null, empty or whitespace
        /// path does nothing.
        /// </summary>
        private void SetImageComment(XlsFile p_xfData, int p_nRow, int p_nCol, string p_strImageFilePath, ImageTypes p_itType)
        {
            if (string.IsNullOrWhiteSpace(p_strImageFilePath))
            {
                return;
            }

            // The file is opened twice: once to read the image's dimensions and once to copy its
            // raw bytes, so the comment stores the file exactly as encoded.
            using (var l_ciImage = TUIImage.FromFile(p_strImageFilePath))
            using (var l_fsSrc = new FileStream(p_strImageFilePath, FileMode.Open))
            {
                byte[] l_arbData = new byte[l_fsSrc.Length];
                l_fsSrc.Read(l_arbData, 0, (int)l_fsSrc.Length);

                // The source rectangle covers the whole picture, so the stretch fill shows it
                // uncropped.
                var l_drrSrcRect = new TDrawingRelativeRect(0, 0, l_ciImage.Width, l_ciImage.Height);

                // Starts from the standard comment box for that cell, then replaces its fill and
                // its size.
                TCommentProperties l_cpProps = TCommentProperties.CreateStandard(p_nRow, p_nCol, p_xfData);

                string l_strMimeType = p_itType == ImageTypes.Jpg ? "image/jpeg" : "image/png";
                // The bytes are stored uncompressed together with the MIME type chosen from the
                // image type.
                TBlip l_ciBlip = new TBlip(TBlipCompression.None, l_arbData, string.Empty, l_strMimeType);

                TBlipFill l_bfProps = new TBlipFill(0xC0,
                                                    false,
                                                    l_ciBlip,
                                                    null,
                                                    new TBlipFillStretch(l_drrSrcRect));

                l_cpProps.ShapeFill = new TShapeFill(true, l_bfProps);
                // Keeps the standard anchor's row and column but sets height and width from the
                // image size, converted from points to 96-dpi pixels, so 72 points become 96
                // pixels.
                l_cpProps.Anchor = new TClientAnchor(l_cpProps.Anchor.AnchorType,
                                                     l_cpProps.Anchor.Row1,
                                                     0,
                                                     l_cpProps.Anchor.Col1,
                                                     0,
                                                     (int)(l_ciImage.HeightInPoints * 96.0 / 72.0),
                                                     (int)(l_ciImage.WidthInPoints * 96.0 / 72.0),
                                                     p_xfData);

                // A single space is passed as the comment text, so the box shows only the picture
                // fill.
                p_xfData.SetComment(p_nRow,
                                    p_nCol,
                                    " ",
                                    "",
                                    l_cpProps);
            }
        }

        #endregion

        #endregion // Methods
    }

    #endregion
}
