/*
 * Gives out one shared SettingsViewModel, created on the first read of PTViewModel and kept in a
 * static field, so every locator instance returns that same object.
 */
using System.Windows;
using System.ServiceModel;
using System.ServiceModel.DomainServices.Client;

namespace ProductEditorSettings.ViewModels
{
    public class ViewModelLocator
    {

        private static SettingsViewModel _ptViewModel;
        

        public SettingsViewModel PTViewModel
        {
             get 
             {
                 if (_ptViewModel == null) _ptViewModel = new SettingsViewModel();
                return _ptViewModel;
            }
        }

    }
}
