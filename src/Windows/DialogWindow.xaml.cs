/*
 * Hosts any UserControl as a modal dialog and reports whether it ended through the content's yes
 * action. Once the content has loaded, an IDialogContent data context gets close and yes callbacks
 * that set the result and close the window, and an ICaptureWindowEvent data context receives the
 * window's key presses. Each ShowCustomDialog overload sets the size, blocks in ShowDialog and
 * returns the result. Closing any other way may first ask for confirmation.
 */
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Styles;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary>
        /// Stays false unless OnYesClick runs, so the title-bar close or the close callback both
        /// yield false.
        /// </summary>
        private bool _dialogResult = false;

        public UserControl DialogContent { get; set; }

        public DialogWindow(UserControl dialogContent, string dialogTitle)
        {
            InitializeComponent();
            this.Title = dialogTitle;
            DialogContent = dialogContent;
            mainGrid.Children.Add(dialogContent);

            dialogContent.Loaded += DialogContent_Loaded;
        }

        private void DialogContent_Loaded(object sender, RoutedEventArgs e)
        {
            if(this.DialogContent.DataContext is IDialogContent)
            {
                ((IDialogContent)this.DialogContent.DataContext).OnCloseClick = () =>
                {
                    _dialogResult = false;
                    this.Close();
                };
                ((IDialogContent)this.DialogContent.DataContext).OnYesClick = () =>
                {
                    _dialogResult = true;
                    this.Close();
                };
            }

            if(this.DialogContent.DataContext is ICaptureWindowEvent)
            {
                this.PreviewKeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The mask test is also true when Shift or Alt is held together with Control.
            var isControlPressed = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            ((ICaptureWindowEvent)this.DialogContent.DataContext).OnKeyDown(e.Key, isControlPressed);
        }

        public bool ShowCustomDialog(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.ShowDialog();
            return _dialogResult;
        }

        /// <summary>
        /// Scales the default dialog size and truncates it: a base width of 1000 with a ratio of
        /// 0.55 gives 550.
        /// </summary>
        public bool ShowCustomDialog(float ratioWidth, float ratioHeight)
        {
            this.Width = (int)(SizeManager.Instance.Dialog.Width * ratioWidth);
            this.Height = (int)(SizeManager.Instance.Dialog.Height * ratioHeight);
            this.ShowDialog();
            return _dialogResult;
        }

        public bool ShowCustomDialog()
        {
            this.Width = SizeManager.Instance.Dialog.Width;
            this.Height = SizeManager.Instance.Dialog.Height;
            this.ShowDialog();
            return _dialogResult;
        }

        /// <summary>
        /// Asks only when the dialog is closing without a yes and the content requests
        /// confirmation; any answer but Yes cancels the close, and an exception lets the close go
        /// ahead.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if(!_dialogResult)
            {
                if(this.DialogContent.DataContext is IDialogContent)
                {
                    try
                    {
                        if (((IDialogContent)this.DialogContent.DataContext).ConfirmWhenClose)
                        {
                            if (System.Windows.Forms.MessageBox.Show("Are you sure you want to close window?",
                                "Message", System.Windows.Forms.MessageBoxButtons.YesNo,
                                System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                            {
                                e.Cancel = true;
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaches the hosted control from this window's grid.
            mainGrid.Children.Clear();
        }
    }
}
