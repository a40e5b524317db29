/*
 * Modal progress window. The caller does its work in a ContentRendered handler on the window's
 * own thread, calls UpdateStatus for each step (which lets the window redraw and take a click on
 * Cancel), checks ProcessCancelled, and ends with Finish, whose value ShowDialog returns.
 */
namespace Valbevel.RalraVia.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            this.InitializeComponent();
        }

        public string CurrentProcess
        {
            get { return this.ProcessText.Text; }
            set { this.ProcessText.Text = value; }
        }

        public int StepCount
        {
            get { return (int)this.Progress.Maximum; }
            set { this.Progress.Maximum = value; }
        }

        public bool ProcessCancelled { get; private set; }

        public void UpdateStatus(string currentProcess, int step)
        {
            this.CurrentProcess = currentProcess;
            this.Progress.Value = step;
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        public void Finish(bool? result)
        {
            this.DialogResult = result;
            this.Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            this.ProcessCancelled = true;
        }
    }
}
