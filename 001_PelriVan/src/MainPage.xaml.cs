using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Storage;
using System.Reflection;

namespace PelriVan;

//** LOGIN FLOW (WHAT HAPPENS ONCE THE OPERATOR DECIDES TO LOG IN, REGARDLESS OF ONLINE STATUS) **//
static class LoginFlow
{
    //** How long locally-stored screening credentials keep working without a successful cloud login **//
    public static readonly TimeSpan ScreeningTimeout = TimeSpan.FromDays(14);

    //** BUILDS THE VERSION/COPYRIGHT STRING SHOWN ON THE LOGIN SCREEN **//
    public static string VersionText()
    {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        string copyRight = attributes.Length == 0 ? "" : ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        return AppInfo.Name + " " + $"v{Global.GetVersion()} " + "\r\n " + copyRight;
    }

    //** DOWNLOADS THE LATEST USER DETAILS AND APPLIES THEM **//
    //** TRUE WHEN THE DETAILS WERE APPLIED SUCCESSFULLY **//
    public static async Task<bool> ApplyUserDetailsAsync()
    {
        try
        {
            // Any failure here, including the request itself, is logged and reported as false
            // without changing settings already assigned.
            var details = await Global.API.GetUserAsync(); // no local cache - always fetch the latest from the API
            // A null Id keeps the previous UserID, while every other field is overwritten even
            // when empty.
            if (details.Id != null)
                Global.Settings.UserID = details.Id.Value;
            Global.Settings.Level2 = details.UserLevel;
            Global.Settings.ClinicID = details.Clinic;
            Global.Settings.ClinicRef = details.ClinicRef;
            Global.Settings.UserName = details.Email;
            // Demo access - only the "demo" account is restricted to demo mode
            Global.Demo = string.Equals(details.Email, "demo", StringComparison.CurrentCultureIgnoreCase);
            return true;
        }
        catch (Exception e)
        {
            Global.ErrorLog($"{nameof(LoginFlow)}-{nameof(ApplyUserDetailsAsync)} - {e}", true);
            return false;
        }
    }

    //** TRUE WHEN THERE ARE STORED SCREENING CREDENTIALS STILL WITHIN THE SCREENING EXPIRY **//
    public static bool IsScreeningAvailable()
    {
        bool result = false;
        using (DBHelper.NewScope())
        {
            DBHelper.SQLite.CommandText = "SELECT lastRun, code FROM localDetails";
            DBHelper.SQLite.ExecuteReader();
            // Only the first row of localDetails is considered; an empty table means screening is
            // unavailable.
            if (DBHelper.ReaderSQLite.Read())
            {
                DateTime lastRun = DBHelper.ReaderSQLite.GetDateTime("lastRun");
                // Both checks must pass: the stored code has to match the hash of lastRun, and
                // lastRun must be under 14 days old, e.g. run 13 days ago passes, 15 days fails.
                result = (DBHelper.ReaderSQLite.GetString("code") ?? "") == MainPage.HashTime(lastRun)
                         && DateTime.Now - lastRun < ScreeningTimeout;
            }
            DBHelper.ReaderSQLite.Close();
        }
        return result;
    }

    //** SWITCHES TO SCREENING MODE FROM THE STORED LOCAL CREDENTIALS. FALSE IF NONE ARE FOUND. **//
    public static bool TryEnterScreeningMode()
    {
        bool result = false;
        using (DBHelper.NewScope())
        {
            DBHelper.SQLite.CommandText = "SELECT * FROM localDetails";
            DBHelper.SQLite.ExecuteReader();
            // No expiry or code check happens here, so callers should confirm IsScreeningAvailable
            // first.
            if (DBHelper.ReaderSQLite.Read())
            {
                // Screening is flagged before the fields are read, so a failing read leaves it set
                // with partial settings.
                Global.Screening = true;
                Global.Settings.ClinicID = DBHelper.ReaderSQLite.GetGuid("clinicID");
                Global.Settings.ClinicName = DBHelper.ReaderSQLite.GetString("clinicName");
                Global.Settings.ClinicAddress1 = DBHelper.ReaderSQLite.GetString("address1");
                Global.Settings.ClinicAddress2 = DBHelper.ReaderSQLite.GetString("address2");
                Global.Settings.UserID = DBHelper.ReaderSQLite.GetGuid("userID");
                Global.Settings.DisplayName = DBHelper.ReaderSQLite.GetString("displayName");
                result = true;
            }
            DBHelper.ReaderSQLite.Close();
        }
        return result;
    }
}
