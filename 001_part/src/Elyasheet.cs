/*
 * Stores one current page and a rolling set of backups in a SQLite file, calling the system
 * winsqlite3 library directly, and exposes them to the web interface through a COM-visible bridge.
 * Vault opens the database and creates its table when constructed. Every stored text is UTF-8,
 * gzip-compressed, protected with DPAPI for the current user and then Base64-encoded, so only that
 * Windows account can read it back. Row id 0 holds the current page, and higher ids are backups.
 * Bridge forwards page calls to the window's Store and queues the print and mini-view actions with
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Vault : IDisposable
{
    private IntPtr db;
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_open16", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open16(string path, out IntPtr handle);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_exec", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_exec(IntPtr db, byte[] sql, Callback callback, IntPtr arg, out IntPtr error);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_free", CallingConvention = CallingConvention.Cdecl)] private static extern void sqlite3_free(IntPtr memory);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close(IntPtr db);
    /// <summary>
    /// Matches sqlite3_exec's per-row callback, where values points to an array of column string
    /// pointers. Returning nonzero would abort the query.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Callback(IntPtr context, int count, IntPtr values, IntPtr names);

    public Vault(string root)
    {
        Directory.CreateDirectory(root);
        if (sqlite3_open16(Path.Combine(root, "Daftar.sqlite"), out db) != 0) throw new IOException("تعذّر فتح قاعدة بيانات دفتر");
        // busy_timeout waits up to 5000 ms for a locked file instead of failing at once.
        Run("PRAGMA busy_timeout=5000; PRAGMA synchronous=FULL; CREATE TABLE IF NOT EXISTS records (id INTEGER PRIMARY KEY, stamp INTEGER NOT NULL, label TEXT, payload TEXT NOT NULL);");
    }
    private void Run(string sql, Callback callback = null)
    {
        // sqlite3_exec reads a null-terminated UTF-8 string, so the terminator is appended. One
        // call can run several statements.
        IntPtr e; int n = sqlite3_exec(db, Encoding.UTF8.GetBytes(sql + "\0"), callback, IntPtr.Zero, out e);
        // The error text is allocated by SQLite and must be freed with sqlite3_free.
        if (e != IntPtr.Zero) sqlite3_free(e);
        if (n != 0) throw new IOException("SQLite " + n);
    }
    private static string Encode(string content)
    {
        byte[] raw = Encoding.UTF8.GetBytes(content);
        using (MemoryStream zip = new MemoryStream())
        {
            // leaveOpen is true so that disposing the gzip stream writes its trailer while zip
            // stays readable for ToArray.
            using (GZipStream c = new GZipStream(zip, CompressionMode.Compress, true)) c.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(ProtectedData.Protect(zip.ToArray(), null, DataProtectionScope.CurrentUser));
        }
    }
    private static string Decode(string content)
    {
        byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(content), null, DataProtectionScope.CurrentUser);
        using (GZipStream z = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress)) using (StreamReader r = new StreamReader(z, Encoding.UTF8)) return r.ReadToEnd();
    }
    /// <summary>
    /// Reads the index-th column pointer. Stamps are digits and payloads are Base64, so ANSI
    /// decoding is enough.
    /// </summary>
    private static string Column(IntPtr values, int index) { return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(values, IntPtr.Size * index)); }
    public string Load()
    {
        string output = null;
        Run("SELECT payload FROM records WHERE id=0;", delegate(IntPtr ctx, int n, IntPtr values, IntPtr names) { output = Column(values, 0); return 0; });
        // If no row with id 0 exists yet, the callback never runs and an empty page is returned.
        return output == null ? "" : Decode(output);
    }
    /// <summary>
    /// Base64 text contains no quote characters, so it can sit inside the SQL literal. Each save
    /// overwrites row 0.
    /// </summary>
    public void Save(string data) { Run("INSERT OR REPLACE INTO records(id,stamp,payload) VALUES(0,0,'" + Encode(data) + "');"); }
    public void Backup(string reason, string data)
    {
        // Milliseconds since the Unix epoch in UTC, the number the page receives as time.
        long stamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        // id 0 sorts last, so once ten backups exist, the ten highest ids are all backups. With
        // backup ids 1 to 11, only id 1 is deleted.
        Run("INSERT INTO records(stamp,label,payload) VALUES(" + stamp + ",'" + Encode(reason) + "','" + Encode(data) + "'); DELETE FROM records WHERE id>0 AND id NOT IN (SELECT id FROM records ORDER BY id DESC LIMIT 10);");
    }
    public string Backups()
    {
        List<string[]> rows = new List<string[]>();
        // Newest first. Decoding waits until the query has finished.
        Run("SELECT stamp,label,payload FROM records WHERE id>0 ORDER BY id DESC;", delegate(IntPtr ctx, int n, IntPtr values, IntPtr names)
        {
            rows.Add(new[] { Column(values, 0), Column(values, 1), Column(values, 2) });
            return 0;
        });
        List<object> output = new List<object>();
        foreach (string[] row in rows) output.Add(new { time = long.Parse(row[0]), reason = Decode(row[1]), content = Decode(row[2]) });
        // The default length limit would reject large page content.
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(output);
    }
    public void Dispose() { if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; } }
}

/// <summary>
/// AutoDual exposes the public methods to COM callers such as script host objects.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
public sealed class Bridge
{
    private readonly DesktopApp app;
    internal Bridge(DesktopApp window) { app = window; }
    public string Load() { return app.Store.Load(); }
    public void Save(string data) { app.Store.Save(data); }
    public string Backups() { return app.Store.Backups(); }
    public void Backup(string reason, string data) { app.Store.Backup(reason, data); }
    public void Status(string time, bool tray, bool running, bool reviewing, string reminder) { app.UpdateClock(time, tray, running, reviewing, reminder); }
    public void Alert(string message) { app.Alert(message); }
    /// <summary>
    /// Queued onto the window's message loop, so the script call returns without waiting.
    /// </summary>
    public void Mini() { app.BeginInvoke(new Action(app.ToggleMini)); }
    public void Print() { app.BeginInvoke(new Action(app.PrintPage)); }
    public void Startup(bool enable)
    {
        // The per-user Run key. The path is quoted so spaces survive, and DeleteValue with false
        // ignores a missing value.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            if (enable) key.SetValue("Daftar", "\"" + Application.ExecutablePath + "\""); else key.DeleteValue("Daftar", false);
    }
}
