namespace AlsaLia {    
    public partial class App : Microsoft.Maui.Controls.Application{
        /// <summary>
        /// Globals.tcpServer is created here, before any lifecycle callback, because OnSleep and
        /// OnResume call Stop and Start on it without a null check.
        /// </summary>
        public App(){
            InitializeComponent();
            // With Maui the pages are created from App and keeped alive
            Resources = DarkTheme.getResources(); 
            Globals.tcpServer = new TcpServer();
            MainPage = new TabbedPage1();
        }

        protected override void OnStart(){ base.OnStart(); }
        
        protected override void OnSleep(){ 
            Globals.tcpServer.Stop();
            Globals.tabbedPage1?.saveState(); // Save state before app sleep
            base.OnSleep();
        }

        protected override void OnResume(){
            Globals.tcpServer.Start();
            Globals.tabbedPage1?.restoreState(); // Restore state if the App is resuming
            // This is fire-and-forget, and it runs only when a connection string was read.
            // WakeUpAsync swallows its own exceptions, so nothing is left unobserved.
            if(Globals.config?.connectionToSqlServer != null) _= System.Threading.Tasks.Task.Run(DataSqlHelper.WakeUpAsync);
            base.OnResume();
        }
    }
}
