using CommunityToolkit.Maui;
using Flurl.Http;
using Maui.DataGrid;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using Plugin.Maui.Audio;
using Plugin.Maui.KeyListener;
using RJCP.IO.Ports;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenbeNex.Application.Contracts;
using static PelriVan.MainPage;
using static PelriVan.Global;
using Colors = Microsoft.Maui.Graphics.Colors;
using Font = Microsoft.Maui.Font;
using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;
using Timer = System.Timers.Timer;
#if ANDROID
using Android.Content;
using static PelriVan.Platforms.Android.AndroidHelper.CommsControl;
#endif
#if WINDOWS
using PelriVan.Platforms.Windows;
using static PelriVan.Platforms.Windows.WindowsHelper.CustomPrinter;
#endif

namespace PelriVan;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    async Task TWorkerDBSync_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            using var scope = DBHelper.NewScope();

            DataTable UploadRecords;
            bool scansUnsynced = false, clinicChanged = false, newClinicAuth = false;

            if (G.Main.SyncInit)
            {
                G.Main.SyncInit = false;
                await ConvertOldDatabase();

                Guid clinicID;
                DBHelper.SQLite.CommandText = "SELECT * FROM localDetails";
                DBHelper.SQLite.ExecuteReader();
                if (DBHelper.ReaderSQLite.Read())
                {
                    clinicID = DBHelper.ReaderSQLite.GetGuid("clinicID");
                    G.Main.LastSyncUpdate = DBHelper.ReaderSQLite.GetDateTime("lastUpdate");
                    G.Main.LastSyncID = DBHelper.ReaderSQLite.GetGuid("lastSyncID");

                    DBHelper.ReaderSQLite.Close();
                }
                else
                {
                    //Need to initialize the local clinic stats.
                    clinicID = Settings.ClinicID;
                    DBHelper.ReaderSQLite.Close();

                    var tN = DateTime.Now;

                    G.Main.LastSyncUpdate = DateTime.MinValue;
                    DBHelper.SQLite.CommandText = "INSERT INTO localDetails (clinicID, lastUpdate, lastRun, code, dbVersion) VALUES (@clinicID, @lastUpdate, @lastRun, @code, @dbVersion)";
                    DBHelper.SQLite.ParametersAddWithValue("clinicID", Settings.ClinicID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("lastUpdate", G.Main.LastSyncUpdate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                    DBHelper.SQLite.ParametersAddWithValue("lastRun", tN.ToString("yyyy/MM/dd HH:mm:ss"));
                    DBHelper.SQLite.ParametersAddWithValue("code", HashTime(tN));
                    DBHelper.SQLite.ParametersAddWithValue("dbVersion", DBHelper.curDBVer);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                //Check for local records that have not been uploaded yet.
                DBHelper.SQLite.CommandText = "SELECT scanID from scans WHERE local=1";
                scansUnsynced = DBHelper.SQLite.ExecuteScalar() != null;
                DBHelper.SQLite.CommandText = "SELECT patID from patients WHERE local=1";
                scansUnsynced |= DBHelper.SQLite.ExecuteScalar() != null;
                DBHelper.SQLite.CommandText = "SELECT patID from breaks WHERE local=1";
                scansUnsynced |= DBHelper.SQLite.ExecuteScalar() != null;
                DBHelper.SQLite.CommandText = "SELECT patID from rom_p_r WHERE local=1";
                scansUnsynced |= DBHelper.SQLite.ExecuteScalar() != null;

                if (scansUnsynced && clinicID != Settings.ClinicID)
                    newClinicAuth = !await MainThread.InvokeOnMainThreadAsync(ConfirmClinicMismatchUpload);
                else
                    newClinicAuth = false;

                //Update the Clinic details
                if (!scansUnsynced)
                {
                    var tN = DateTime.Now;
                    DBHelper.SQLite.CommandText = "UPDATE localDetails SET clinicName=@clinicName, address1=@address1, address2=@address2, userID=@userID, displayName=@displayName, lastRun=@lastRun, code=@code, dbVersion=@dbVersion";
                    DBHelper.SQLite.ParametersClear();
                    DBHelper.SQLite.ParametersAddWithValue("clinicName", Settings.ClinicName);
                    DBHelper.SQLite.ParametersAddWithValue("address1", Settings.ClinicAddress1);
                    DBHelper.SQLite.ParametersAddWithValue("address2", Settings.ClinicAddress2);
                    DBHelper.SQLite.ParametersAddWithValue("userID", $"{Settings.UserID}");
                    DBHelper.SQLite.ParametersAddWithValue("displayName", Settings.DisplayName);
                    DBHelper.SQLite.ParametersAddWithValue("lastRun", tN.ToString("yyyy/MM/dd HH:mm:ss"));
                    DBHelper.SQLite.ParametersAddWithValue("code", HashTime(tN));
                    DBHelper.SQLite.ParametersAddWithValue("dbVersion", DBHelper.curDBVer);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }

                if (!scansUnsynced && clinicID != Settings.ClinicID)
                {
                    if (!Settings.KeepAllLocalSyncs)
                    {
                        DBHelper.SQLite.CommandText = "DELETE FROM patients";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM scans";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM breaks";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM rom_t_r";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM rom_p_r";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "VACUUM";
                        DBHelper.SQLite.ExecuteNonQuery();
                    }

                    var tN = DateTime.Now;

                    DBHelper.SQLite.CommandText = "UPDATE localDetails SET clinicID=@clinicID, lastUpdate=@lastUpdate, lastRun=@lastRun, code=@code, ROMSchemaVersion=@ROMSchemaVersion, dbVersion=@dbVersion";
                    DBHelper.SQLite.ParametersAddWithValue("clinicID", Settings.ClinicID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("lastUpdate", DateTime.MinValue);
                    DBHelper.SQLite.ParametersAddWithValue("lastRun", tN.ToString("yyyy/MM/dd HH:mm:ss"));
                    DBHelper.SQLite.ParametersAddWithValue("code", HashTime(tN));
                    DBHelper.SQLite.ParametersAddWithValue("ROMSchemaVersion", "");
                    DBHelper.SQLite.ParametersAddWithValue("dbVersion", DBHelper.curDBVer);
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();

                    G.Main.LastSyncUpdate = DateTime.MinValue;
                }
            }

            if (newClinicAuth)
            {
                G.Main.TDBSync?.Stop();
                return;
            }

            if (scansUnsynced)
            {
                //Push patients, their scans and positions
                DBHelper.SQLite.CommandText = "SELECT * FROM patients WHERE local=1";
                DBHelper.SQLite.ExecuteReader();
                UploadRecords = new DataTable();
                if (DBHelper.ReaderSQLite.GetReader is null)
                    return;
                UploadRecords.Load(DBHelper.ReaderSQLite.GetReader);
                DBHelper.ReaderSQLite.Close();
                for (var j = 0; j < UploadRecords.Rows.Count && !G.Main.WorkerDBSync.CancellationPending; j++)
                {
                    G.Main.WorkerDBSync.ReportProgress(j * 100 / UploadRecords.Rows.Count, "Upload Patients");

                    var sTest = (await Global.APISync.GetPatientExists(new PatientSearchDto((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["fName"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["lName"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["userID"]!.Ordinal])));

                    Guid tGuid;
                    if (sTest == Guid.Empty)
                        tGuid = await Global.APISync.AddPatient(new PatientDto(Guid.Empty, (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["lName"]!.Ordinal],
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["fName"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["userID"]!.Ordinal],
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["Email"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["listing"]!.Ordinal],
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["frequency"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["diagnosis"]!.Ordinal],
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["symptoms"]!.Ordinal], (int)(long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["reevalFrequency"]!.Ordinal],
                            DateOnly.FromDateTime(DateTime.Parse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["ReevalDate"]!.Ordinal])),
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["doctor"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["technician"]!.Ordinal],
                            (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["cervicalScanStart"]!.Ordinal], DateTime.MinValue, false));
                    else
                        tGuid = sTest;

                    if (tGuid != Guid.Empty)
                    {
                        DBHelper.SQLite.ParametersAddWithValue("PatId", tGuid.ToString());
                        DBHelper.SQLite.ParametersAddWithValue("oldPatId", UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["PatID"]!.Ordinal]);
                        DBHelper.SQLite.CommandText = "UPDATE Scans SET PatID=@PatId WHERE PatID=@oldPatId";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "UPDATE Breaks SET PatID=@PatId WHERE PatID=@oldPatId";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "UPDATE Rom_p_r SET PatID=@PatId WHERE PatID=@oldPatId";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "UPDATE auditLog SET resourceId=@PatId WHERE resourceId=@oldPatId";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM Patients WHERE PatID=@oldPatId";
                        DBHelper.SQLite.ExecuteNonQuery();
                    }
                    DBHelper.SQLite.ParametersClear();
                }

                List<RenbeNex.Application.Contracts.ScanDto> tScanDTO;
                List<DataRow> bufDR;
                if (!G.Main.WorkerDBSync.CancellationPending)
                {
                    //Push all outstanding Scans
                    DBHelper.SQLite.CommandText = "SELECT * FROM scans WHERE local=1 AND patID NOT IN (SELECT patID FROM patients WHERE local=1)";
                    DBHelper.SQLite.ExecuteReader();
                    UploadRecords = new();
                    UploadRecords.Load(DBHelper.ReaderSQLite.GetReader!);
                    DBHelper.ReaderSQLite.Close();
                    var uploadTotal = UploadRecords.Rows.Count;
                    while (UploadRecords.Rows.Count > 0 && !G.Main.WorkerDBSync.CancellationPending)
                    {
                        G.Main.WorkerDBSync.ReportProgress((uploadTotal - UploadRecords.Rows.Count) * 100 / uploadTotal, "Upload Scans");

                        if (Guid.TryParse((string)UploadRecords.Rows[0].ItemArray[UploadRecords.Columns["patID"]!.Ordinal], out Guid tPatId))
                        {
                            tScanDTO = [];
                            bufDR = [];

                            for (var j = 0; j < UploadRecords.Rows.Count; j++)
                            {
                                if ((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["patID"]!.Ordinal] == tPatId.ToString())
                                {

                                    var ts = new RenbeNex.Application.Contracts.ScanDto(
                                          Guid.Empty,
                                          (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["comment"]!.Ordinal],
                                          DateTime.Parse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["scanDateTime"]!.Ordinal]),
                                          UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["fossa"]!.Ordinal] is DBNull ? null : (float)((double)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["fossa"]!.Ordinal]),
                                          UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["btt"]!.Ordinal] is DBNull ? null : (float)((double)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["btt"]!.Ordinal]),
                                          (long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["pre"]!.Ordinal] == 1,
                                          (long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["pat"]!.Ordinal] == 1,
                                          (long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["composite"]!.Ordinal] == 1,
                                          (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["listing"]!.Ordinal], (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["note"]!.Ordinal],
                                          Guid.TryParse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["scannedBy"]!.Ordinal], out Guid tGuid) ? tGuid == Guid.Empty ? null : tGuid : null,
                                          Convert.ToBase64String((byte[])UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["data"]!.Ordinal]),
                                          (int)(long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["segmental"]!.Ordinal], (long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["scannerSerial"]!.Ordinal],
                                          (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["userComment"]!.Ordinal], false);

                                    tScanDTO.Add(ts);
                                    bufDR.Add(UploadRecords.Rows[j]);
                                }
                            }

                            if (!await Global.APISync.SaveScans(tPatId, tScanDTO))
                                ExportUnsyncedData("Scans", new { tPatId, tScanDTO });

                            foreach (var d in bufDR)
                                d.Delete();
                            UploadRecords.AcceptChanges();

                            //Assume every #scan for patient have been sent (and likely other users for same ID).
                            DBHelper.SQLite.CommandText = "DELETE FROM scans WHERE patID=@patID AND local=1";
                            DBHelper.SQLite.ParametersClear();
                            DBHelper.SQLite.ParametersAddWithValue("patID", tPatId.ToString());
                            DBHelper.SQLite.ExecuteNonQuery();
                            DBHelper.SQLite.ParametersClear();
                        }
                        else
                        {
                            ExportUnsyncedData("OrphanedScan", Global.DataRowToDict(UploadRecords.Rows[0]));
                            //Remove scan without a patient
                            DBHelper.SQLite.CommandText = "DELETE FROM scans WHERE scanID=@scanID AND local=1";
                            DBHelper.SQLite.ParametersClear();
                            DBHelper.SQLite.ParametersAddWithValue("scanID", UploadRecords.Rows[0].ItemArray[UploadRecords.Columns["scanID"]!.Ordinal]);
                            DBHelper.SQLite.ExecuteNonQuery();
                            DBHelper.SQLite.ParametersClear();

                            UploadRecords.Rows[0].Delete();
                            UploadRecords.AcceptChanges();
                        }
                    }
                    UploadRecords.Dispose();
                    UploadRecords = null;
                }

                if (!G.Main.WorkerDBSync.CancellationPending)
                {
                    //Push all outstanding breaks
                    DBHelper.SQLite.CommandText = "SELECT * FROM breaks WHERE local=1 AND patID NOT IN (SELECT patID FROM patients WHERE local=1)";
                    DBHelper.SQLite.ExecuteReader();
                    UploadRecords = new();
                    UploadRecords.Load(DBHelper.ReaderSQLite.GetReader!);
                    DBHelper.ReaderSQLite.Close();
                    var uploadTotal = UploadRecords.Rows.Count;
                    while (UploadRecords.Rows.Count > 0 && !G.Main.WorkerDBSync.CancellationPending)
                    {
                        G.Main.WorkerDBSync.ReportProgress((uploadTotal - UploadRecords.Rows.Count) * 100 / uploadTotal, "Upload Breaks");
                        var breakPatId = UploadRecords.Rows[0].ItemArray[UploadRecords.Columns["patID"]!.Ordinal];
                        if (Guid.TryParse((string)UploadRecords.Rows[0].ItemArray[UploadRecords.Columns["patID"]!.Ordinal], out Guid tPatId))
                        {
                            List<float>[] tPara = [[], [], []];
                            for (var j = 0; j < UploadRecords.Rows.Count; j++)
                            {
                                if ((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["patID"]!.Ordinal] == tPatId.ToString())
                                {
                                    int tGraph = (int)((long)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["graph"]!.Ordinal]);
                                    float tPos = (float)((double)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["location"]!.Ordinal]);

                                    tPara[tGraph]!.Add(tPos);
                                    UploadRecords.Rows[j].Delete();
                                }
                            }

                            if (!await Global.APISync.SaveBreaks(tPatId, tPara))
                                ExportUnsyncedData("Breaks", new { tPatId, tPara });
                            tPara = null;
                        }
                        else
                        {
                            ExportUnsyncedData("OrphanedBreaks", Global.DataRowToDict(UploadRecords.Rows[0]));
                        }

                        DBHelper.ReaderSQLite.Close();

                        DBHelper.SQLite.CommandText = "DELETE FROM breaks WHERE patID=@patID AND local=1";
                        DBHelper.SQLite.ParametersClear();
                        DBHelper.SQLite.ParametersAddWithValue("patID", breakPatId);
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.ParametersClear();

                        DBHelper.SQLite.CommandText = "SELECT * FROM breaks WHERE local=1 AND patID NOT IN (SELECT patID FROM patients WHERE local=1)";
                        DBHelper.SQLite.ExecuteReader();
                        UploadRecords.Dispose();
                        UploadRecords = new();
                        UploadRecords.Load(DBHelper.ReaderSQLite.GetReader!);
                        DBHelper.ReaderSQLite.Close();
                    }
                    UploadRecords.Dispose();
                    UploadRecords = null;
                }

                if (!G.Main.WorkerDBSync.CancellationPending)
                {
                    //Push all outstanding ROMs
                    DBHelper.SQLite.CommandText = "SELECT * FROM rom_p_r WHERE local=1 AND patID NOT IN (SELECT patID FROM patients WHERE local=1)";
                    DBHelper.SQLite.ExecuteReader();
                    UploadRecords = new();
                    UploadRecords.Load(DBHelper.ReaderSQLite.GetReader!);
                    DBHelper.ReaderSQLite.Close();
                    for (var j = 0; j < UploadRecords.Rows.Count && !G.Main.WorkerDBSync.CancellationPending; j++)
                    {
                        bool sent = false;
                        G.Main.WorkerDBSync.ReportProgress(j * 100 / UploadRecords.Rows.Count, "Upload ROM");
                        RomProcedureDataDto? pD = null;
                        List<RomTestDataDto>? tD = null;

                        if (Guid.TryParse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["patID"]!.Ordinal], out Guid tPatId))
                        {
                            pD = new RomProcedureDataDto(
                                Guid.Parse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["rom_p_dID"]!.Ordinal]),
                                Guid.Parse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["rom_gID"]!.Ordinal]),
                                DateTime.Parse((string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["procedureDateTime"]!.Ordinal]),
                                (string)UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["comment"]!.Ordinal]);

                            tD = [];
                            DBHelper.SQLite.CommandText = "SELECT * FROM rom_t_r WHERE rom_p_rID=@rom_p_rID";
                            DBHelper.SQLite.ParametersClear();
                            DBHelper.SQLite.ParametersAddWithValue("rom_p_rID", UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["rom_p_rID"]!.Ordinal]);
                            DBHelper.SQLite.ExecuteReader();
                            DBHelper.SQLite.ParametersClear();
                            while (DBHelper.ReaderSQLite.Read())
                            {
                                RomTestDataDto dat;
                                if (!DBHelper.ReaderSQLite.GetBoolean("tripple"))
                                {
                                    dat = new(
                                        Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID")),
                                        false,
                                        DBHelper.ReaderSQLite.GetFloat("part1a", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part2a", 0),
                                        null, null, null, null);
                                }
                                else
                                {
                                    dat = new(
                                        Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID")),
                                        true,
                                        DBHelper.ReaderSQLite.GetFloat("part1a", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part2a", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part1b", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part2b", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part1c", 0),
                                        DBHelper.ReaderSQLite.GetFloat("part2c", 0));
                                }
                                tD.Add(dat);
                            }

                            sent = await Global.APISync.SaveRomResults(new RomSaveResultsDto(pD, tD), tPatId) != Guid.Empty;
                            DBHelper.ReaderSQLite.Close();
                        }
                        else
                        {
                            DBHelper.ReaderSQLite.Close();
                        }

                        if (!sent)
                        {
                            if (pD is not null)
                                ExportUnsyncedData("ROM", new { tPatId, pD, tD });
                            else
                                ExportUnsyncedData("OrphanedROM", Global.DataRowToDict(UploadRecords.Rows[j]));
                        }

                        DBHelper.SQLite.CommandText = "DELETE FROM rom_p_r WHERE rom_p_rID=@rom_p_rID AND local=1";
                        DBHelper.SQLite.ParametersClear();
                        DBHelper.SQLite.ParametersAddWithValue("rom_p_rID", UploadRecords.Rows[j].ItemArray[UploadRecords.Columns["rom_p_rID"]!.Ordinal]);
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM rom_t_r WHERE rom_p_rID=@rom_p_rID";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.ParametersClear();

                        pD = null;
                        tD = null;
                    }
                    UploadRecords.Dispose();
                    UploadRecords = null;
                }

                if (!G.Main.WorkerDBSync.CancellationPending)
                {
                    DBHelper.DBSQLite.Close(); //Ensure we are flushed to disk
                    G.Main.SyncInit = true;
                }

                UploadRecords = null;
            }
            else
            {
                //Pull new records for patients 
                while (!clinicChanged && (!G.Main.WorkerDBSync.CancellationPending))
                {
                    clinicChanged = true;

                    var patients = await Global.APISync.GetSyncPatients(G.Main.LastSyncUpdate);
                    clinicChanged = patients.Count == 0;

                    for (var h = 0; h < patients.Count && !G.Main.WorkerDBSync.CancellationPending; h++)
                    {
                        G.Main.WorkerDBSync.ReportProgress(h * 100 / patients.Count, "Download Patients");

                        DBHelper.SQLite.CommandText = "DELETE FROM scans WHERE patID=@patID";
                        DBHelper.SQLite.ParametersClear();
                        DBHelper.SQLite.ParametersAddWithValue("patID", patients[h].PatId.ToString());
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM patients WHERE patID=@patID";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM breaks WHERE patID=@patID";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM rom_t_r WHERE rom_p_rID in (SELECT rom_p_rID from rom_p_r WHERE patID=@patID)";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.CommandText = "DELETE FROM rom_p_r WHERE patID=@patID";
                        DBHelper.SQLite.ExecuteNonQuery();
                        DBHelper.SQLite.ParametersClear();

                        if (!patients[h].Deleted)
                        {
                            var scans = await Global.APISync.GetSyncScans(patients[h].PatId);
                            foreach (var scan in scans)
                            {
                                DBHelper.SQLite.CommandText = "INSERT INTO SCANS (scanID, patID, comment, composite, scanDateTime, fossa, pre, pat, listing, note, data, segmental, scannedBy, scannerSerial, local, btt, userComment) VALUES (@scanID, @patID, @comment, @composite, @scanDateTime, @fossa, @pre, @pat, @listing, @note, @data, @segmental, @scannedBy, @scannerSerial, 0, @btt, @userComment)";
                                DBHelper.SQLite.ParametersClear();
                                DBHelper.SQLite.ParametersAddWithValue("patID", patients[h].PatId.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("scanID", scan.ScanId.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("comment", scan.Comment);
                                DBHelper.SQLite.ParametersAddWithValue("composite", scan.Composite);
                                DBHelper.SQLite.ParametersAddWithValue("scanDateTime", scan.ScanDateTime);
                                DBHelper.SQLite.ParametersAddWithValue("fossa", Single.IsNaN(scan.Fossa ?? Single.NaN) ? DBNull.Value : scan.Fossa!);
                                DBHelper.SQLite.ParametersAddWithValue("btt", Single.IsNaN(scan.BTT ?? Single.NaN) ? DBNull.Value : scan.BTT!);
                                DBHelper.SQLite.ParametersAddWithValue("pre", scan.Pre);
                                DBHelper.SQLite.ParametersAddWithValue("pat", scan.Pat);
                                DBHelper.SQLite.ParametersAddWithValue("listing", scan.Listing);
                                DBHelper.SQLite.ParametersAddWithValue("note", scan.Note);
                                var base64Data = Convert.FromBase64String(scan.Data);
                                DBHelper.SQLite.ParametersAddWithValue("data", base64Data);
                                DBHelper.SQLite.ParametersAddWithValue("segmental", scan.Segmental);
                                DBHelper.SQLite.ParametersAddWithValue("scannedBy", (scan.ScannedBy ?? Guid.Empty).ToString());
                                DBHelper.SQLite.ParametersAddWithValue("scannerSerial", scan.ScannerSerial);
                                DBHelper.SQLite.ParametersAddWithValue("userComment", scan.UserComment);
                                DBHelper.SQLite.ExecuteNonQuery();
                            }
                            var remBreaks = await Global.APISync.GetSyncBreaks(patients[h].PatId);
                            for (int g = 0; g < remBreaks.Length; g++)
                                foreach (float j in remBreaks[g])
                                {
                                    DBHelper.SQLite.CommandText = "INSERT INTO BREAKS (patID, location, graph, local) VALUES (@patID, @location, @graph, 0)";
                                    DBHelper.SQLite.ParametersClear();
                                    DBHelper.SQLite.ParametersAddWithValue("patID", patients[h].PatId.ToString());
                                    DBHelper.SQLite.ParametersAddWithValue("location", j);
                                    DBHelper.SQLite.ParametersAddWithValue("graph", g);
                                    DBHelper.SQLite.ExecuteNonQuery();
                                }

                            var remROMs = await Global.APISync.GetSyncRomResults(patients[h].PatId);

                            List<ROMProcedureResult> pRArr = [];
                            foreach (var romR in remROMs)
                            {
                                var tNewPRes = true;
                                var pArrIndex = 0;
                                for (; pArrIndex < pRArr.Count && tNewPRes; pArrIndex += tNewPRes ? 1 : 0)
                                {
                                    tNewPRes &= pRArr[pArrIndex].procedureResultsID != romR.RomPR;
                                }

                                if (tNewPRes)    //add a new procedure result
                                {
                                    pRArr.Add(
                                        new ROMProcedureResult
                                        {
                                            procedureResultsID = romR.RomPR,
                                            tripple = romR.Tripple,
                                            procedureDateTime = romR.ProcedureDateTime,
                                            rom_p_dID = romR.RomPD,
                                            rom_gID = romR.RomG,
                                            comment = romR.Comment,
                                            testResults = []
                                        });
                                }

                                ROMTestResult tR = new(pRArr[pArrIndex].tripple)
                                {
                                    procedureResultsID = romR.RomPR,
                                    testResultID = romR.RomTR,
                                    rom_t_dID = romR.RomTD
                                };
                                if (pRArr[pArrIndex].tripple)
                                {
                                    tR.data[0, 0] = romR.Part1a;
                                    tR.data[0, 1] = romR.Part1b ?? 0;
                                    tR.data[0, 2] = romR.Part1c ?? 0;
                                    tR.data[1, 0] = romR.Part2a ?? 0;
                                    tR.data[1, 1] = romR.Part2b ?? 0;
                                    tR.data[1, 2] = romR.Part2c ?? 0;
                                }
                                else
                                {
                                    tR.data[0, 0] = romR.Part1a;
                                    tR.data[1, 0] = romR.Part2a ?? 0;
                                }
                                pRArr[pArrIndex].testResults!.Add(tR);
                            }

                            for (int rIndex = 0; rIndex < pRArr.Count; rIndex++)
                            {
                                DBHelper.SQLite.CommandText = "INSERT INTO rom_p_r (rom_p_rID, patID, rom_p_dID, rom_gID, procedureDateTime, comment, local) VALUES (@procedureResultsID, @patID, @rom_p_dID, @rom_gID, @procedureDateTime, @comment, 0)";
                                DBHelper.SQLite.ParametersClear();
                                DBHelper.SQLite.ParametersAddWithValue("procedureResultsID", pRArr[rIndex].procedureResultsID.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("patID", patients[h].PatId.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("rom_p_dID", pRArr[rIndex].rom_p_dID.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("rom_gID", pRArr[rIndex].rom_gID.ToString());
                                DBHelper.SQLite.ParametersAddWithValue("procedureDateTime", pRArr[rIndex].procedureDateTime);
                                DBHelper.SQLite.ParametersAddWithValue("comment", pRArr[rIndex].comment ?? "");
                                DBHelper.SQLite.ExecuteNonQuery();
                                DBHelper.SQLite.ParametersClear();
                                for (int tIndex = 0; tIndex < pRArr[rIndex].testResults!.Count; tIndex++)
                                {
                                    if (pRArr[rIndex].testResults![tIndex].tripple)
                                    {
                                        DBHelper.SQLite.CommandText = $"INSERT INTO rom_t_r (rom_t_rID, rom_t_dID, rom_p_rID, tripple, part1a, part2a, part1b, part2b, part1c, part2c) VALUES (@testResultID, @rom_t_dID, @procedureResultsID, @tripple, {Math.Round(pRArr[rIndex].testResults![tIndex].data[0, 0])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[1, 0])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[0, 1])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[1, 1])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[0, 2])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[1, 2])})";
                                    }
                                    else
                                    {
                                        DBHelper.SQLite.CommandText = $"INSERT INTO rom_t_r (rom_t_rID, rom_t_dID, rom_p_rID, tripple, part1a, part2a) VALUES (@testResultID, @rom_t_dID, @procedureResultsID, @tripple, {Math.Round(pRArr[rIndex].testResults![tIndex].data[0, 0])}, {Math.Round(pRArr[rIndex].testResults![tIndex].data[1, 0])})";
                                    }
                                    DBHelper.SQLite.ParametersClear();
                                    DBHelper.SQLite.ParametersAddWithValue("testResultID", pRArr[rIndex].testResults![tIndex].testResultID.ToString());
                                    DBHelper.SQLite.ParametersAddWithValue("rom_t_dID", pRArr[rIndex].testResults![tIndex].rom_t_dID.ToString());
                                    DBHelper.SQLite.ParametersAddWithValue("procedureResultsID", pRArr[rIndex].procedureResultsID.ToString());
                                    DBHelper.SQLite.ParametersAddWithValue("tripple", pRArr[rIndex].testResults![tIndex].tripple);
                                    DBHelper.SQLite.ExecuteNonQuery();
                                    DBHelper.SQLite.ParametersClear();
                                }
                            }

                            DBHelper.SQLite.CommandText = "INSERT INTO patients (patID, clinicID, lName, fName, userID, email, listing, frequency, diagnosis, symptoms, reevalFrequency, reevalDate, doctor, technician, local, cervicalScanStart, lastUpdate) VALUES (@patID, @clinicID, @lName, @fName, @userID, @email, @listing, @frequency, @diagnosis, @symptoms, @reevalFrequency, @reevalDate, @doctor, @technician, 0, @CSSP, @lastUpdate)";
                            DBHelper.SQLite.ParametersClear();
                            DBHelper.SQLite.ParametersAddWithValue("patID", patients[h].PatId.ToString());
                            DBHelper.SQLite.ParametersAddWithValue("clinicID", Settings.ClinicID.ToString());
                            DBHelper.SQLite.ParametersAddWithValue("lName", patients[h].LastName);
                            DBHelper.SQLite.ParametersAddWithValue("fName", patients[h].FirstName);
                            DBHelper.SQLite.ParametersAddWithValue("userID", patients[h].UserId);
                            DBHelper.SQLite.ParametersAddWithValue("email", patients[h].Email);
                            DBHelper.SQLite.ParametersAddWithValue("listing", patients[h].Listing);
                            DBHelper.SQLite.ParametersAddWithValue("frequency", patients[h].Frequency);
                            DBHelper.SQLite.ParametersAddWithValue("diagnosis", patients[h].Diagnosis);
                            DBHelper.SQLite.ParametersAddWithValue("symptoms", patients[h].Symptoms);
                            DBHelper.SQLite.ParametersAddWithValue("reevalFrequency", patients[h].ReEvalFreq);
                            DBHelper.SQLite.ParametersAddWithValue("reevalDate", patients[h].ReEvalDate ?? DateOnly.FromDateTime(DateTime.MinValue));
                            DBHelper.SQLite.ParametersAddWithValue("doctor", patients[h].Doctor);
                            DBHelper.SQLite.ParametersAddWithValue("technician", patients[h].Technician);
                            DBHelper.SQLite.ParametersAddWithValue("CSSP", patients[h].CSSP);
                            DBHelper.SQLite.ParametersAddWithValue("lastUpdate", patients[h].LastUpdate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                            DBHelper.SQLite.ExecuteNonQuery();
                            DBHelper.SQLite.ParametersClear();
                        }

                        if (patients[h].LastUpdate >= G.Main.LastSyncUpdate && !G.Main.WorkerDBSync.CancellationPending)
                        {
                            var tN = DateTime.Now;
                            DBHelper.SQLite.CommandText = "UPDATE localDetails SET lastSyncID=@lastSyncID, lastupdate=@lastupdate, lastRun=@lastRun, code=@code";
                            DBHelper.SQLite.ParametersAddWithValue("lastSyncID", patients[h].PatId.ToString());
                            DBHelper.SQLite.ParametersAddWithValue("lastupdate", patients[h].LastUpdate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                            DBHelper.SQLite.ParametersAddWithValue("lastRun", tN.ToString("yyyy/MM/dd HH:mm:ss"));
                            DBHelper.SQLite.ParametersAddWithValue("code", HashTime(tN));
                            DBHelper.SQLite.ExecuteNonQuery();
                            DBHelper.SQLite.ParametersClear();

                            G.Main.LastSyncUpdate = patients[h].LastUpdate;
                            G.Main.LastSyncID = patients[h].PatId;
                        }
                    }
                    G.Main.FirstUpdate &= G.Main.WorkerDBSync.CancellationPending;
                }
            }

            while (!G.Main.WorkerDBSync.CancellationPending)
            {
                var auditLogRows = DBHelper.AuditLog.GetUnsynced(500);

                if (auditLogRows.Count == 0)
                    break;

                try
                {

                    await Global.APISync.ImportAuditLogs(auditLogRows.Select(a => new AuditLogImportDto(
                        a.Id, a.OccurredUtc, a.UserId, a.UserEmail, a.ClientIp, a.Method, a.Path, a.ResourceType, a.ResourceId, a.StatusCode)).ToList());

                    DBHelper.AuditLog.DeleteSynced(auditLogRows.Select(a => a.Id));
                }
                catch (Exception ex)
                {
                    Global.ErrorLog($"Sync-ImportAuditLogs - {ex}", true);
                    break;
                }

                //break if less than the max fetch, assuming there are probably no more
                if (auditLogRows.Count < 500)
                    break;
            }

            if (G.Main.WorkerDBSync.CancellationPending)
            {
                G.Main.WorkerDBSync.ReportProgress(0, "Screening mode Sync Canceled");
            }
        }
        catch (Exception ex) when ((ex as FlurlHttpException ?? ex.InnerException as FlurlHttpException) is { StatusCode: null })
        {
            //Timeout, no need to log.  Will retry next cycle
        }
    }
}
