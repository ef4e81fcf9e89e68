using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Privilix.Setup;

/// <summary>
/// A version of BelviRa already installed on this PC, found through its upgrade code — not through
/// its install folder.
/// </summary>
internal sealed record InstalledProduct(string ProductCode, Version Version, string Location, bool PerMachine);

/// <summary>
/// The Windows Installer's own API: finding installed versions, reading a package's properties and
/// running the installer.
/// </summary>
internal static class Msi
{
    // Windows Installer return codes that this program treats specially.
    public const uint Success = 0;
    public const uint RebootRequired = 3010;
    public const uint UserExit = 1602;
    public const uint Fatal = 1603;
    public const uint AnotherInstall = 1618;
    public const uint NewerInstalled = 1638;

    private const uint MoreData = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint size);

    /// <summary>Every installation that shares this upgrade code, at any version.</summary>
    public static List<InstalledProduct> Find(string upgradeCode)
    {
        var found = new List<InstalledProduct>();
        for (uint index = 0; ; index++)
        {
            // 39 characters: a 38-character braced product code plus the terminating null.
            var code = new StringBuilder(39);
            // Any result but Success ends the loop, whether the list ran out or the call failed;
            // the list may be empty.
            if (MsiEnumRelatedProducts(upgradeCode, 0, index, code) != Success) break;
            var productCode = code.ToString();

            // An unreadable version reads as 0.0, so the entry is still listed and sorts below any
            // real version.
            Version version = Version.TryParse(Info(productCode, "VersionString"), out var parsed) ? parsed : new Version(0, 0);
            found.Add(new InstalledProduct(
                productCode,
                version,
                Info(productCode, "InstallLocation"),
                PerMachine: Info(productCode, "AssignmentType") == "1"));
        }
        return found;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, IntPtr persist, out IntPtr handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(IntPtr db, string query, out IntPtr view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(IntPtr view, IntPtr record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    private static extern uint MsiCreateRecord(uint fields);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(IntPtr record, uint field, string value);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(IntPtr handle);

    [DllImport("msi.dll")]
    internal static extern int MsiSetInternalUI(int level, ref IntPtr window);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    internal static extern InstallUiHandler MsiSetExternalUI(InstallUiHandler handler, uint filter, IntPtr context);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    internal static extern uint MsiInstallProduct(string package, string commandLine);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    internal static extern uint MsiConfigureProductEx(string product, int installLevel, int installState, string commandLine);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    internal static extern uint MsiEnableLog(uint logMode, string logFile, uint attributes);

    internal delegate int InstallUiHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPWStr)] string? message);

    /// <summary>One property of a package's own Property table — ProductName, say.</summary>
    public static string PackageProperty(string msiPath, string name)
    {
        // Every failure below returns "" rather than throwing, so a missing property and an
        // unreadable package look the same.
        if (MsiOpenDatabase(msiPath, IntPtr.Zero, out var database) != Success) return "";
        try
        {
            if (MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property`=?", out var view) != Success)
                return "";
            try
            {
                var parameters = new IntPtr(MsiCreateRecord(1));
                try
                {
                    if (parameters == IntPtr.Zero || MsiRecordSetString(parameters, 1, name) != Success) return "";
                    if (MsiViewExecute(view, parameters) != Success) return "";
                }
                finally { if (parameters != IntPtr.Zero) MsiCloseHandle(parameters); }
                if (MsiViewFetch(view, out var record) != Success) return "";
                try
                {
                    // One attempt only: a value longer than 1023 characters comes back as "".
                    uint size = 1024;
                    var value = new StringBuilder((int)size);
                    return MsiRecordGetString(record, 1, value, ref size) == Success ? value.ToString() : "";
                }
                finally { MsiCloseHandle(record); }
            }
            finally { MsiCloseHandle(view); }
        }
        finally { MsiCloseHandle(database); }
    }

    /// <summary>
    /// Reads a product property, retrying once with the size the API asks for when a value is longer
    /// than the first buffer.
    /// </summary>
    public static string Info(string product, string property)
    {
        uint size = 512;
        var buffer = new StringBuilder((int)size);
        var result = MsiGetProductInfo(product, property, buffer, ref size);
        if (result == MoreData)
        {
            // On MoreData the API sets size to the length without the terminating null, so one
            // more is needed for the retry to fit.
            size += 1;
            buffer = new StringBuilder((int)size);
            result = MsiGetProductInfo(product, property, buffer, ref size);
        }
        return result == Success ? buffer.ToString() : "";
    }
}

/// <summary>
/// Runs the MSI while feeding the window's progress bar from the installer's own numbers.
/// </summary>
internal sealed class MsiRun
{
    /// <summary>
    /// The two levels are OR-ed: no installer dialogs of its own, but elevation prompts still show.
    /// </summary>
    private const int UiLevelNone = 2;
    private const int UiLevelUacOnly = 512;     // and install the rest with no user interface at all
    private const int IdOk = 1;
    private const int IdCancel = 2;
    private const int IdIgnore = 5;

    private Msi.InstallUiHandler? _handler;
    private long _total;
    private long _done;
    private bool _actionData;
    private long _step;
    private bool _forward = true;
    private int _phase;
    private bool _scriptPhase;
    private double _shown;
    private volatile bool _cancel;

    /// <summary>The last error or warning the installer reported.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>Where MSI should keep its own log, so a silent failure leaves something to read.</summary>
    public string LogPath { get; set; } = "";

    public event Action<double, string>? Progress;

    public void Cancel() => _cancel = true;
    public bool Cancelled => _cancel;

    public uint Install(IntPtr window, string package, string commandLine) =>
        Run(window, () => Msi.MsiInstallProduct(package, commandLine));

    public uint Remove(IntPtr window, string productCode) =>
        Run(window, () => Msi.MsiConfigureProductEx(productCode, 0, 2, "REBOOT=ReallySuppress"));

    private uint Run(IntPtr window, Func<uint> action)
    {
        // The dialogs the installer itself raises belong to the same window.
        var parent = window;
        Msi.MsiSetInternalUI(UiLevelNone | UiLevelUacOnly, ref parent);

        // Kept in a field so the delegate stays reachable while msi.dll holds a pointer to it; a
        // delegate held only by native code can be garbage-collected mid-install.
        _handler = Handle;
        const uint filter =
            0x0001 |     // fatal exit
            0x0002 |     // error
            0x0004 |     // warning
            0x0008 |     // user
            0x0010 |     // info
            0x0020 |     // files in use
            0x0100 |     // action start
            0x0200 |     // action data
            0x0400 |     // progress
            0x1000 |     // initialize
            0x2000 |     // terminate
            0x02000000;  // files in use, through the Restart Manager
        var previous = Msi.MsiSetExternalUI(_handler, filter, IntPtr.Zero);

        if (LogPath.Length > 0)
            Msi.MsiEnableLog(0x1FDF, LogPath, 0); // verbose, with properties — overwrite
        try
        {
            return action();
        }
        finally
        {
            // Restores whatever handler was set before, so this instance gets no messages after
            // the action returns, even when it throws.
            Msi.MsiSetExternalUI(previous, 0, IntPtr.Zero);
            if (LogPath.Length > 0)
                Msi.MsiEnableLog(0, null, 0);
        }
    }

    private int Handle(IntPtr context, uint messageType, string? message)
    {
        // The top byte is the message type; the lower bits carry button and icon flags, which must
        // not affect the match.
        switch (messageType & 0xFF000000)
        {
            case 0xA000000: // Progress
                OnProgress(message ?? "");
                break;

            case 0x9000000: // ActionData — each one moves the bar by the announced step, when asked to
                if (_actionData && _total > 0) { _done += _forward ? _step : -_step; Report(null); }
                break;

            case 0x8000000: // ActionStart — which step is running now
                Report(Friendly(message ?? ""));
                break;

            case 0x0000000: // Fatal exit
            case 0x1000000: // Error
                if (!string.IsNullOrWhiteSpace(message)) LastError = message.Trim();
                // 0 leaves the message to the installer's own handling; only the text is kept for
                // LastError.
                return 0;

            // Answering OK or Ignore lets the install go on without asking which programs to
            // close.
            case 0x19000000: return IdOk;    // Files in use, through the Restart Manager
            case 0x5000000: return IdIgnore; // Files in use
        }
        // Cancel takes effect through the answer to the next message of any other type.
        return _cancel ? IdCancel : IdOk;
    }

    /// <summary>
    /// Reads a Progress message: field 1 says what kind it is and field 2 carries its count; on a
    /// reset, field 3 is 0 when counting up and field 4 is 1 while the script is being written.
    /// </summary>
    private void OnProgress(string message)
    {
        // A message reads like "1: 2 2: 25 3: 0 4: 1"; each "n: value" pair becomes one entry, and
        // a field that is absent reads as 0.
        var values = new Dictionary<int, long>();
        foreach (Match field in Fields.Matches(message))
            values[int.Parse(field.Groups[1].Value)] = long.Parse(field.Groups[2].Value);

        long F(int field) => values.TryGetValue(field, out var v) ? v : 0;

        switch (F(1))
        {
            case 0: // reset: a new total, its direction, and whether the script is being written
            {
                _total = F(2);
                _forward = F(3) == 0;
                // Counting backward starts full and moves down: a total of 100 starts with _done
                // at 100.
                _done = _forward ? 0 : _total;
                _scriptPhase = F(4) == 1;
                _phase++;
                // A reset turns ActionData stepping off until a type-1 message asks for it again.
                _actionData = false;
                break;
            }
            case 1: // how far each ActionData message moves the bar, and whether it should
                _step = F(2);
                _actionData = F(3) == 1;
                break;
            case 2: // progress made
                // Ignored while there is no total, so progress before the first reset does not
                // build up.
                if (_total > 0) _done += _forward ? F(2) : -F(2);
                break;
            case 3: // more to do than the total first said
                _total += F(2);
                break;
        }
        Report(null);
    }

    /// <summary>
    /// Moves the bar.
    /// </summary>
    /// <remarks>
    /// Writing the script gets the first 12% and running it the rest.
    /// </remarks>
    private void Report(string? step)
    {
        double value;
        // Also covers a reset whose total is 0, which would otherwise divide by zero.
        if (_total <= 0)
        {
            value = _shown; // no total yet: hold where the bar is
        }
        else
        {
            // Clamped to 0..1 because the counts can overshoot the total or drop below 0.
            double share = Math.Max(0, Math.Min(1.0, (double)_done / _total));
            // For example, 50 of 100 while writing the script shows 0.06; 50 of 100 while running
            // it shows 0.12 + 0.44 = 0.56.
            value = _scriptPhase ? 0.12 * share : 0.12 + 0.88 * share;
        }

        // Capped at 0.995, so the installer's numbers alone never show the bar as full; a later
        // phase starting from 0 cannot pull it back.
        _shown = Math.Max(_shown, Math.Min(0.995, value)); // the bar only moves forward
        Progress?.Invoke(_shown, step ?? "");
    }

    private static readonly Regex Fields = new(@"(\d+):\s+(-?\d+)", RegexOptions.Compiled);

    /// <summary>
    /// An action to something people can read: a plain name for the actions that matter, otherwise
    /// the installer's own description, or "" when it has none.
    /// </summary>
    internal static string Friendly(string actionStart)
    {
        var raw = actionStart;
        // Skips the first colon, inside the time, and finds the ": " after it: in "Action
        // 12:34:56: InstallFiles. Copying new files" that is the one after 56.
        var colon = raw.IndexOf(": ", raw.IndexOf(':') + 1, StringComparison.Ordinal);
        if (raw.StartsWith("Action", StringComparison.Ordinal) && colon > 0) raw = raw.Substring(colon + 2);

        var dot = raw.IndexOf('.');
        // With that text the key is "InstallFiles" and the description "Copying new files."; with
        // no dot the whole text is the key.
        var key = dot > 0 ? raw.Substring(0, dot) : raw;
        var doing = dot > 0 ? raw.Substring(dot + 1).Trim() : "";

        var plain = key switch
        {
            "AppSearch" or "FindRelatedProducts" or "CostInitialize" or "FileCost" or "CostFinalize"
                or "LaunchConditions" or "InstallValidate" => "Checking this PC",
            "RemoveExistingProducts" => "Replacing the previous version",
            "InstallFiles" or "PatchFiles" or "DuplicateFiles" or "MoveFiles" => "Copying files",
            "RemoveFiles" or "RemoveDuplicateFiles" or "RemoveFolders" => "Removing files",
            "RegisterProduct" or "RegisterUser" or "PublishProduct" or "PublishFeatures"
                or "WriteRegistryValues" => "Registering with Windows",
            "UnpublishProduct" or "UnpublishFeatures" or "RemoveRegistryValues" => "Removing its Windows entries",
            "CreateShortcuts" => "Adding shortcuts",
            "RemoveShortcuts" => "Removing shortcuts",
            "StartServices" or "InstallServices" => "Starting its service",
            "StopServices" or "DeleteServices" => "Stopping its service",
            "Rollback" => "Undoing the changes",
            "InstallFinalize" => "Finishing",
            _ => null,
        };

        if (plain is not null) return plain;

        // Any other action shows the installer's own description of it, where there is one.
        return doing.Length > 0 ? char.ToUpperInvariant(doing[0]) + doing.Substring(1).TrimEnd('.') : "";
    }
}
