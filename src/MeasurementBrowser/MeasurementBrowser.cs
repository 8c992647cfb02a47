/*
 * Tracks one meter's user-data storage and the chosen measurement category, and exposes status
 * text and availability flags to bindings through PropertyChanged. The constructor and every
 * selection change start CheckStorage on a background task. CheckStorage polls until the user-data
 * directory exists, enabling mass storage and rescanning between attempts, then publishes a
 * connection message. Selecting a list clears the previous one and scans the new one.
 * RescanMeasurementList runs the same storage check synchronously before rescanning the selected
 * list's directory. Flags such as ExcelSheetsAvailable combine selection and mount state, so both
 * paths raise notifications for them.
 */
using System.ComponentModel;
using System.Linq;
using EldeTix.Properties;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace EldeTix.MeasurementBrowser
{
    public class MeasurementBrowser : INotifyPropertyChanged
    {
        private MeasurementFileList _selectedMeasurementList;

        public MeterEntry Meter { get; private set; }
        /// <summary>
        /// An empty string stands for no meter, and UserDataMounted then reports false without
        /// probing any directory.
        /// </summary>
        public string UserData => Meter != null ? Meter.UserDataBasePath : "";

        public bool UserDataMounted =>
            !UserData.Equals("") && MeterFileWrapper.DirectoryExists(UserData);

        public bool ExcelSheetsAvailable => 
            SelectedMeasurementList != null && 
            SelectedMeasurementList.ExcelSheetsAvailable && UserDataMounted;

        public FileWrapper MeterFileWrapper { get; private set; }

        public List<MeasurementFileList> MeasurementLists
        {
            get
            {
                // Each get builds fresh MeasurementFileList objects, passing the tuple's two
                // strings and false, so instances are not shared between calls.
                return new List<(string, string)>
                {
                    ( "STIPA", "STIPA" ),
                    ( "FULLSTI", "FULLSTI" ),
                    ( "SPLM", "Speech level" ),
                    ( "SPL", "SPL" ),
                    ( "LAEQ", "LEQ logging" ),
                    ( "RTA", "RTA" ),
                    ( "FFT", "FFT" ),
                    ( "PERCENT", "Percentiles" ),
                    ( "RTALOG", "RTA logging" ),
                    ( "RT60", "RT60" ),
                    ( "NOISECUR", "Noise curves" ),
                    ( "BUILDING", "Insulation" ),
                    ( "IMPACT", "Impact noise" ),
                    ( "SCOPE", "Oscilloscope" ),
                    ( "EFFT", "Electric-in FFT" ),
                    ( "ERTA", "Electric-in RTA" ),
                    ( "ACV", "AC volts" ),
                    ( "FREQMEAS", "Frequency measurement" ),
                    ( "THDN", "THD+N" ),
                    ( "CALIBR", "Calibration" ),
                    ( "DIN15095", "DIN15095-5" ),
                    ( "ENVNSFTY", "Environment & Safety" ),
                }.Select((name) => new MeasurementFileList(this, name.Item1, name.Item2, false)).ToList();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ConnectionStatusText
        {
            get { return _connectionStatusText; }
            set 
            { 
                // Notification is raised only when the text actually differs from the stored
                // value.
                if( !value.Equals( _connectionStatusText))
                {
                    _connectionStatusText = value;
                    UpdateProperty( "ConnectionStatusText" );
                }
            }
        }
        private string _connectionStatusText = "";

        public MeasurementFileList SelectedMeasurementList
        {
            get
            {
                return _selectedMeasurementList;
            }
            set
            {
                // The storage check is started without waiting, so it runs alongside the list swap
                // and scan below.
                Task task = new Task( () => CheckStorage() );
                task.Start();

                if (_selectedMeasurementList != null)
                {
                    // The outgoing list is cleared before it is replaced.
                    _selectedMeasurementList.ClearList();
                }

                _selectedMeasurementList = value;
                // A null value is accepted and simply leaves nothing selected and nothing scanned.
                _selectedMeasurementList?.ScanMeasurements();

                UpdateProperty("SelectedMeasurementList" );
                UpdateProperty("AnyMeasurementSelected" );
                UpdateProperty("ExcelSheetsAvailable");
            }
        }

        public bool AnyMeasurementSelected => SelectedMeasurementList != null
            && SelectedMeasurementList.AnyMeasurementSelected;

        /// <summary>
        /// Holds the last published mount state, so the extra notifications in CheckStorage fire
        /// only on transitions.
        /// </summary>
        private bool LastMounted = false;

        public void CheckStorage()
        {
            bool mounted = false;

            // Up to 20 attempts, each followed by a 500 ms sleep unless mounted. The dot count
            // cycles through i % 4, so i = 5 shows one dot.
            for( int i = 0; i< 20; i++)
            {
                ConnectionStatusText = "Connecting" + new string('.', i % 4 );

                if ( ! UserDataMounted )
                {
                    // Each failed attempt re-enables mass storage and searches for drives again
                    // before rescanning the user-data path.
                    if( Meter.HasMassStorage )
                    {
                        Meter.EnableMassStorage(true);
                        Meter.FindDrives();
                    }

                    MeterFileWrapper.RescanDirectory(UserData);
                }

                mounted = UserDataMounted;
                if (mounted) break;

                Thread.Sleep(500);
            }

            if (mounted)
            {
                ConnectionStatusText = "Connected to " + Meter.Name + " with " + Meter.ConnectionTypeName;
            }
            else
            {
                ConnectionStatusText = "Unable to connect to " + Meter.Name + " with " + Meter.ConnectionTypeName;
            }

            // The status setter already notifies on text changes, and this block additionally
            // refreshes the mount-dependent flags when the mount state flips.
            if (mounted != LastMounted)
            {
                LastMounted = mounted;
                UpdateProperty("UserDataMounted");
                UpdateProperty("ConnectionStatusText");
                UpdateProperty( "ExcelSheetsAvailable");
            }
        }

        public void RescanMeasurementList()
        {
            CheckStorage();

            // Read once, as the selection may change while this runs on a background task.
            MeasurementFileList selectedList = SelectedMeasurementList;
            if (selectedList != null)
            {
                // The directory is rescanned with a trailing slash appended to the list's path
                // before the list re-reads its measurements.
                MeterFileWrapper.RescanDirectory( selectedList.MeasurementPath + "/");
                selectedList.ScanMeasurements();
            }
            UpdateProperty("SelectedMeasurementList");
            UpdateProperty("AnyMeasurementSelected");
            UpdateProperty("ExcelSheetsAvailable");
        }

        public MeasurementBrowser( MeterEntry meter )
        {
            Meter = meter;
            MeterFileWrapper = meter.FileWrapper;
            ConnectionStatusText = "Connecting...";
            Task task = new Task(() => CheckStorage());
            task.Start();
        }
       
        private void UpdateProperty(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this,
                                new PropertyChangedEventArgs(propertyName));
        }

    }
}
