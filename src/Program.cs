/*
 * Downloads a PowerShell script to a temp file and checks its Authenticode signer thumbprint
 * against an allow list inside a generated PowerShell command, running the script only if that
 * check passes. It returns PowerShell's exit code. Switches choose no-pause mode (/y), a dry run
 * forwarded as -Nanecisto, and another script address (/url=). The temp file is deleted in
 * finally, after which the window waits for Enter unless /y was given or input is redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

/// <summary>
/// Spoustec instalace vzdalene podpory.
///
/// Stahne skript rd_kabel1.ps1, v PowerShellu overi jeho Authenticode podpis
/// proti povolenym otiskum certifikatu a teprve potom skript spusti.
/// Prepinac /y vypne cekani na Enter, /Nanecisto spusti skript nanecisto,
/// /url=... urci jinou adresu skriptu.
/// </summary>
class Program
{
    /// <summary>
    /// Comma-separated list; the PowerShell side uppercases, splits on commas and trims each entry,
    /// so case and spaces around commas do not matter.
    /// </summary>
    const string POVOLENE_OTISKY = "456BF47C9FAFE25B0E5EFCE100AB077D3E82DE35";
    const string ZAKLAD_URL = "https://podpora.example/";
    const string SKRIPT = "rd_kabel1.ps1";
    const string NAZEV = "Vzdalena podpora Mitevik - instalace";
    const bool POTVRZENI = false;

    static int Main(string[] args)
    {
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        Console.Title = NAZEV;
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

        bool quiet = args.Any(a => a.Equals("/y", StringComparison.OrdinalIgnoreCase));
        // TrimStart drops any leading dashes or slashes, so "/Nanecisto", "-nanecisto" and
        // "--Nanecisto" all match.
        bool nanecisto = args.Any(a => a.TrimStart('-', '/')
                                        .Equals("Nanecisto", StringComparison.OrdinalIgnoreCase));
        string url = ZAKLAD_URL + SKRIPT;
        // When several /url= arguments are given, the last one wins; Substring(5) keeps everything
        // after the five-character prefix.
        foreach (string a in args)
            if (a.StartsWith("/url=", StringComparison.OrdinalIgnoreCase))
                url = a.Substring(5);

        bool pause = !quiet && !Console.IsInputRedirected;

        Console.WriteLine(NAZEV);
        Console.WriteLine(new string('=', NAZEV.Length));
        Console.WriteLine();
        if (nanecisto)
            Console.WriteLine("Rezim NANECISTO - nic se nesmaze, jen se vypise, co by se smazalo.");

        // The process id in the name keeps concurrent runs from writing to the same temp file.
        string tmp = Path.Combine(Path.GetTempPath(),
            "mitevik_" + Process.GetCurrentProcess().Id + "_" + SKRIPT);

        try
        {
            Console.WriteLine("Stahuji skript...");
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "mitevik-spoustec/2.0";
                wc.DownloadFile(url, tmp);
            }

            // podpis skriptu se overi v PowerShellu pred jeho spustenim
            string overeni =
                "$ErrorActionPreference = 'Stop'\n" +
                "$f = '" + tmp.Replace("'", "''") + "'\n" +
                "$s = Get-AuthenticodeSignature -LiteralPath $f\n" +
                "if ($s.Status -notin 'Valid','UnknownError','NotTrusted' -or -not $s.SignerCertificate) {\n" +
                "  Write-Host \"[!] Skript neni platne podepsany (stav: $($s.Status)) - spusteni odmitnuto.\" -ForegroundColor Red\n" +
                "  exit 90\n" +
                "}\n" +
                "$povolene = '" + POVOLENE_OTISKY + "'.ToUpper().Split(',') | ForEach-Object { $_.Trim() }\n" +
                "if ($povolene -notcontains $s.SignerCertificate.Thumbprint.ToUpper()) {\n" +
                "  Write-Host \"[!] Skript podepsal nekdo jiny ($($s.SignerCertificate.Subject)) - spusteni odmitnuto.\" -ForegroundColor Red\n" +
                "  exit 91\n" +
                "}\n" +
                "Write-Host \"[OK] Podpis overen: $($s.SignerCertificate.Subject)\" -ForegroundColor Green\n" +
                "& $f" + (nanecisto ? " -Nanecisto" : "") + "\n" +
                "exit $LASTEXITCODE\n";
            // Single quotes in the path are doubled so it stays a valid PowerShell literal. The
            // check exits 90 for a status outside the accepted set or a missing signer
            // certificate, and 91 for a thumbprint not on the list; otherwise it runs the file and
            // passes on its $LASTEXITCODE. -EncodedCommand expects Base64 of UTF-16LE, which is
            // what Encoding.Unicode produces.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(overeni));

            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64;
            // Sysnative reaches the 64-bit PowerShell instead.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32"),
                "WindowsPowerShell\\v1.0\\powershell.exe");
            var psi = new ProcessStartInfo(powershell,
                "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64);
            // Must be false for the EnvironmentVariables change below to reach the child process.
            psi.UseShellExecute = false;
            // The child does not inherit this process's module search path.
            psi.EnvironmentVariables.Remove("PSModulePath");
            int rc;
            using (var p = Process.Start(psi)) { p.WaitForExit(); rc = p.ExitCode; }

            // Only these two codes come from the embedded check; any other value comes from the
            // script itself or from PowerShell.
            if (rc==90 || rc==91)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("Z bezpecnostnich duvodu nebylo nic spusteno. Kontaktujte technickou podporu.");
                Console.ResetColor();
            }

            return rc;
        }
        catch (Exception e)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("CHYBA: " + e.Message);
            Console.WriteLine("Zkontrolujte pripojeni k internetu a dostupnost " + url);
            Console.ResetColor();
            // Every exception, including a failed download, ends as exit code 1.
            return 1;
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot replace the return value already
            // chosen; finally runs after both returns.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            Pause(pause);
        }
    }

    static void Pause(bool pause)
    {
        if (!pause) return;
        Console.WriteLine();
        Console.Write("Stisknete Enter pro zavreni...");
        Console.ReadLine();
    }
}
