/*
 * Holds three text values for one product record (a display name, a product name and a parent
 * name) as plain get/set properties, with no validation or change notification.
 */
using System;
using System.Windows;
using System.ServiceModel;
using System.ServiceModel.DomainServices.Client;

namespace ProductEditorSettings.ViewModels
{
    public class CrmProduct
    {

        private String _displayName;
        
        private string _productName;

        private string _parentName;

        public string DisplayName
        {
            get { return _displayName; }
            // Any string, null included, is stored as given.
            set { _displayName = value; }
        }


        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public string ParentName
        {
            get { return _parentName; }
            set { _parentName = value; }
        }
    }

}
