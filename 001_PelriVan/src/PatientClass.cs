/*
 * Loads one patient, with its scans, break locations and range-of-motion results, either from the
 * local SQLite cache or from Global.API. It also creates patients on the server from an OleDb row,
 * a SQL Server row, a fixed-layout import file or a length-prefixed binary stream. The main
 * constructor picks the source by comparing the cached lastUpdate with the caller's timestamp. It
 * then fills the properties and calls Calc8Week to build the per-day scan markers. The importing
 * constructors upload scans in batches of chunkSize and keep the ID the server returns in PatID,
 * where Guid.Empty means the load or upload failed. All SQLite reads go through the shared
 * DBHelper.SQLite command and ReaderSQLite, so each reader is closed before the next query is set
 * up.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RenbeNex.Application.Contracts;

namespace PelriVan
{
	public class PatientClass
	{
		int tcp;
		/// <summary>
		/// Recomputed from Email on every read and written into tcp, with no setter, so changing
		/// Email is the only way to change the result.
		/// </summary>
		public int TCP { 
			// A patient invited to the portal (Cloud Portal > Invite Patient) has the e-mail the
			// portal signs in with: 1 = enrolled, -1 = not registered.
			get => tcp = string.IsNullOrEmpty(Email) ? -1 : 1;
		}
		/// <summary>
		/// Set by the main constructor: true when the record came from SQLite, either because
		/// Global.Screening is on or because the cached copy was fresh enough.
		/// </summary>
		public bool localLoad = false;
		/// <summary>
		/// Scan batch size for the upload paths, also used as the 100 ms polling interval in the
		/// main constructor's wait on Global.T22.
		/// </summary>
		const int chunkSize=100;
		/// <summary>
		/// Passing DateTime.MaxValue means a cached row counts as fresh only if its lastUpdate is
		/// exactly MaxValue, so in practice this loads from SQLite only when Global.Screening is
		/// on, and otherwise from the API.
		/// </summary>
		public PatientClass(Guid patID) : this(patID, DateTime.MaxValue)
		{
		}

		/// <summary>
		/// The async body runs on the thread pool and the constructor blocks until it finishes, so
		/// the caller gets either a loaded patient or PatID set to Guid.Empty with an error logged.
		/// </summary>
		public PatientClass(Guid patID, DateTime lastUpdate)
		{
			// Global.LastPatient is left unchanged when an empty ID is passed.
			if (patID != Guid.Empty)
			{
				Global.LastPatient = patID;
			}
			PatID = patID;
			// patOK tracks whether the patient row was found and every dependent table finished
			// loading; local records whether the SQLite copy is new enough.
			bool patOK = false;
			bool local = false;
			Task.Run(async () => await Global.SafeWait(GetType().Name, async () =>
			{
				using (DBHelper.NewScope())
				{
					// Only the cached timestamp is read here to choose the source; a missing row
					// leaves local false, which sends the load to the API unless Global.Screening
					// is on.
					DBHelper.SQLite.CommandText = "SELECT lastUpdate FROM patients WHERE patID=@patID";
					DBHelper.SQLite.ParametersClear();
					DBHelper.SQLite.ParametersAddWithValue("patID", PatID.ToString());
					DBHelper.SQLite.ExecuteReader();
					DBHelper.SQLite.ParametersClear();
					if (DBHelper.ReaderSQLite.Read())
					{
						DBHelper.ReaderSQLite.GetDateTime("lastUpdate");
						// For example, with a cached 10:05 and a requested 10:00 the cache is
						// used; a requested 10:10 goes to the API.
						if (DBHelper.ReaderSQLite.GetDateTime("lastUpdate") >= lastUpdate)
							local = true;
					}
					localLoad= Global.Screening | local;
					DBHelper.ReaderSQLite.Close();
				}

				// Global.Screening forces the SQLite path even when the cached copy is older than
				// requested.
				if (Global.Screening | local)
				{
					using (DBHelper.NewScope())
					{
						DBHelper.SQLite.CommandText = "SELECT * FROM patients WHERE patID=@patID";
						DBHelper.SQLite.ParametersClear();
						DBHelper.SQLite.ParametersAddWithValue("patID", PatID.ToString());
						DBHelper.SQLite.ExecuteReader();
						DBHelper.SQLite.ParametersClear();
						// If no patient row exists, patOK stays false, the scans, breaks and ROM
						// queries are skipped, and PatID is cleared after the load.
						if (DBHelper.ReaderSQLite.Read())
						{
							LName = DBHelper.ReaderSQLite.GetString("lName") ?? "";
							FName = DBHelper.ReaderSQLite.GetString("fName") ?? "";
							UserID = DBHelper.ReaderSQLite.GetString("userID") ?? "";
							ClinicID = DBHelper.ReaderSQLite.GetGuid("clinicID");
							Email = DBHelper.ReaderSQLite.GetString("email") ?? "";
							Listing = DBHelper.ReaderSQLite.GetString("listing") ?? "";
							Frequency = DBHelper.ReaderSQLite.GetString("frequency") ?? "";
							Diagnosis = DBHelper.ReaderSQLite.GetString("diagnosis") ?? "";
							Symptoms = DBHelper.ReaderSQLite.GetString("symptoms") ?? "";
							ReevalFreq = DBHelper.ReaderSQLite.GetInt32("reevalFrequency");
							ReevalDate = DBHelper.ReaderSQLite.GetDateTime("reevalDate");
							Doctor = DBHelper.ReaderSQLite.GetString("doctor") ?? "";
							Tech = DBHelper.ReaderSQLite.GetString("technician") ?? "";
							LastUpdate = DBHelper.ReaderSQLite.GetDateTime("lastUpdate");
							CSSP = DBHelper.ReaderSQLite.GetString("cervicalScanStart") ?? "";
							patOK = true;
							// Only the SQLite path records a local VIEW access; the API path logs
							// nothing here.
							Global.LogLocalAccess("Patients", PatID, "VIEW");

						}
						DBHelper.ReaderSQLite.Close();
						if (patOK)
						{
							// Cleared while the dependent tables load and set again only after the
							// ROM query, so an exception partway through leaves the patient marked
							// invalid.
							patOK = false;
							// Rows come back with pat scans first, and within each group newest
							// first; Scans keeps that order.
							DBHelper.SQLite.CommandText = "SELECT * FROM scans WHERE patID=@patID ORDER BY pat DESC, scanDateTime DESC";
							DBHelper.SQLite.ParametersClear();
							DBHelper.SQLite.ParametersAddWithValue("patID", PatID.ToString());
							DBHelper.SQLite.ExecuteReader();
							DBHelper.SQLite.ParametersClear();
							while (DBHelper.ReaderSQLite.Read()) {
								ScanClass scan = new() {
									ScanID = DBHelper.ReaderSQLite.GetGuid("scanID"),
									Comment = DBHelper.ReaderSQLite.GetString("comment") ?? "",
									UserComment = DBHelper.ReaderSQLite.GetString("userComment") ?? "",
									Composite = DBHelper.ReaderSQLite.GetBoolean("composite"),
									ScanDateTime = DBHelper.ReaderSQLite.GetDateTime("scanDateTime")
								};
								// A time with a fractional second is treated as UTC and shifted to
								// local time, while whole-second times are kept as stored;
								// 12:00:00.250 is converted and 12:00:00.000 is not.
								if (scan.ScanDateTime.Ticks%10000000 != 0)
									scan.ScanDateTime = scan.ScanDateTime.ToLocalTime();
								// A NULL fossa or btt becomes NaN so later code can tell a missing
								// measurement from zero; btt is stored in MCT.
								if(DBHelper.ReaderSQLite.IsDBNull("fossa"))
									scan.Fossa = float.NaN;
								else
									scan.Fossa = DBHelper.ReaderSQLite.GetFloat("fossa", float.NaN);
								if (DBHelper.ReaderSQLite.IsDBNull("btt"))
									scan.MCT = float.NaN;
								else
									scan.MCT = DBHelper.ReaderSQLite.GetFloat("btt", float.NaN);
								scan.Pre = DBHelper.ReaderSQLite.GetBoolean("pre");
								scan.Pat = DBHelper.ReaderSQLite.GetBoolean("pat");
								scan.Listing = DBHelper.ReaderSQLite.GetString("listing") ?? "";
								scan.Note = DBHelper.ReaderSQLite.GetString("note") ?? "";
								scan.SegmentalIndex = DBHelper.ReaderSQLite.GetInt32("segmental");
								if(!DBHelper.ReaderSQLite.IsDBNull("scannedBy"))
									scan.ScannedBy = DBHelper.ReaderSQLite.GetGuid("scannedBy");
								else
									scan.ScannedBy = Guid.Empty;
								scan.ScannerSerial = DBHelper.ReaderSQLite.GetInt32("scannerSerial");
								// The blob is read into a 64 KiB buffer. Its bytes fill a float[2,
								// count/8] in row-major order, so the first half of the blob
								// becomes row 0 and the second half row 1. For example, 16000
								// bytes give float[2,2000], and a byte count that is not a
								// multiple of 8 is rounded down. A NULL blob leaves Data as
								// ScanClass sets it.
								byte[] data = new byte[65536];
								if (!DBHelper.ReaderSQLite.IsDBNull("data"))
								{
									long count = DBHelper.ReaderSQLite.GetBytes("data", 0, data, 0, 65536);

									scan.Data = new float[2, count / 8];
									Buffer.BlockCopy(data, 0, scan.Data, 0, ((int)(count / 8)) * 8);
								}
								Scans.Add(scan);

							}
							DBHelper.ReaderSQLite.Close();
							DBHelper.SQLite.CommandText = "SELECT * FROM breaks WHERE patID=@patID ORDER BY location ASC";
							DBHelper.SQLite.ParametersClear();
							DBHelper.SQLite.ParametersAddWithValue("patID", PatID.ToString());
							DBHelper.SQLite.ExecuteReader();
							DBHelper.SQLite.ParametersClear();
							while (DBHelper.ReaderSQLite.Read())
							{
								// A graph value of 0 to 2 adds the location to that one list; any
								// larger value adds it to all three.
								if (DBHelper.ReaderSQLite.GetInt64("graph") < 3)
									Breaks[DBHelper.ReaderSQLite.GetInt64("graph")].Add((float)DBHelper.ReaderSQLite.GetDouble("location"));
								else
									for (int i = 0; i < 3; i++)
										Breaks[i].Add((float)DBHelper.ReaderSQLite.GetDouble("location"));
							}
							DBHelper.ReaderSQLite.Close();
							// Returns one row per test result, with its procedure's columns
							// repeated on every row, ordered by procedure time newest first and
							// then by the test's orderNo, so the rows of one procedure arrive
							// grouped.
							DBHelper.SQLite.CommandText = "SELECT " +
							"`rom_p_r`.`patID` AS `patID`, " +
							"`rom_p_r`.`rom_p_dID` AS `rom_p_dID`," +
							"`rom_p_r`.`rom_gID` AS `rom_gID`," +
							"`rom_p_r`.`procedureDateTime` AS `procedureDateTime`," +
							"`rom_p_r`.`comment` AS `comment`," +
							"`rom_t_r`.`rom_t_rID` AS `rom_t_rID`," +
							"`rom_t_r`.`rom_t_dID` AS `rom_t_dID`," +
							"`rom_t_r`.`rom_p_rID` AS `rom_p_rID`," +
							"`rom_t_r`.`tripple` AS `tripple`," +
							"`rom_t_r`.`part1a` AS `part1a`," +
							"`rom_t_r`.`part2a` AS `part2a`," +
							"`rom_t_r`.`part1b` AS `part1b`," +
							"`rom_t_r`.`part2b` AS `part2b`," +
							"`rom_t_r`.`part1c` AS `part1c`," +
							"`rom_t_r`.`part2c` AS `part2c`," +
							"`rom_p_t`.`orderNo` AS `order` " +
							"FROM " +
							"((`rom_p_r` JOIN `rom_t_r` ON ((`rom_t_r`.`rom_p_rID` = `rom_p_r`.`rom_p_rID`))) " +
							"JOIN `rom_p_t` ON ((`rom_p_t`.`rom_t_dID` = `rom_t_r`.`rom_t_dID`) " +
							"AND (`rom_p_t`.`rom_p_dID` = `rom_p_r`.`rom_p_dID`))) " +
							"WHERE rom_p_r.patID=@PatID " +
							"ORDER BY `rom_p_r`.`procedureDateTime` DESC , `rom_p_t`.`orderNo`";
							DBHelper.SQLite.ParametersClear();
							DBHelper.SQLite.ParametersAddWithValue("PatID", PatID.ToString());
							DBHelper.SQLite.ExecuteReader();
							DBHelper.SQLite.ParametersClear();
							while (DBHelper.ReaderSQLite.Read())
							{
								Guid procedureResultsID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_p_rID"));
								bool ok = true;
								int p;
								// Linear search that leaves p at the matching procedure's index,
								// because p stops advancing once ok turns false. If nothing
								// matches, p ends at Count, which is where the new procedure is
								// appended. For example, with [A,B] a row for B exits with p=1,
								// and a row for C exits with p=2 and appends C.
								for (p = 0; p < ROMResults.Count & ok; p += ok ? 1 : 0)
									ok &= ROMResults[p].procedureResultsID != procedureResultsID;
								if (ok)
								{
									ROMProcedureResult res = new ROMProcedureResult {
										procedureResultsID = procedureResultsID,
										tripple = DBHelper.ReaderSQLite.GetBoolean("tripple"),
										procedureDateTime = DBHelper.ReaderSQLite.GetDateTime("procedureDateTime"),
										rom_p_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_p_dID")),
										rom_gID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_gID")),
										comment = DBHelper.ReaderSQLite.GetString("comment") ?? "",
										testResults = new()
									};
									ROMResults.Add(res);
								}
								// The procedure's tripple flag sets the shape of the test data:
								// triple tests fill three columns per part, and others fill only
								// column 0.
								ROMTestResult r = new ROMTestResult(ROMResults[p].tripple) {
									procedureResultsID = procedureResultsID,
									testResultID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_rID")),
									rom_t_dID = Guid.Parse(DBHelper.ReaderSQLite.GetString("rom_t_dID"))
								};
								if (ROMResults[p].tripple)
								{
									r.data[0, 0] = DBHelper.ReaderSQLite.GetFloat("part1a", 0);
									r.data[0, 1] = DBHelper.ReaderSQLite.GetFloat("part1b", 0);
									r.data[0, 2] = DBHelper.ReaderSQLite.GetFloat("part1c", 0);
									r.data[1, 0] = DBHelper.ReaderSQLite.GetFloat("part2a", 0);
									r.data[1, 1] = DBHelper.ReaderSQLite.GetFloat("part2b", 0);
									r.data[1, 2] = DBHelper.ReaderSQLite.GetFloat("part2c", 0);
								}
								else
								{
									r.data[0, 0] = DBHelper.ReaderSQLite.GetFloat("part1a", 0);
									r.data[1, 0] = DBHelper.ReaderSQLite.GetFloat("part2a", 0);
								}
								ROMResults[p].testResults.Add(r);
							}
							DBHelper.ReaderSQLite.Close();
							patOK = true;
						}
					}
				}
				else
				{
					// Returns null when the patient cannot be loaded, which leaves patOK false and
					// skips the scans, breaks and ROM fetch.
					PatientLoadDto load = await Global.API.LoadPatient(patID).ConfigureAwait(false);
					if (load != null)
					{
						LName = load.LastName;
						FName = load.FirstName;
						UserID = load.UserId;
						ClinicID = load.ClinicId;
						Email = load.Email;
						Listing = load.Listing;
						Frequency = load.Frequency;
						Diagnosis = load.Diagnosis;
						Symptoms = load.Symptoms;
						ReevalFreq = load.ReEvalFreq;
						// A missing re-evaluation date becomes midnight of DateOnly.MinValue, the
						// same instant as DateTime.MinValue, which is the default elsewhere in the
						// class.
						ReevalDate = load.ReEvalDate?.ToDateTime(TimeOnly.MinValue) ?? DateOnly.MinValue.ToDateTime(TimeOnly.MinValue);
						Doctor = load.Doctor;
						Tech = load.Technician;
						CSSP = load.CSSP;
						LastUpdate = load.LastUpdate;
						patOK = true;
					}
					// Blocks this pool thread, checking every 100 ms, until Global.T22 no longer
					// has this patient's first name, last name and user ID.
					if (Global.Velbevio22Upload && Global.T22!=null)
					{
						while (Global.T22.FName == FName && Global.T22.LName == LName && Global.T22.UserID == UserID)
						{
							System.Threading.Thread.Sleep(chunkSize);
						}
					}

					if (patOK)
					{
						patOK = false;
						// The API path replaces Scans, Breaks and ROMResults, while the SQLite
						// path appends to the empty lists set by the initialisers.
						Scans = new();
						foreach (ScanDto s in await Global.API.GetScans(PatID).ConfigureAwait(false))
						{
							ScanClass scan = new() {
								ScanID = s.ScanId,
								Comment = s.Comment,
								UserComment = s.UserComment,
								Composite = s.Composite,
								ScanDateTime = s.ScanDateTime,
								Fossa = s.Fossa ?? float.NaN,
								MCT = s.BTT ?? float.NaN,
								Pre = s.Pre,
								Pat = s.Pat,
								Listing = s.Listing,
								Note = s.Note,
								SegmentalIndex = s.Segmental,
								ScannedBy = s.ScannedBy ?? Guid.Empty,
								ScannerSerial = s.ScannerSerial
							};
							if(scan.ScanDateTime.Ticks % 10000000 != 0)
								scan.ScanDateTime = scan.ScanDateTime.ToLocalTime();
							// The decoded bytes follow the same layout as the SQLite blob: two
							// rows of floats, 8 bytes per column.
							byte[] data = Convert.FromBase64String(s.Data);
							scan.Data = new float[2, data.Length / 8];
							Buffer.BlockCopy(data, 0, scan.Data, 0, data.Length);
							{
								// Each sample of 10 or below after the first is replaced by the
								// value before it, so one accepted value carries across low runs;
								// [30, 5, 8, 40] becomes [30, 30, 30, 40]. Index 0 is never
								// changed. Only API-loaded scans get this pass.
								for (int i = 1; i < scan.Data.GetLength(1); i++)
									if (scan.Data[0, i] <= 10)
										scan.Data[0, i] = scan.Data[0, i - 1];
								for (int i = 1; i < scan.Data.GetLength(1); i++)
									if (scan.Data[1, i] <= 10)
										scan.Data[1, i] = scan.Data[1, i - 1];
							}
							Scans.Add(scan);
						}
						Breaks = await Global.API.GetBreaks(PatID).ConfigureAwait(false);

						ROMResults = new();
						foreach (RomResultsDto r in await Global.API.GetRomResults(PatID).ConfigureAwait(false))
						{
							Guid procedureResultsID = r.RomPR;
							bool ok = true;
							int p;
							for (p = 0; p < ROMResults.Count & ok; p += ok ? 1 : 0)
								ok &= ROMResults[p].procedureResultsID != procedureResultsID;
							if (ok)
							{
								ROMProcedureResult res = new ROMProcedureResult {
									procedureResultsID = procedureResultsID,
									tripple = r.Tripple,
									procedureDateTime = r.ProcedureDateTime,
									rom_p_dID = r.RomPD,
									rom_gID = r.RomG,
									comment = r.Comment,
									testResults = new()
								};
								// Same fractional-second rule as for scan times; the SQLite path
								// keeps procedure times as stored.
								if (res.procedureDateTime.Ticks % 10000000 != 0)
									res.procedureDateTime = res.procedureDateTime.ToLocalTime();

								ROMResults.Add(res);
							}
							ROMTestResult tr = new ROMTestResult(ROMResults[p].tripple) {
								procedureResultsID = procedureResultsID,
								testResultID = r.RomTR,
								rom_t_dID = r.RomTD
							};
							if (ROMResults[p].tripple)
							{
								tr.data[0, 0] = r.Part1a;
								tr.data[0, 1] = r.Part1b ?? 0;
								tr.data[0, 2] = r.Part1c ?? 0;
								tr.data[1, 0] = r.Part2a ?? 0;
								tr.data[1, 1] = r.Part2b ?? 0;
								tr.data[1, 2] = r.Part2c ?? 0;
							}
							else
							{
								tr.data[0, 0] = r.Part1a;
								tr.data[1, 0] = r.Part2a ?? 0;
							}

							// A test result whose ID already sits under this procedure is skipped,
							// so repeated rows from the API do not add duplicates.
							bool removeIt = false;
							for (int x = 0; x < ROMResults[p].testResults.Count && !removeIt; x++)
								removeIt |= ROMResults[p].testResults[x].testResultID == tr.testResultID;
							if (!removeIt)
								ROMResults[p].testResults.Add(tr);
						}
						patOK = true;
					}
				}
			})).GetAwaiter().GetResult();
			// An empty PatID tells callers the patient is invalid; the error is logged before
			// returning.
			if (!patOK)
			{
				PatID = Guid.Empty;
				Global.ErrorLog("Invalid Patient.", true);
			}
			// Runs even for an invalid patient; with no scans it just leaves color8Week2 empty.
			Calc8Week();
		}
		public string LName { get; set; } = "";
		public string FName { get; set; } = "";
		public string UserID { get; set; } = "";
		public string Email { get; set; } = "";
		public Guid ClinicID { get; set; } = new Guid();
		public string Frequency { get; set; } = "";
		public string Listing { get; set; } = "";
		public string Symptoms { get; set; } = "";
		public string Diagnosis { get; set; } = "";
		public string CSSP { get; set; }  = "";
		public int ReevalFreq { get; set; }
		public DateTime ReevalDate { get; set; } = DateTime.MinValue;
		public string Doctor { get; set; } = "";
		public string Tech { get; set; } = "";
		public Guid PatID { get; set; } = new Guid();

		public List<ScanClass> Scans { get; set; } = new();
		public List<float>[] Breaks { get; set; } = { new(), new(), new() };
		public List<ROMProcedureResult> ROMResults { get; set; } = new();
		/// <summary>
		/// Gives "First Last" when UserID is empty, otherwise "First Last: UserID".
		/// </summary>
		public string FullName
		{
			get
			{
				if (UserID=="")
					return $"{FName} {LName}";
				    return $"{FName} {LName}: {UserID}";
			}
		}
		/// <summary>
		/// One entry per day counted back from the end of the current week, filled by Calc8Week: 0
		/// means no scan, 1 means only pre scans and 2 means at least one non-pre scan.
		/// </summary>
		public List<byte> color8Week2 = new();
		public DateTime LastUpdate = DateTime.MinValue;
		public void Calc8Week()
		{
			Global.Safe(GetType().Name, async ()=>
			{
				color8Week2 = new();
				// DateTime.Today plus 7 minus DayOfWeek days is the coming Sunday at 00:00, the
				// end of this week's Saturday. On a Wednesday (3) that is Today plus 4 days.
				DateTime saturday = DateTime.Today + TimeSpan.FromDays(7 - (int)DateTime.Now.DayOfWeek);
				for (int x = 0; x < Scans.Count; x++)
				{
					if (Scans[x].Length > 0 && !Scans[x].Composite)
					{
						// Whole days between that boundary and the scan, rounded toward zero: a
						// scan on Saturday afternoon gives 0 and one on Friday gives 1. Later
						// scans give a negative index and are skipped.
						int i = (int)(saturday - Scans[x].ScanDateTime).TotalDays;
						if (i >= 0)
						{
							// The list grows only as far as the oldest scan seen so far, padded
							// with 0 for days with no scan.
							while (color8Week2.Count < i + 1)
								color8Week2.Add(0);
							if (!Scans[x].Pre)
								color8Week2[i] = 2;
							else
							if (color8Week2[i] == 0)
								color8Week2[i] = 1;
							// A pre scan is flagged PreWhenPost when a non-composite, non-pre scan
							// with data exists on the same calendar date. Scans past the week
							// boundary keep their earlier flag.
							Scans[x].PreWhenPost = false;
							if (Scans[x].Pre)
								for (int y = 0; y < Scans.Count; y++)
									if (Scans[y].Data.Length > 0 && !Scans[y].Composite)
										Scans[x].PreWhenPost |= !Scans[y].Pre && Scans[x].ScanDateTime.Date == Scans[y].ScanDateTime.Date;
						}
					}
				}
			});
		}

		/// <summary>
		/// Turns DBNull into an empty string so the OleDb import never stores null in the string
		/// properties.
		/// </summary>
		private static string GetStringIfNotNull(OleDbDataReader dr, int Ordinal)
		{
			if (!dr.IsDBNull(Ordinal))
				return dr.GetString(Ordinal);
			else
				return "";
		}
		private static string GetStringIfNotNull(OleDbDataReader dr, string Column)
		{
			return GetStringIfNotNull(dr, dr.GetOrdinal(Column));
		}
		/// <summary>
		/// Creates the patient on the server through AddPatient from one OleDb row. It then uploads
		/// that row's scans, found by the integer SysID in the first column, in batches of
		/// chunkSize, sending the breaks with every batch. PatID holds the new server ID.
		/// </summary>
		public PatientClass(OleDbDataReader dr, OleDbConnection conn)
		{
			Global.Safe(GetType().Name, async () => {
				PatID = Guid.Empty;
				int SysID = dr.GetInt32(0);
				LName = GetStringIfNotNull(dr, "LName");
				FName = GetStringIfNotNull(dr, "FName");
				UserID = GetStringIfNotNull(dr, "UserID");
				Listing = GetStringIfNotNull(dr, "Listing");
				Frequency = GetStringIfNotNull(dr, "Freq");
				Email = GetStringIfNotNull(dr, "Address2");
				// Address2 is kept as the e-mail only when it contains '@', otherwise it is
				// blanked, which also makes TCP report -1.
				if(!Email.Contains('@'))
					Email = "";
				Diagnosis = GetStringIfNotNull(dr, "Diag");
				Symptoms = GetStringIfNotNull(dr, "Sympt");
				if (!dr.IsDBNull(dr.GetOrdinal("ReevalFreq")))
					ReevalFreq = (int)dr.GetDouble(dr.GetOrdinal("ReevalFreq"));
				else
					ReevalFreq = 0;
				if (!dr.IsDBNull(dr.GetOrdinal("ReevalDate")))
					ReevalDate = dr.GetDateTime(dr.GetOrdinal("ReevalDate"));
				else
					ReevalDate = DateTime.MinValue;
				Doctor = GetStringIfNotNull(dr, "Doctor");
				Tech = GetStringIfNotNull(dr, "Tech");
				using (OleDbCommand cmd = new OleDbCommand("SELECT * FROM Breaks WHERE SysID=?", conn))
				{
					cmd.Parameters.AddWithValue("?", SysID);
					using (OleDbDataReader drp=cmd.ExecuteReader())
						while (drp.Read())
						{
							// Column 1 holds the number of break locations and columns 2 onward
							// hold them. The same locations go into all three lists, which are
							// sorted after each row.
							int Count = drp.GetInt16(1);
							for (int i = 0; i < 3; i++)
							{
								for (int j = 0; j < Count; j++)
									Breaks[i].Add((float)drp.GetDouble(j + 2));
								Breaks[i].Sort();
							}
						}
				}
				// A missing re-evaluation date reaches the DTO as
				// DateOnly.FromDateTime(DateTime.MinValue).
				Guid newID = await Global.API.AddPatient(new PatientDto(Guid.Empty, LName, FName, UserID, Email, Listing, Frequency, Diagnosis, Symptoms, ReevalFreq, DateOnly.FromDateTime(ReevalDate), Doctor, Tech,CSSP, DateTime.MinValue, false));
				PatID = newID;
				int scanCnt = 0;
				using (OleDbCommand cmd = new("SELECT * FROM Scans WHERE SysID=?", conn))
				{
					cmd.Parameters.AddWithValue("?", SysID);
					using (var drs = cmd.ExecuteReader())
						do
						{
							// Each pass reads up to chunkSize rows and sends them, and a full pass
							// starts another. For example, 250 rows give batches of 100, 100 and
							// 50, while 200 rows give 100, 100 and a final empty batch. Rows whose
							// scan has no data still count toward the batch but are not sent.
							scanCnt = 0;
							var scans = new List<ScanDto>();
							while (scanCnt < chunkSize && drs.Read())
							{
								Global.Safe(GetType().Name, async () => {
									ScanClass scan = new ScanClass(drs);
									if (scan.Data.Length > 0)
									{
										byte[] data = new byte[scan.Data.Length * 4];
										Buffer.BlockCopy(scan.Data, 0, data, 0, scan.Data.Length * 4);
										scans.Add(new ScanDto(
											Guid.Empty,
											scan.Comment,
											scan.ScanDateTime,
											null,
											null,
											scan.Pre,
											scan.Pat,
											scan.Composite,
											scan.Listing,
											scan.Note,
											scan.ScannedBy,
											Convert.ToBase64String(data),
											scan.SegmentalIndex,
											scan.ScannerSerial,
											scan.UserComment,
											false
										));
									}
									scanCnt++;
								});
							}
							await Global.API.SaveBreaks(PatID, Breaks);
							await Global.API.SaveScans(PatID, scans);
						} while (scanCnt == chunkSize && PatID != Guid.Empty);
				}
			});
		}
		/// <summary>
		/// Creates the patient on the server from a SQL Server DataRow. The middle name, when
		/// present, is appended to the first name, most other fields are blank and Doctor is a
		/// fixed value. It then uploads the patient's thermography rows, joined through ExamPage
		/// and Exam, in batches of chunkSize without breaks.
		/// </summary>
		public PatientClass(DataRow dr, SqlConnection conn)
		{
			Global.Safe(GetType().Name, async () => {
				PatID = Guid.Empty;
				int SysID = (int)dr["PatientID"];
				LName = (string)dr["LastName"];
				FName = (string)dr["FirstName"];
				if((string)dr["MiddleName"]!="")
					FName = FName + " " + (string)dr["MiddleName"];
				UserID = (string)dr["IdNumber"];
				Listing = "";
				Frequency = "";
				Email = "";
				Diagnosis = "";
				Symptoms = "";
				ReevalFreq = 0;
				ReevalDate = DateTime.MinValue;
				Doctor = "MyoVision";
				Tech = "";
				var dto = new PatientDto(Guid.Empty, LName, FName, UserID, Email, Listing, Frequency, Diagnosis, Symptoms, ReevalFreq, DateOnly.FromDateTime(ReevalDate), Doctor, Tech, "", DateTime.MinValue, false);
				Guid newID = await Global.API.AddPatient(dto);
				PatID = newID;
				int scanCnt = 0;
				SqlCommand cmd = new SqlCommand("SELECT * FROM ThermographyData JOIN ExamPage ON ExamPage.ExamPageID=ThermographyData.ExamPageID JOIN Exam ON ExamPage.ExamID=Exam.ExamID WHERE Exam.PatientID=@PatientID", conn);
				cmd.Parameters.AddWithValue("@PatientID", SysID);
				var drs = cmd.ExecuteReader();
				do
				{
					scanCnt = 0;
					var scans = new List<ScanDto>();
					while (scanCnt < chunkSize && drs.Read())
					{
						Global.Safe(GetType().Name, async () =>
						{
							ScanClass scan = new ScanClass(drs);
							if (scan.Data.Length > 0)
							{
								byte[] data = new byte[scan.Data.Length * 4];
								Buffer.BlockCopy(scan.Data, 0, data, 0, scan.Data.Length * 4);
								scans.Add(new ScanDto(
									Guid.Empty,
									scan.Comment,
									scan.ScanDateTime,
									null,
									null,
									scan.Pre,
									scan.Pat,
									scan.Composite,
									scan.Listing,
									scan.Note,
									scan.ScannedBy,
									Convert.ToBase64String(data),
									scan.SegmentalIndex,
									scan.ScannerSerial,
									scan.UserComment,
									false
								));
							}
							scanCnt++;
						});
					}
					await Global.API.SaveScans(PatID, scans);
				} while (scanCnt == chunkSize && PatID != Guid.Empty);
				drs.Close();
			});
		}
		/// <summary>
		/// Rebuilds Scans by insertion into a new list: pat scans come first, newest first, then
		/// the rest, newest first. Each scan is inserted before any with an equal time, so among
		/// ties later list entries end up earlier.
		/// </summary>
		public void ReSortScans()
		{
			Global.Safe(GetType().Name, async () => {
				List<ScanClass> newOrder = new List<ScanClass>();
				for (int p = 0; p < Scans.Count; p++)
				{
					int j = 0;
					if (Scans[p].Pat)
						while (j < newOrder.Count && newOrder[j].Pat && newOrder[j].ScanDateTime > Scans[p].ScanDateTime)
							j++;
					else
					{
						while (j < newOrder.Count && newOrder[j].Pat)
							j++;
						while (j < newOrder.Count && newOrder[j].ScanDateTime > Scans[p].ScanDateTime)
							j++;
					}
					newOrder.Insert(j, Scans[p]);
				}
				Scans = newOrder;
			});
		}

		/// <summary>
		/// Reads a two-byte little-endian length and then one byte per character, mapped straight
		/// to char codes 0 to 255; bytes 05 00 followed by five bytes give a five-character string.
		/// </summary>
		static string ReadString(Stream fs)
		{
			int length = fs.ReadByte() + fs.ReadByte() * 256;
			byte[] lname = new byte[length];
			fs.ReadExactly(lname, 0, length);
			StringBuilder str = new StringBuilder(length);
			for (int i = 0; i < length; i++)
				str.Append((char)lname[i]);
			return str.ToString();
		}

		/// <summary>
		/// Reads eight bytes in the machine's byte order as a DateTime.ToBinary value, which keeps
		/// the DateTimeKind.
		/// </summary>
		static DateTime ReadDateTime(Stream fs)
		{
			byte[] date = new byte[8];
			fs.ReadExactly(date, 0, date.Length);
			return DateTime.FromBinary(BitConverter.ToInt64(date, 0));
		}
		/// <summary>
		/// Four bytes in the machine's byte order; ReadExactly throws if the stream ends early.
		/// </summary>
		static int ReadInt(Stream fs)
		{
			byte[] len = new byte[4];
			fs.ReadExactly(len, 0, len.Length);
			return BitConverter.ToInt32(len, 0);
		}
		static float ReadFloat(Stream fs)
		{
			byte[] len = new byte[4];
			fs.ReadExactly(len, 0, len.Length);
			return BitConverter.ToSingle(len, 0);
		}

		/// <summary>
		/// Reads a fixed-width import file through importAdapter. The header fields are read in
		/// file order, city, state, zip, addresses and phone only to advance the position, and
		/// groups of four padding bytes are skipped. The header holds 20 break slots, of which the
		/// first ok are used and copied to all three lists.
		/// </summary>
		public PatientClass(CImportAdapter importAdapter, string filename)
		{
			importAdapter.Filename = filename;
			Task.Run(async () => await Global.SafeWait(GetType().Name, async () => {
				PatID = Guid.Empty;
				LName = importAdapter.GetString(31);
				FName = importAdapter.GetString(31);
				string city = importAdapter.GetString(31);
				string state = importAdapter.GetString(3);
				string zip = importAdapter.GetString(11);
				string address1 = importAdapter.GetString(51);
				string address2 = importAdapter.GetString(51);
				string phone = importAdapter.GetString(27);
				Listing = importAdapter.GetString(16);
				Frequency = importAdapter.GetString(22);
				UserID = importAdapter.GetString(11);
				Diagnosis = importAdapter.GetString(31);
				Symptoms = importAdapter.GetString(31);
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				ReevalFreq = importAdapter.GetInt();
				ReevalDate = importAdapter.GetDate(10);
				Doctor = importAdapter.GetString(31);
				Tech = importAdapter.GetString(31);
				int ok = importAdapter.GetInt();
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				importAdapter.ReadByte();
				for (int i = 0; i < 20; i++)
				{
					if (i < ok)
					{
						double location = importAdapter.GetDouble();
						for (int j = 0; j < 3; j++)
							Breaks[j].Add((float)location);
					}
					else
						importAdapter.GetDouble();
				}
				// The file is taken as a 600-byte header followed by 1592-byte scan records; a
				// 5376-byte file gives (5376 - 600) / 1592 = 3 scans.
				long scans = (importAdapter.Length - 600) / 1592;
				// The condition "<= scans" runs one more time when scans is an exact multiple of
				// chunkSize, which sends an empty batch. Every call to ImportPatient sends the
				// full patient and its breaks; after the first call it carries the PatID that
				// call returned, so every chunk lands on the same patient.
				for (int chunk = 0; chunk * chunkSize <= scans; chunk++)
				{
					var chunkSend = new List<ScanDto>();
					for (int i = chunk*chunkSize; i < scans && i < (chunk+1)*chunkSize; i++)
					{
						ScanClass scan = new ScanClass(importAdapter);
						if (scan.Data.Length > 0)
						{
							byte[] data = new byte[scan.Data.Length * 4];
							Buffer.BlockCopy(scan.Data, 0, data, 0, scan.Data.Length * 4);
							// NaN fossa and MCT values are sent as null here, while the OleDb and
							// SQL Server paths always send null.
							chunkSend.Add(new ScanDto(
								Guid.Empty,
								scan.Comment,
								scan.ScanDateTime,
								float.IsNaN(scan.Fossa) ? null : scan.Fossa,
								float.IsNaN(scan.MCT) ? null : scan.MCT,
								scan.Pre,
								scan.Pat,
								scan.Composite,
								scan.Listing,
								scan.Note,
								scan.ScannedBy,
								Convert.ToBase64String(data),
								scan.SegmentalIndex,
								scan.ScannerSerial,
								scan.UserComment,
								false
							));
						}
					}
					PatID = Global.API.ImportPatient(new PatientImportDto(
							new PatientDto(PatID, LName, FName, UserID, Email, Listing, Frequency, Diagnosis, Symptoms, ReevalFreq, DateOnly.FromDateTime(ReevalDate), Doctor, Tech, CSSP, LastUpdate, false),
							Breaks,
							chunkSend)).Result;
				}
				// PatID stays empty when ImportPatient fails to return an ID, and the file name is
				// logged.
				if (PatID == Guid.Empty)
					Global.ErrorLog("Error with File " + importAdapter.Filename, true);
			})).GetAwaiter().GetResult();
		}
		/// <summary>
		/// Reads a binary patient stream in fixed field order: eleven length-prefixed strings, a
		/// re-evaluation date and frequency, then three count-prefixed float lists for the breaks,
		/// then a count and that many scans. Ver is passed to ScanClass for each scan. Everything
		/// is sent in one ImportPatient call, and scans with no data are dropped.
		/// </summary>
		public PatientClass(Stream fs, string Ver)
		{
			Task.Run(async () => await Global.SafeWait(GetType().Name, async () => {
				PatID = Guid.Empty;
				LName = ReadString(fs);
				FName = ReadString(fs);
				UserID = ReadString(fs);
				Email = ReadString(fs);
				Listing = ReadString(fs);
				Symptoms = ReadString(fs);
				Diagnosis = ReadString(fs);
				CSSP = ReadString(fs);
				Doctor = ReadString(fs);
				Tech = ReadString(fs);
				Frequency = ReadString(fs);
				ReevalDate = ReadDateTime(fs);
				ReevalFreq = ReadInt(fs);
				for (int i = 0; i < 3; i++)
				{
					int k = ReadInt(fs);
					for (int j = 0; j < k; j++)
						Breaks[i].Add(ReadFloat(fs));
				}
				var scans = new List<ScanDto>();
				{
					int k = ReadInt(fs);
					for (int i = 0; i < k; i++)
					{
						ScanClass scan = new ScanClass(fs, Ver);
						if (scan.Data.Length > 0)
						{
							byte[] data = new byte[scan.Data.Length * 4];
							Buffer.BlockCopy(scan.Data, 0, data, 0, scan.Data.Length * 4);
							scans.Add(new ScanDto(
								Guid.Empty,
								scan.Comment,
								scan.ScanDateTime,
								float.IsNaN(scan.Fossa) ? null : scan.Fossa,
								float.IsNaN(scan.MCT) ? null : scan.MCT,
								scan.Pre,
								scan.Pat,
								scan.Composite,
								scan.Listing,
								scan.Note,
								scan.ScannedBy,
								Convert.ToBase64String(data),
								scan.SegmentalIndex,
								scan.ScannerSerial,
								scan.UserComment,
								false
							));
						}
					}
				}
				PatID = Global.API.ImportPatient(new PatientImportDto(
						new PatientDto(Guid.Empty, LName, FName, UserID, Email, Listing, Frequency, Diagnosis, Symptoms, ReevalFreq, DateOnly.FromDateTime(ReevalDate), Doctor, Tech, CSSP, DateTime.MinValue, false),
						Breaks,
						scans)).Result;
			})).GetAwaiter().GetResult();
		}
	}
}
