using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Java i Oracle Java Access Bridge dla Windows — silnika automatyzacji Oracle EBS.
/// Agent nie dostarcza własnej wersji Javy: odszukuje zainstalowaną, ustawia
/// <c>EBS_JAVA_HOME</c> i włącza most dostępności (plik <c>lib\accessibility.properties</c>
/// w wybranym JRE oraz wpisy w <c>exception.sites</c>).
/// </summary>
public static class JavaSetup
{
    /// <summary>Zmienna środowiskowa agenta; najwyższy priorytet w wykrywaniu Javy (<see cref="EbsJavaHomeResolver"/>).</summary>
    public const string JavaHomeVariable = "EBS_JAVA_HOME";

    /// <summary>Domyślny katalog Javy na maszynie robota.</summary>
    public const string RobotDefaultHome = @"C:\Program Files\Java\jre1.8.0_111";

    /// <summary>Plik DLL mostu dostępności Oracle Java (jego obecność odróżnia JRE od JDK).</summary>
    private const string AccessBridgeDll = @"bin\WindowsAccessBridge-64.dll";

    /// <summary>Wpis włączający most; plik dodajemy wyłącznie z tą pierwszą linią.</summary>
    private const string AccessBridgeLine = "assistive_technologies=com.sun.java.accessibility.AccessBridge";

    /// <summary>Główna lista zaufania Java wskazywana przez deployment.config.</summary>
    public static string DeploymentDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sun", "Java", "Deployment");

    private static string ExceptionSitesPath => Path.Combine(DeploymentDir, "exception.sites");

    // ---------------------------------------------------------------- Java ---

    /// <summary>Zainstalowane Javy z <c>C:\Program Files\Java</c>, najpierw z mostem dostępności i najnowsze.</summary>
    public static List<JavaInstall> FindInstalls()
    {
        string javaRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java");
        if (!Directory.Exists(javaRoot))
        {
            // With no Java folder, the result is an empty list rather than an exception.
            return new List<JavaInstall>();
        }

        return Directory.GetDirectories(javaRoot)
            .Where(dir => File.Exists(Path.Combine(dir, "bin", "java.exe")))
            .Select(dir => new JavaInstall(dir, File.Exists(Path.Combine(dir, AccessBridgeDll))))
            .OrderByDescending(java => java.HasAccessBridge)
            // Numbers compare by value (update 111 is newer than update 91).
            .ThenByDescending(java => Regex.Replace(java.Name, @"\d+", number => number.Value.PadLeft(10, '0')), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Java ustawiona jawnie w <c>EBS_JAVA_HOME</c> lub <c>null</c>, gdy zmiennej brak.</summary>
    public static string? ConfiguredHome =>
        Environment.GetEnvironmentVariable(JavaHomeVariable, EnvironmentVariableTarget.Machine);

    /// <summary>Katalog faktycznie używany przez agenta: jawna konfiguracja albo robotowy default.</summary>
    public static string EffectiveHome =>
        string.IsNullOrWhiteSpace(ConfiguredHome) ? RobotDefaultHome : ConfiguredHome;

    /// <summary>Czy katalog zawiera most dostępności Oracle Java (odróżnia JRE od JDK).</summary>
    public static bool HasAccessBridge(string home) => File.Exists(Path.Combine(home, AccessBridgeDll));

    /// <summary>Natychmiast ustawia <c>EBS_JAVA_HOME</c> na maszynie (HKLM) — Java jest potrzebna od razu.</summary>
    public static void SetJavaHome(string home) =>
        Environment.SetEnvironmentVariable(JavaHomeVariable, home, EnvironmentVariableTarget.Machine);

    // ---------------------------------------------------------- Access Bridge ---

    /// <summary>Czy wybrane Java ma włączony most dostępności w <c>lib\accessibility.properties</c>.</summary>
    public static bool IsAccessBridgeEnabled(string home)
    {
        string file = Path.Combine(home, "lib", "accessibility.properties");
        // Only an exact match after trimming counts. A commented line, or spaces around '=', reads
        // as not enabled.
        return File.Exists(file) && File.ReadAllLines(file).Any(line => line.Trim() == AccessBridgeLine);
    }

    /// <summary>
    /// Dopisuje most dostępności do <c>lib\accessibility.properties</c> wybranego Javy.
    /// Tworzy plik, gdy go brak; kończy bez zmian, gdy most jest już włączony.
    /// </summary>
    public static void EnableAccessBridge(string home)
    {
        string file = Path.Combine(home, "lib", "accessibility.properties");
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        // Uses the same exact-match test as IsAccessBridgeEnabled, so a second call appends
        // nothing.
        if (lines.Any(line => line.Trim() == AccessBridgeLine))
        {
            return;
        }

        lines.Add("# Evvador Agent: Java Access Bridge dla automatyzacji Oracle EBS");
        lines.Add(AccessBridgeLine);
        // UTF-8 without a BOM, so the first line keeps no hidden bytes in front of its key.
        File.WriteAllLines(file, lines, new UTF8Encoding(false));
    }

    // --------------------------------------------------------- exception.sites ---

    /// <summary>URL-e z pliku <c>exception.sites</c>, puste gdy plik nie istnieje.</summary>
    public static List<string> ReadExceptionSites()
    {
        // The list counts only when deployment.config and the exception.sites key in
        // deployment.properties are both present, so a lone exception.sites file reads as empty.
        if (!IsSystemSiteListConfigured() || !File.Exists(ExceptionSitesPath))
        {
            return new List<string>();
        }

        return File.ReadAllLines(ExceptionSitesPath)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToList();
    }

    public static bool IsSystemSiteListConfigured()
    {
        string propertiesFile = Path.Combine(DeploymentDir, "deployment.properties");
        return File.Exists(Path.Combine(DeploymentDir, "deployment.config"))
            && File.Exists(propertiesFile)
            && File.ReadAllLines(propertiesFile).Any(l =>
                l.StartsWith("deployment.user.security.exception.sites=", StringComparison.Ordinal));
    }

    /// <summary>
    /// Zapisuje listę wyjątków jako systemowy <c>exception.sites</c> i wskazuje go
    /// Javie bezpośrednio przez <c>deployment.config</c>, żeby nie zależeć wyłącznie od
    /// wpisu jednego <c>Deployment\cache\link.properties</c>.
    /// </summary>
    public static void SaveExceptionSites(IEnumerable<string> sites)
    {
        // The directory must exist before any of the three files below is written.
        Directory.CreateDirectory(DeploymentDir);

        string configFile = Path.Combine(DeploymentDir, "deployment.config");
        // Combined with the file\: prefix this gives
        // file\:C\:/Windows/Sun/Java/Deployment/deployment.properties.
        string propertiesLine = "deployment.system.config=file\\:" + JavaPath(
            Path.Combine(DeploymentDir, "deployment.properties"));
        WriteProperty(configFile, "deployment.system.config=", propertiesLine);

        string propertiesFile = Path.Combine(DeploymentDir, "deployment.properties");
        // The prefix ends with '=', so it never matches the .locked line written next, and the two
        // keys never overwrite each other.
        WriteProperty(propertiesFile,
            "deployment.user.security.exception.sites=",
            "deployment.user.security.exception.sites=" + JavaPath(ExceptionSitesPath));
        // Written as a bare key with no value; a repeated save finds it by prefix and does not add
        // a second copy.
        WriteProperty(propertiesFile, "deployment.user.security.exception.sites.locked",
            "deployment.user.security.exception.sites.locked");

        // Sites are trimmed, blanks are dropped and duplicates are removed ignoring case, keeping
        // the first spelling. An empty input writes an empty file.
        IEnumerable<string> clean = sites
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Written last, after both property files point Java at this path.
        File.WriteAllLines(ExceptionSitesPath, clean, new UTF8Encoding(false));
    }

    /// <summary>
    /// Pusty wynik oznacza poprawny adres. Wyjątek listy to katalog wielu witryn,
    /// więc sprawdzamy wyłącznie format adresu, a nie faktyczną osiągalność.
    /// </summary>
    public static string? ValidateSite(string site)
    {
        if (!Uri.TryCreate(site, UriKind.Absolute, out Uri? uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
        {
            return $"„{site}” nie jest adresem http(s), np. https://ebs.przyklad.example";
        }

        return null;
    }

    /// <summary>
    /// Uruchamia instalator wskazany przez operatora. Agent nie dostarcza własnej
    /// wersji Javy ani nie narzuca katalogu instalacji. Instalator dostaje
    /// cichy przełącznik <c>/s</c>.
    /// </summary>
    public static int InstallFromFile(string installerPath)
    {
        var startInfo = new ProcessStartInfo(installerPath, "/s")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Nie udało się uruchomić {installerPath}");
        // Blocks until the installer exits. The caller gets its raw exit code, and no code is read
        // as success or failure here.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Java property files treat ':' as a separator, so colons are escaped and backslashes become
    /// slashes, e.g. C:\Windows\Sun\Java\Deployment becomes C\:/Windows/Sun/Java/Deployment.
    /// </summary>
    private static string JavaPath(string path) => path.Replace('\\', '/').Replace(":", "\\:");

    /// <summary>Podmienia pierwszy wiersz zaczynający się od <paramref name="keyPrefix"/> albo dopisuje nowy.</summary>
    private static void WriteProperty(string file, string keyPrefix, string line)
    {
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        int index = lines.FindIndex(l => l.StartsWith(keyPrefix, StringComparison.Ordinal));
        if (index >= 0)
        {
            lines[index] = line;
        }
        else
        {
            lines.Add(line);
        }

        // ASCII encoding writes any character outside ASCII as '?', so these files hold only
        // ASCII.
        File.WriteAllLines(file, lines, Encoding.ASCII);
    }
}
