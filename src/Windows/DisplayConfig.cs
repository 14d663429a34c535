using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// A row of the config grid in the first step of GetConfigWindow.
    /// </summary>
    public class DisplayConfig : BindableBase
    {
        private int _numConfig;
        private bool _isChecked;

        public DisplayConfig(Config config)
        {
            id = config.id;
            name = config.name;
            _numConfig = config.num_config;
            OnShowQueries = new MyICommand(HandleShowQueries);
        }

        public string id { get; private set; }

        public string name { get; private set; }

        /// <summary>
        /// The number of main queries that start on their schedule (counted by SaveConfigWindow).
        /// </summary>
        public int num_config
        {
            get => _numConfig;
            set
            {
                _numConfig = value;
                OnPropertyChanged("num_config");
            }
        }

        /// <summary>
        /// The grid behaves as a single choice: the window unchecks the other rows and sets the
        /// chosen config.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                GetConfigWindow.GConfigWindow.UpdateWhenDisplayConfigCheckChange(id, value);
            }
        }

        public MyICommand OnShowQueries { get; set; }

        /// <summary>
        /// Loads the config's text when not loaded yet, then lists its main queries.
        /// </summary>
        private void HandleShowQueries()
        {
            GetConfigWindow window = GetConfigWindow.GConfigWindow;
            Config config = window.FindConfigById(id);
            window.LoadFullConfig(config, (bool success) =>
            {
                if (success)
                {
                    new ConfigQueryListWindow(config) { Owner = window }.ShowDialog();
                }
            });
        }
    }
}
