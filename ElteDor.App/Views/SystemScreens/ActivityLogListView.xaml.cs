/*
 * Code-behind for the activity log list; it only loads its markup and has no handlers.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.SystemScreens
{
    public partial class ActivityLogListView : UserControl
    {
        public ActivityLogListView()
        {
            InitializeComponent();
        }
    }
}
