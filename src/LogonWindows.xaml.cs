/*
 * A dialog for entering up to three name and value pairs. isAccepted records whether the user
 * confirmed with Save or Enter. Cancel, Escape or closing the window leave it false. Each value
 * field is shown only while its name field holds text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace tor2
{
    public partial class LogonWindows : Window
    {
        /// <summary>
        /// The caller reads this after the window closes to tell confirming apart from cancelling.
        /// </summary>
        public Boolean isAccepted;

        public LogonWindows()
        {
            InitializeComponent();
            isAccepted = false;
        }

        #region my functions
        /// <summary>
        /// An empty name hides its value field, and typing a name shows it again.
        /// </summary>
        private void Param1_name_TextChanged(object sender, TextChangedEventArgs e)
        {
            param1_value.Visibility = param1_name.Text == "" ? Visibility.Hidden : Visibility.Visible;
        }

        private void Param2_name_TextChanged(object sender, TextChangedEventArgs e)
        {
            param2_value.Visibility = param2_name.Text == "" ? Visibility.Hidden : Visibility.Visible;
        }

        private void Param3_name_TextChanged(object sender, TextChangedEventArgs e)
        {
            param3_value.Visibility = param3_name.Text == "" ? Visibility.Hidden : Visibility.Visible;
        }

        private void B_Save_Click(object sender, RoutedEventArgs e)
        {
            isAccepted = true;
            this.Close();
        }

        private void B_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion
        /// <summary>
        /// PreviewKeyDown sees Enter and Escape before child controls do. Marking the event handled
        /// keeps a focused control from also acting on the key.
        /// </summary>
        private void window1_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                isAccepted = true;
                this.Close();
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                this.Close();
            }
        }
    }
}
