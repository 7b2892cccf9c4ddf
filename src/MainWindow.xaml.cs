/*
 * A window that hands its buttons to one ChironUI object, which is also its DataContext for
 * bindings, and shows what that object reports: status messages in the status bar, an
 * auto-detected port in the port box and each logged command as a line in the log list. Port names
 * are read once when the window is built, and typed commands are parsed from hex here before they
 * reach ChironUI.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace EasyBLE
{
    public partial class MainWindow : Window
    {
        private ChironUI ChironUI = new ChironUI();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = ChironUI;
            // Read only once, so a port that appears later does not show up in the list.
            PortBox.ItemsSource = SerialPort.GetPortNames();
            ChironUI.updateStatusBar += message => StatusText.Text = message;
            ChironUI.AutoDetectEvent += port => PortBox.Text = port;
            ChironUI.Logger += Logger;
        }

        /// <summary>
        /// Raised on the library's worker threads, so the line is added through the dispatcher.
        /// </summary>
        private void Logger(string prefix, string name, List<string> p, List<string> g, List<string> u)
        {
            // For example, prefix BLE, name Init, p of Maker and Board, and empty g and u give the
            // line "BLE Init Maker Board".
            string line = prefix + " " + name + " " + string.Join(" ", p.Concat(g).Concat(u));
            this.Dispatch(() => LogList.Items.Add(line));
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            ChironUI.Check(PortBox.Items.Cast<string>().ToList());
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            ChironUI.Select(PortBox.Text);
        }

        private void Init_Click(object sender, RoutedEventArgs e)
        {
            ChironUI.Init();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new About { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The command is hex bytes separated by spaces.
        /// </summary>
        private void Execute_Click(object sender, RoutedEventArgs e)
        {
            // For example, "01 0a FF" gives 0x01, 0x0A and 0xFF. A part too large for a byte, such
            // as 1FF, or one with a 0x prefix fails the parse, and then nothing is sent. Empty
            // text sends an empty array.
            string[] parts = CommandBox.Text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            byte[] command = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out command[i]) == false)
                {
                    StatusText.Text = "'" + parts[i] + "' is not a hex byte.";
                    return;
                }
            }
            ChironUI.ExecuteCommand(command);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ChironUI.Close();
        }
    }
}
