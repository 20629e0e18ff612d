using System.IO;
using System.Windows;

namespace RALNERIA
{
    /// <summary>
    /// App.xaml: avvio dell'applicazione
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Cartelle per impostazioni, log, registrazioni scaricate e file temporanei
            Directory.CreateDirectory(Configuration.PathMeasurements);
            Directory.CreateDirectory(Configuration.PathTemporaryFile);
            base.OnStartup(e);
        }
    }
}
