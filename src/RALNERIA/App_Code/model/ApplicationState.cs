namespace RALNERIA.App_Code.model
{
    /// <summary>
    /// Stato dell'applicazione, unico per tutte le finestre
    /// </summary>
    public class ApplicationState
    {
        private static readonly ApplicationState instance = new ApplicationState();

        private ApplicationState() { }

        public static ApplicationState GetInstance()
        {
            return instance;
        }
    }
}
