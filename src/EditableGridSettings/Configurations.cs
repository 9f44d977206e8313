/*
 * Defines the two data shapes the settings page edits: a grid column with its logical name,
 * display label, read flag and width, and a form tab that is fixed at construction. Neither type
 * checks its values or raises change notifications, so a bound view sees a column's new value only
 * when something else refreshes it.
 */
namespace EditableGridSettings.Configurations
{
    /// <summary>
    /// One column of the product editor grid.
    /// </summary>
    public class ProductEditorAttributes
    {
        private string _logicalName;

        private string _displayName;

        private bool _isValidForRead;

        /// <summary>
        /// The width is kept as text. The tests read widths such as "100" and "150", and the saved
        /// settings XML carries them in each cell's width attribute.
        /// </summary>
        private string _gridWidth;

        public string LogicalName
        {
            get { return _logicalName; }
            set { _logicalName = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public bool IsValidForRead
        {
            get { return _isValidForRead; }
            set { _isValidForRead = value; }
        }

        public string GridWidth
        {
            get { return _gridWidth; }
            set { _gridWidth = value; }
        }
    }

    /// <summary>
    /// A tab of a form: shown by its description and matched by its id.
    /// </summary>
    public class CrmTabs
    {
        private string _description;

        private string _id;

        public CrmTabs(string description, string id)
        {
            _description = description;
            _id = id;
        }

        public string Id
        {
            get { return _id; }
        }

        public override string ToString()
        {
            return _description;
        }
    }
}
