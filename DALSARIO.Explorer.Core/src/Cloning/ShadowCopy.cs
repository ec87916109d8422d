/*
 * Creates, checks and deletes Windows volume shadow copies through the WMI class Win32_ShadowCopy.
 * Create invokes the WMI Create method and turns a nonzero return code into a ShadowCopyException
 * with a message from Describe. It then queries the new copy's DeviceObject path by ID. Dispose
 * deletes the copy by that ID. WMI and COM failures are wrapped in IOException during creation and
 * swallowed during the check and the delete.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Windows hat das Anlegen der Schattenkopie mit dem Fehlercode <see cref="Code"/> abgelehnt.
/// </summary>
public sealed class ShadowCopyException(uint code, string message) : IOException(message)
{
    /// <summary>
    /// The raw ReturnValue of the Create call, which Describe turns into text.
    /// </summary>
    public uint Code { get; } = code;
}

/// <summary>
/// Each instance stands for one created copy and deletes it on Dispose.
/// </summary>
public sealed class ShadowCopy : IDisposable
{
    /// <summary>
    /// The local machine's cimv2 namespace, which holds Win32_ShadowCopy.
    /// </summary>
    private const string Scope = @"\\.\root\cimv2";

    private ShadowCopy(string id, string devicePath, string volume)
    {
        Id = id;
        DevicePath = devicePath;
        Volume = volume;
    }

    public string Id { get; }
    public string DevicePath { get; }
    public string Volume { get; }

    public static ShadowCopy Create(string volume)
    {
        try
        {
            using var cls = new ManagementClass(new ManagementScope(Scope),
                new ManagementPath("Win32_ShadowCopy"), null!);
            using var parameters = cls.GetMethodParameters("Create");
            // A missing trailing backslash is appended, so "C:" becomes "C:\".
            parameters["Volume"] = volume.EndsWith('\\') ? volume : volume + '\\';
            parameters["Context"] = "ClientAccessible";
            using var result = cls.InvokeMethod("Create", parameters, null);
            var code = Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
            if (code != 0)
                throw new ShadowCopyException(code, Describe(code));

            // The result gives only the ID, so the DeviceObject path is fetched with a second
            // query.
            var id = (string)result["ShadowID"];
            using var searcher = new ManagementObjectSearcher(Scope,
                $"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID = '{Escape(id)}'");
            var device = searcher.Get().Cast<ManagementBaseObject>()
                .Select(o => o["DeviceObject"] as string).FirstOrDefault(d => d is not null);
            if (device is null)
            {
                // A copy that was created but cannot be located is deleted before the throw, so it
                // does not outlive the failed call.
                Delete(id);
                throw new IOException("Die Schattenkopie wurde angelegt, ist aber nicht auffindbar.");
            }
            return new ShadowCopy(id, device, volume);
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
            // WMI and COM errors reach callers as IOException, with the original as inner
            // exception; the exceptions thrown above are not caught here.
            throw new IOException("Schattenkopie fehlgeschlagen: " + ex.Message, ex);
        }
    }

    /// <summary>Noch vorhanden?</summary>
    public bool StillExists()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope,
                $"SELECT ID FROM Win32_ShadowCopy WHERE ID = '{Escape(Id)}'");
            // A failed query counts as absent.
            return searcher.Get().Count > 0;
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletion errors are swallowed, so Dispose does not throw for WMI or COM failures.
    /// </summary>
    public void Dispose() => Delete(Id);

    private static void Delete(string id)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope,
                $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{Escape(id)}'");
            // Each returned object is disposed right after its Delete.
            foreach (ManagementObject shadow in searcher.Get())
                using (shadow)
                    shadow.Delete();
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
        }
    }

    /// <summary>
    /// Backslashes are doubled and single quotes escaped so the ID can sit inside a quoted WQL
    /// string.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Unknown codes fall back to a generic message that includes the number.
    /// </summary>
    internal static string Describe(uint code) => code switch
    {
        1 => "Zugriff verweigert (Administratorrechte nötig).",
        2 => "Ungültiger Parameter.",
        3 => "Das Volume wurde nicht gefunden.",
        4 => "Dieses Volume unterstützt keine Schattenkopien.",
        5 => "Dieser Kontext wird nicht unterstützt.",
        6 => "Nicht genug Speicherplatz für die Schattenkopie.",
        7 => "Die Höchstzahl an Schattenkopien ist erreicht.",
        8 => "Gerade läuft schon eine Schattenkopie.",
        9 => "Ein Schattenkopie-Anbieter hat einen Fehler gemeldet.",
        10 => "Ein Schattenkopie-Anbieter hat sich nicht gemeldet.",
        11 => "Der Schattenkopie-Dienst (VSS) ist nicht erreichbar.",
        12 => "Ein Programm hat das Einfrieren verhindert (VSS-Writer).",
        _ => $"Windows meldet Fehler {code}.",
    };
}
