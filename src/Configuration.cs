using System;

/// <summary>
/// Classe di configurazione dell'Applicazione
/// </summary>
public static class Configuration
{
    /// <summary>
    /// Vendor id dell'RALNERIA32
    /// </summary>
    public const int VID = 0x15AA;

    /// <summary>
    /// Product id dell'RALNERIA32
    /// </summary>
    public const int PID = 0x701C;

    /// <summary>
    /// Percorso della manuale Help
    /// </summary>
    public static string PathHelp
    {
        // The paths below append to BaseDirectory without adding a separator, so they rely on it
        // ending in one.
        get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    /// <summary>
    /// Percorso del file delle impostazioni dell'applicazione
    /// </summary>
    public static string PathSettings
    {
        get { return AppDomain.CurrentDomain.BaseDirectory + "file\\impostazioni.xml"; }
    }

    /// <summary>
    /// Percorso sorgente deai file di registrazione 
    /// </summary>
    public static string PathMeasurements
    {
        // Unlike PathTemporaryFile this has no trailing separator, so callers must add one before
        // a file name.
        get { return AppDomain.CurrentDomain.BaseDirectory + "file\\registrazioni"; }
    }

    /// <summary>
    /// Percorso del file temporaneo delle registrazioni
    /// </summary>
    public static string PathTemporaryFile
    {
        get { return AppDomain.CurrentDomain.BaseDirectory + "file\\temp\\"; }
    }

    /// <summary>
    /// Percorso del file di log per registrare gli errori 
    /// </summary>
    public static string PathLog
    {
        get { return AppDomain.CurrentDomain.BaseDirectory + "file\\log.txt"; }
    }
}
