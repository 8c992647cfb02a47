using System.Windows;
using System.Windows.Controls;

namespace EldeTix.MeasurementBrowser
{
    /// <summary>
    /// Interaction logic for RawCSVMeasurementViewer.xaml
    /// </summary>
    public partial class RawCSVMeasurementViewer : Window
    {
        /// <summary>
        /// Open the window with standard settings
        /// </summary>
        /// <param name="measurement">Measurement to load</param>
        public RawCSVMeasurementViewer(MeasurementFileEntry measurement)
        {
            InitializeComponent();
            Measurement = measurement;
            // The window binds to itself, so XAML bindings resolve against the Measurement
            // property.
            this.DataContext = this;
        }
        /// <summary>
        /// Stub
        /// </summary>
        public RawCSVMeasurementViewer()
        {
            InitializeComponent();
            // Parameterless constructor for the designer; Measurement stays null.
            this.DataContext = this;
        }
        /// <summary>
        /// Active measurement
        /// </summary>
        public MeasurementFileEntry Measurement { get; private set; }
    }
}
