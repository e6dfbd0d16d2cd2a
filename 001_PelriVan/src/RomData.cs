/*
 * Plain data classes keyed by Guid describe ROM procedures, tests and guidelines and the links
 * between them, and two result classes hold measured values for one procedure run. ROMTestResult
 * stores each test's readings as a two-row array, and ROMProcedureResult groups those readings
 * under a procedure, a guideline and a time. ROMProcedureResult.Save first tries to send the run
 * to Global.API. When the API returns an empty id or throws, it writes the run into local SQLite
 * tables through saveLocal and sets Global.Screening. Once Global.Screening is set, later saves
 * skip the API and write locally straight away.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using RenbeNex.Application.Contracts;

namespace PelriVan
{
    public class Velbevio22ImportReportData
    {
        public string LName,FName,UserID;

        public Velbevio22ImportReportData(string lName, string fName, string userID)
        {
            LName = lName;
            FName = fName;
            UserID = userID;
        }

        /// <summary>
        /// Builds "First Last: ID" when UserID is not empty, otherwise "First Last"; for example
        /// FName "Ana", LName "Ruiz", UserID "A7" gives "Ana Ruiz: A7". A null UserID is not equal
        /// to "", so it yields "Ana Ruiz: " with a trailing separator.
        /// </summary>
        public string FullName()
        {
            if (UserID != "")
                return FName + ' ' + LName + ": " + UserID;
            else
                return FName + ' ' + LName;
        }
    }

    public class ROM_P_D
    {
        public Guid rom_p_dID;
        public string procedureName = "";
        public string procedureDescription = "";

        public override string ToString()
        {
            return procedureName;
        }
    }

    public class ROM_T_D
    {
        public Guid rom_t_dID;
        public string testName = "";
        public string testDescription = "";
        public string testAbv = "";
        public string neutralName = "";
        public string neutralText = "";
        public string neutralImgURL = "";
        public string neutralAudioURL = "";
        public string part1Name = "";
        public string part1Text = "";
        public string part1ImgURL = "";
        public string part1AudioURL = "";
        public string part2Name = "";
        public string part2Text = "";
        public string part2ImgURL = "";
        public string part2AudioURL = "";
        public string chartImgURL = "";
        public byte a_Axis, b_Axis;

        public override string ToString()
        {
            return testName;
        }

    }

    /// <summary>
    /// Pairs a procedure definition id with a test definition id, using the same id names as
    /// ROM_P_D and ROM_T_D, and adds an integer orderNo.
    /// </summary>
    public class ROM_P_T
    {
        public Guid rom_p_dID, rom_t_dID;
        public int orderNo;
    }

    public class ROM_G
    {
        public Guid rom_gID;
        public string guidelineName = "";
        public string details = "";

        public override string ToString()
        {
            return guidelineName;
        }
    }

    public class ROM_T_N
    {
        public Guid rom_t_dID, rom_gID;
        public float part1, part2;
    }

    public class ROM_C_P
    {
        public Guid rom_p_dID, rom_gID;
        /// <summary>
        /// Both ids must have entries in Global.Settings.ROM_Gs and ROM_P_Ds, since the indexers
        /// are read directly; the text reads "GuidelineName - ProcedureName".
        /// </summary>
        public override string ToString()
        {
            return Global.Settings.ROM_Gs[rom_gID].guidelineName+" - "+Global.Settings.ROM_P_Ds[rom_p_dID].procedureName;
        }

    }

    public class ROMTestResult
    {
        public Guid testResultID;
        public Guid rom_t_dID;
        public Guid procedureResultsID;
        public bool tripple;
        /// <summary>
        /// Row 0 and row 1 are sent as the part1 and part2 values by Save, and each column is one
        /// reading, so column 0 gives part1a and part2a.
        /// </summary>
        public float[,] data;

        /// <summary>
        /// Tripple sets the array's column count: three readings per part when true, and a single
        /// reading when false.
        /// </summary>
        public ROMTestResult(bool Tripple)
        {
            tripple = Tripple;
            if (tripple)
                data = new float[2, 3];
            else
                data = new float[2, 1];
        }

        /// <summary>
        /// idx selects row 0 (part1) or row 1 (part2). In tripple mode the three readings are
        /// averaged and rounded to even; 10, 11 and 14 average 11.67 and give 12, while 12.5 gives
        /// 12. The single-reading mode returns the stored value unrounded.
        /// </summary>
        public float Result(int idx)
        {
            if (tripple)
                return (float)Math.Round((data[idx, 0] + data[idx, 1] + data[idx, 2]) / 3);
            else
                return data[idx, 0];
        }
    }

    public class ROMProcedureResult
    {
        public Guid procedureResultsID, rom_p_dID;
        public List<ROMTestResult> testResults;
        public Guid rom_gID;
        public DateTime procedureDateTime;
        public bool tripple;
        public string comment = "";

        public ROMProcedureResult()
        {
            testResults = new List<ROMTestResult>();
        }

        public override string ToString()
        {
            return procedureDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Returns the server's id when the online save succeeds and the new local id when the run
        /// is stored locally. It returns Guid.Empty when Global.Demo is set or no patient is
        /// selected. The caller blocks until the save finishes.
        /// </summary>
        public Guid Save()
        {
            Guid ret = Guid.Empty;
            if (!Global.Demo)
            {
                if (Global.Patient != null)
                {
                    async Task save()
                    {
                        // A time that falls exactly on a whole second, such as 12:00:05.0000000,
                        // becomes 12:00:05.0000010. The field itself is changed, so a local
                        // fallback also stores the shifted time.
                        if (procedureDateTime.Ticks % 10000000 == 0)
                            procedureDateTime = procedureDateTime.AddMicroseconds(1);
                        if (!Global.Screening)
                        {
                            try
                            {
                                RomProcedureDataDto p = new RomProcedureDataDto(rom_p_dID, rom_gID, procedureDateTime, comment);
                                List<RomTestDataDto> t = new List<RomTestDataDto>();
                                // Single-reading tests send null for the b and c pairs. The DTO
                                // argument order is part1a, part2a, part1b, part2b, part1c,
                                // part2c, so data[0,1] is part1b.
                                for (int i = 0; i < testResults.Count; i++)
                                {
                                    if (testResults[i].tripple)
                                    {
                                        t.Add(new RomTestDataDto(testResults[i].rom_t_dID, testResults[i].tripple, testResults[i].data[0, 0], testResults[i].data[1, 0], testResults[i].data[0, 1], testResults[i].data[1, 1], testResults[i].data[0, 2], testResults[i].data[1, 2]));
                                    }
                                    else
                                    {
                                        t.Add(new RomTestDataDto(testResults[i].rom_t_dID, testResults[i].tripple, testResults[i].data[0, 0], testResults[i].data[1, 0], null, null, null, null));
                                    }
                                }
                                RomSaveResultsDto save = new RomSaveResultsDto(p, t);

                                Guid romPatRID = await Global.API.SaveRomResults(save, Global.Patient.PatID).ConfigureAwait(false);
                                // An empty id from the API counts as a failed save, just like an
                                // exception does.
                                if (romPatRID == Guid.Empty)
                                {
                                    //save offline
                                    ret = saveLocal();
                                    Global.ErrorLog("Entering Screening Mode - Saving ROM result locally", true);
                                    // Setting screening mode sends every later Save down the local
                                    // branch without calling the API.
                                    Global.Screening = true;
                                    // The alert is queued on the main thread because this code
                                    // runs on a thread-pool task. The alert is not awaited, so
                                    // Save can return before it appears. When there is no
                                    // Application.Current or no open window, the lifted comparison
                                    // is false and no alert is shown.
                                    MainThread.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (Application.Current?.Windows.Count > 0)
                                            await (Global.AlertPage?.DisplayAlertAsync("Error", "Online ROM result save failed - Saving ROM result locally. Entering scrrening mode to continue without Internet.", "OK") ?? Task.CompletedTask);
                                    });

                                }
                                else
                                {
                                    ret = romPatRID;

                                }


                            }
                            catch (Exception ex)
                            {
                                // If saveLocal itself throws here, the exception escapes the task
                                // and is rethrown to Save's caller by GetResult.
                                ret = saveLocal();
                                Global.ErrorLog("Online ROM result save failed - Entering Screening Mode, saving locally: " + ex.Message, true);
                                Global.Screening = true;
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    if (Application.Current?.Windows.Count > 0)
                                        await (Global.AlertPage?.DisplayAlertAsync("Error", "Online ROM result save failed - Saving ROM result locally. Entering scrrening mode to continue without Internet.", "OK") ?? Task.CompletedTask);
                                });
                            }
                        }
                        else
                        {
                            ret = saveLocal();
                        }
                    }
                    // Running the async body on the thread pool and waiting on it makes ret final
                    // before it is returned. Together with ConfigureAwait(false), this keeps the
                    // blocking wait from depending on the caller's synchronization context.
                    Task.Run(save).GetAwaiter().GetResult();
                    return ret;
                }
                return Guid.Empty;
            }
            else
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Writes the patient if needed, one rom_p_r row and one rom_t_r row per test, all inside
        /// one DBHelper scope and all flagged local. It returns a freshly generated id, not a
        /// server id, or Guid.Empty when no patient is selected.
        /// </summary>
        private Guid saveLocal()
        {
            if (Global.Patient == null)
                return Guid.Empty;
            bool newPatient;
            using (DBHelper.NewScope())
            {
                DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE patID=@patID";
                DBHelper.SQLite.ParametersClear();
                DBHelper.SQLite.ParametersAddWithValue("patID", Global.Patient.PatID.ToString());
                // A null scalar is taken to mean that no local row exists for this patient yet.
                newPatient = DBHelper.SQLite.ExecuteScalar() == null;
                // A patient missing locally is inserted from Global.Patient with local = 1, so the
                // result rows below have a patient row to point to.
                if (newPatient)
                {
                    //save patient locally rather than download
                    DBHelper.SQLite.CommandText = "INSERT INTO patients (patID, clinicID, lName, fName, userID, email, listing, frequency, diagnosis, symptoms, reevalFrequency, reevalDate, doctor, technician, local, cervicalScanStart, lastUpdate) VALUES (@patID, @clinicID, @lName, @fName, @userID, @email, @listing, @frequency, @diagnosis, @symptoms, @reevalFrequency, @reevalDate, @doctor, @technician, 1, @CSSP, @lastUpdate)";
                    DBHelper.SQLite.ParametersClear();
                    DBHelper.SQLite.ParametersAddWithValue("patID", Global.Patient.PatID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("clinicID", Global.Patient.ClinicID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("lName", Global.Patient.LName);
                    DBHelper.SQLite.ParametersAddWithValue("fName", Global.Patient.FName);
                    DBHelper.SQLite.ParametersAddWithValue("userID", Global.Patient.UserID);
                    DBHelper.SQLite.ParametersAddWithValue("email", Global.Patient.Email);
                    DBHelper.SQLite.ParametersAddWithValue("listing", Global.Patient.Listing);
                    DBHelper.SQLite.ParametersAddWithValue("frequency", Global.Patient.Frequency);
                    DBHelper.SQLite.ParametersAddWithValue("diagnosis", Global.Patient.Diagnosis);
                    DBHelper.SQLite.ParametersAddWithValue("symptoms", Global.Patient.Symptoms);
                    DBHelper.SQLite.ParametersAddWithValue("reevalFrequency", Global.Patient.ReevalFreq);
                    DBHelper.SQLite.ParametersAddWithValue("reevalDate", Global.Patient.ReevalDate);
                    DBHelper.SQLite.ParametersAddWithValue("doctor", Global.Patient.Doctor);
                    DBHelper.SQLite.ParametersAddWithValue("technician", Global.Patient.Tech);
                    DBHelper.SQLite.ParametersAddWithValue("CSSP", Global.Patient.CSSP);
                    DBHelper.SQLite.ParametersAddWithValue("lastUpdate", Global.Patient.LastUpdate);
                    DBHelper.SQLite.ExecuteNonQuery();
                }
                // Each test row below is tied to this procedure row through newRomProcResID.
                DBHelper.SQLite.CommandText = "INSERT INTO rom_p_r (rom_p_rID, patID, rom_p_dID, rom_gID, procedureDateTime, comment, local) VALUES (@rom_p_rID, @patID, @rom_p_dID, @rom_gID, @procedureDateTime, @comment, 1)";
                DBHelper.SQLite.ParametersClear();
                Guid newRomProcResID = Guid.NewGuid();
                DBHelper.SQLite.ParametersAddWithValue("rom_p_rID", newRomProcResID.ToString());
                DBHelper.SQLite.ParametersAddWithValue("patID", Global.Patient.PatID.ToString());
                DBHelper.SQLite.ParametersAddWithValue("rom_p_dID", rom_p_dID.ToString());
                DBHelper.SQLite.ParametersAddWithValue("rom_gID", rom_gID.ToString());
                // The time is stored as UTC, so a local-time value is shifted by the device's
                // offset.
                DBHelper.SQLite.ParametersAddWithValue("procedureDateTime", procedureDateTime.ToUniversalTime());
                DBHelper.SQLite.ParametersAddWithValue("comment", comment);
                DBHelper.SQLite.ExecuteNonQuery();
                // Parameters are cleared after each command as well as before, so no value from
                // one insert can carry into the next.
                DBHelper.SQLite.ParametersClear();

                for (int i = 0; i < testResults.Count; i++)
                {
                    if (testResults[i].tripple)
                    {
                        // The two command texts differ only in the b and c columns, which
                        // single-reading rows leave out of the insert.
                        DBHelper.SQLite.CommandText = "INSERT INTO rom_t_r (rom_t_rID, rom_t_dID, rom_p_rID, tripple, part1a, part2a, part1b, part2b, part1c, part2c) VALUES (@rom_t_rID, @rom_t_dID, @procRID, @tripple, @part1a, @part2a, @part1b, @part2b, @part1c, @part2c)";
                    }
                    else
                    {
                        DBHelper.SQLite.CommandText = "INSERT INTO rom_t_r (rom_t_rID, rom_t_dID, rom_p_rID, tripple, part1a, part2a) VALUES (@rom_t_rID, @rom_t_dID, @procRID, @tripple, @part1a, @part2a)";
                    }
                    DBHelper.SQLite.ParametersClear();
                    DBHelper.SQLite.ParametersAddWithValue("rom_t_rID", Guid.NewGuid().ToString());
                    DBHelper.SQLite.ParametersAddWithValue("rom_t_dID", testResults[i].rom_t_dID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("procRID", newRomProcResID.ToString());
                    DBHelper.SQLite.ParametersAddWithValue("tripple", testResults[i].tripple);
                    // Stored values are rounded to whole numbers with round-to-even; 42.5 becomes
                    // 42 and 43.5 becomes 44.
                    DBHelper.SQLite.ParametersAddWithValue("part1a", Math.Round(testResults[i].data[0, 0], 0));
                    DBHelper.SQLite.ParametersAddWithValue("part2a", Math.Round(testResults[i].data[1, 0], 0));
                    // The b and c parameters are added only for tripple rows, matching the columns
                    // named in the command text chosen above.
                    if (testResults[i].tripple)
                    {
                        DBHelper.SQLite.ParametersAddWithValue("part1b", Math.Round(testResults[i].data[0, 1], 0));
                        DBHelper.SQLite.ParametersAddWithValue("part2b", Math.Round(testResults[i].data[1, 1], 0));
                        DBHelper.SQLite.ParametersAddWithValue("part1c", Math.Round(testResults[i].data[0, 2], 0));
                        DBHelper.SQLite.ParametersAddWithValue("part2c", Math.Round(testResults[i].data[1, 2], 0));
                    }
                    DBHelper.SQLite.ExecuteNonQuery();
                    DBHelper.SQLite.ParametersClear();
                }
                // Access is logged only after every insert has run. The patient creation is logged
                // only when this call inserted the patient row.
                if (newPatient)
                    Global.LogLocalAccess("Patients", Global.Patient.PatID, "CREATE");
                Global.LogLocalAccess("Rom", Global.Patient.PatID, "CREATE");
                return newRomProcResID;
            }
        }
    }
}
