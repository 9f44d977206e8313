// The host's part, as the Silverlight plug-in and App.xaml do it: on the UI thread, register the
// WebContext and read the view model that the page binds, then print what the page would show
// once the load chain has ended.
using System;
using System.Linq;
using System.Windows.Threading;
using ProductEditorSettings;
using ProductEditorSettings.ViewModels;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            SettingsViewModel viewModel = null;
            UiThread.Run(() =>
            {
                new WebContext();
                viewModel = new ViewModelLocator().PTViewModel;
            });

            Console.WriteLine("Products: " + String.Join(", ", viewModel.CrmProducts.Select(p => p.DisplayName)));
            Console.WriteLine("Selected product: " + viewModel.SelectedProduct.DisplayName);
            Console.WriteLine("Available columns: " + String.Join(", ", viewModel.Attributes.Select(a => a.DisplayName)));
            Console.WriteLine("Selected columns: " + String.Join(", ", viewModel.SelectedAttributes.Select(a => a.DisplayName + " (" + a.GridWidth + ")")));
            Console.WriteLine("Forms: " + String.Join(", ", viewModel.FormEntities.Select(f => f["name"])));
            Console.WriteLine("Tabs of " + viewModel.SelectedForm["name"] + ": " + String.Join(", ", viewModel.Tabs));
            Console.WriteLine("Selected tab: " + viewModel.SelectedTab);
            Console.WriteLine("Busy: " + viewModel.ShowBusyIndicator);
        }
    }
}
