/*
 * Drives a settings screen that chooses and orders the grid columns for one of four line-item
 * entities, saves that choice as XML in a settings record, and places a web-resource tab on the
 * parent entity's form. Choosing a product starts a chain of asynchronous callbacks. Entity
 * metadata fills the available attributes, and the stored settings XML moves its columns into the
 * selected list, or a default set is used. Then the parent's customizable forms and the first
 * form's tabs are loaded, and only then is the busy indicator cleared. Commands move attributes
 * between the available and selected lists and reorder the selected ones, while saving runs its
 * own callback chain that writes the grid XML, inserts the tab, updates the form and publishes the
 * parent entity. The metadata held in _entity is shared by both chains, so a save depends on the
 * load chain having set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EditableGridSettings.Configurations;
using System.Windows.Input;
using System.Collections.ObjectModel;
using SilverlightCRMHelper.Model;
using SilverlightCRMHelper.MetaData;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows;
using System.ServiceModel;
using SilverlightCRMHelper;
using AttributeCollection = SilverlightCRMHelper.Model.AttributeCollection;

namespace ProductEditorSettings.ViewModels
{
    /// <summary>
    /// Every property setter here calls the base OnPropertyChanged, so bound views are notified on
    /// each assignment, even when the same instance is assigned again.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {

        /// <summary>
        /// The constructor ends by selecting the first product, which starts the asynchronous load
        /// chain; the busy indicator set here stays on until CallbackofFormXml clears it.
        /// </summary>
        public SettingsViewModel()
        {
            this.ShowBusyIndicator = true;
            LoadingText = "The new configuration is being assembled and may take several minutes. Please wait";
            CrmProducts = new ObservableCollection<CrmProduct>();
            this.Attributes = new ObservableCollection<ProductEditorAttributes>();
            this.SelectedAttributes = new ObservableCollection<ProductEditorAttributes>();
            this.SelectAttributes = new ObservableCollection<ProductEditorAttributes>();
            this.Deselect = new ObservableCollection<ProductEditorAttributes>();

            // getCrmProducts always adds four products, so the check below always finds one and
            // Quote Product is selected, starting a metadata load for quotedetail.
            getCrmProducts();
            if (CrmProducts.Any())
            {
                this.SelectedProduct = CrmProducts.FirstOrDefault();
            }
        }

        string _loadingText;
        /// <summary>
        /// Status text shown with the busy indicator; each step of the load and save chains
        /// replaces it.
        /// </summary>
        public string LoadingText
        {
            get
            {
                return _loadingText;
            }
            set
            {
                _loadingText = value;
                this.OnPropertyChanged(() => this.LoadingText);
            }
        }

        CrmTabs _selectedTab;
        /// <summary>
        /// The tab after which AddTabToForm inserts the editor tab, matched by its id;
        /// RetrieveFormTabs resets it to the first tab whenever a form is chosen.
        /// </summary>
        public CrmTabs SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            set
            {
                _selectedTab = value;
                this.OnPropertyChanged(() => this.SelectedTab);
            }
        }

        ObservableCollection<CrmTabs> _tabs;
        /// <summary>
        /// Rebuilt as a new collection by RetrieveFormTabs for each selected form, with one entry
        /// per tab element.
        /// </summary>
        public ObservableCollection<CrmTabs> Tabs
        {
            get
            {
                return _tabs;
            }
            set
            {
                _tabs = value;
                this.OnPropertyChanged(() => this.Tabs);
            }
        }


        Entity _selectedForm;
        /// <summary>
        /// The form whose formxml receives the editor tab when saving.
        /// </summary>
        public Entity SelectedForm
        {
            get
            {
                return _selectedForm;
            }
            set
            {
                _selectedForm = value;
                // Setting a form re-reads its tabs before the change notice goes out, so bound
                // views see the new Tabs first; a null form, as when the parent has no matching
                // form, leaves the previous tabs in place.
                if (SelectedForm != null)
                    this.RetrieveFormTabs();
                this.OnPropertyChanged(() => this.SelectedForm);
            }
        }

        ObservableCollection<Entity> _formEntities;

        /// <summary>
        /// Holds only the parent entity's forms that CallbackofFormXml kept: those with type option
        /// value 2 that are customizable.
        /// </summary>
        public ObservableCollection<Entity> FormEntities
        {
            get
            {
                return _formEntities;
            }
            set
            {
                _formEntities = value;
                this.OnPropertyChanged(() => this.FormEntities);
            }
        }


        OrganizationServiceClient _service;

        public OrganizationServiceClient Service
        {
            get
            {
                // Created on first use and then reused for every request, so the UpdateCompleted
                // handlers below all attach to this one client.
                if (_service == null)
                {
                    _service = SilverlightUtility.GetSoapService();
                }

                return _service;
            }
            set
            {
                _service = value;
            }
        }

        #region Properties


        ObservableCollection<ProductEditorAttributes> _deselect;
        public ObservableCollection<ProductEditorAttributes> Deselect
        {
            get
            {
                return _deselect;
            }
            set
            {
                _deselect = value;
                this.OnPropertyChanged(() => this.Deselect);
            }
        }

        ObservableCollection<ProductEditorAttributes> _SelectAttributes;
        /// <summary>
        /// Items the user has marked in the available list; setSelectedAttributes moves them into
        /// SelectedAttributes and then empties this collection.
        /// </summary>
        public ObservableCollection<ProductEditorAttributes> SelectAttributes
        {
            get
            {
                return _SelectAttributes;
            }
            set
            {
                _SelectAttributes = value;
                this.OnPropertyChanged(() => this.SelectAttributes);
            }
        }
        ProductEditorAttributes _selectedAttribute;

        /// <summary>
        /// Highlighted row in the selected list; the sort methods set it back to the moved item so
        /// it stays highlighted after the RemoveAt and Insert.
        /// </summary>
        public ProductEditorAttributes SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                _selectedAttribute = value;
                OnPropertyChanged(() => SelectedAttribute);
            }
        }

        int _selectedIndex;
        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                _selectedIndex = value;
                // A negative index, such as -1 when the list has no selection, is ignored;
                // otherwise the product at that position becomes current and reloads its
                // attributes.
                if (SelectedIndex >= 0)
                    SelectedProduct = CrmProducts[SelectedIndex];

                OnPropertyChanged(() => this.SelectedIndex);
            }
        }

        CrmProduct _selectedProduct;
        public CrmProduct SelectedProduct
        {
            get
            {
                return _selectedProduct;
            }
            set
            {
                _selectedProduct = value;

                // A non-null product starts getAttributes, which reloads metadata, settings and
                // forms for that entity; assigning null only clears the field.
                if (SelectedProduct != null)
                {
                    this.getAttributes(SelectedProduct);
                }
                OnPropertyChanged(() => this.SelectedProduct);
            }
        }

        bool _showBusyIndicator;

        /// <summary>
        /// True at construction and at the start of a save; cleared at the end of the load chain
        /// and at each place the save chain ends.
        /// </summary>
        public bool ShowBusyIndicator
        {
            get
            {
                return _showBusyIndicator;
            }
            set
            {
                _showBusyIndicator = value;
                OnPropertyChanged(() => this.ShowBusyIndicator);
            }
        }

        #region Sub Grid Properties

        ObservableCollection<ProductEditorAttributes> _Attributes;
        /// <summary>
        /// Attributes still available to add, sorted by display name when first loaded; items
        /// removed from the selected list are appended at the end rather than re-sorted.
        /// </summary>
        public ObservableCollection<ProductEditorAttributes> Attributes
        {
            get
            {
                return _Attributes;
            }
            set
            {
                _Attributes = value;
                OnPropertyChanged(() => this.Attributes);
            }
        }

        ObservableCollection<ProductEditorAttributes> _TotalAttributes;

        ObservableCollection<ProductEditorAttributes> _SelectedAttributes;

        /// <summary>
        /// Columns of the grid in display order; this order becomes the order of cell elements in
        /// the saved XML and is read back in the same order on load.
        /// </summary>
        public ObservableCollection<ProductEditorAttributes> SelectedAttributes
        {
            get
            {
                return _SelectedAttributes;
            }
            set
            {
                _SelectedAttributes = value;
                OnPropertyChanged(() => this.SelectedAttributes);
            }
        }

        ObservableCollection<EntityMetadata> _Entities;
        public ObservableCollection<EntityMetadata> Entities
        {
            get
            {
                return _Entities;
            }
            set
            {
                _Entities = value;
                OnPropertyChanged(() => this.Entities);
            }
        }
        #endregion


        ObservableCollection<CrmProduct> _CrmProducts;

        /// <summary>
        /// Filled with the four fixed line-item products by getCrmProducts; SelectedIndex indexes
        /// into it directly.
        /// </summary>
        public ObservableCollection<CrmProduct> CrmProducts
        {
            get
            {
                return _CrmProducts;
            }
            set
            {
                _CrmProducts = value;
                OnPropertyChanged(() => this.CrmProducts);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command getter builds a new BaseCommand on every read; the parameter passed from
        /// the view is the attribute to move one place up.
        /// </summary>
        public ICommand UpSortCommand
        {
            get
            {
                return new BaseCommand<ProductEditorAttributes>(this.SortSelectedAttributesUP);
            }
        }

        public ICommand DownSortCommand
        {
            get
            {
                return new BaseCommand<ProductEditorAttributes>(this.SortSelectedAttributesDown);
            }
        }

        /// <summary>
        /// Reloads the given product's attributes; isValidProduct is its can-execute check, so a
        /// null product is refused.
        /// </summary>
        public ICommand ProdctChangedCommand
        {
            get
            {
                return new BaseCommand<CrmProduct>(this.getAttributes, this.isValidProduct);
            }
        }

        /// <summary>
        /// Moves the items in SelectAttributes, not the command parameter, into the selected list.
        /// </summary>
        public ICommand AddSelectedCommand
        {
            get
            {
                return new BaseCommand(this.setSelectedAttributes);
            }
        }

        /// <summary>
        /// Takes the view's multi-selection as a collection of objects; items that are not
        /// ProductEditorAttributes are skipped.
        /// </summary>
        public ICommand RemoveSelectedCommand
        {
            get
            {
                return new BaseCommand<ObservableCollection<Object>>(this.setRemovableAttributes);
            }
        }

        public ICommand SaveLayoutXmlCommand
        {
            get
            {
                return new BaseCommand(this.saveLayoutXml);
            }

        }

        #endregion


        #region Logic For Command ICommands

        /// <summary>
        /// Moves the item one place up: at index 2 it is removed and reinserted at 1, while at
        /// index 0, or when it is not in the list and IndexOf gives -1, the list is unchanged.
        /// </summary>
        void SortSelectedAttributesUP(Object selectedAttribute)
        {
            if (selectedAttribute is ProductEditorAttributes)
            {
                ProductEditorAttributes _SelectedAttribute = selectedAttribute as ProductEditorAttributes;
                int selectedIndex = SelectedAttributes.IndexOf(_SelectedAttribute);
                if (selectedIndex > 0)
                {
                    SelectedAttributes.RemoveAt(selectedIndex);
                    SelectedAttributes.Insert(selectedIndex - 1, _SelectedAttribute);
                }

                SelectedAttribute = _SelectedAttribute;
            }
        }

        /// <summary>
        /// Mirror of the up move: with 5 items, an item at index 1 goes to 2, while the last item,
        /// at index 4, fails the check 4 &lt; 4 and stays.
        /// </summary>
        void SortSelectedAttributesDown(Object selectedAttribute)
        {
            if (selectedAttribute is ProductEditorAttributes)
            {
                ProductEditorAttributes _SelectedAttribute = selectedAttribute as ProductEditorAttributes;
                int selectedIndex = SelectedAttributes.IndexOf(_SelectedAttribute);
                if (selectedIndex < SelectedAttributes.Count - 1)
                {
                    SelectedAttributes.RemoveAt(selectedIndex);
                    SelectedAttributes.Insert(selectedIndex + 1, _SelectedAttribute);
                }

                SelectedAttribute = _SelectedAttribute;
            }
        }
        /// <summary>
        /// True only when at least one column is selected.
        /// </summary>
        bool isValidSave(object param)
        {
            return (SelectedAttributes != null && SelectedAttributes.Count > 0);
        }
        /// <summary>
        /// Save runs as a chain of async steps: look up the settings record, create or update it,
        /// add the tab to the form, update the form, then publish the parent entity. The busy
        /// indicator is cleared only at the end of that chain, in AddTabToForm when the tab
        /// already exists, or where saving the settings or the form fails.
        /// </summary>
        void saveLayoutXml(Object param)
        {
            this.ShowBusyIndicator = true;
            this.LoadingText = " Saving Seleted Settings ! Please Wait, this might take few minutes";

            QueryExpression settingqueryexpression = getProductSettingQueryExpression();
            // The settings lookup comes first so retrieveSettingsCallback can tell whether to
            // create or update the record.
            CrmHelper.RetrieveMultiple(Service, settingqueryexpression, (x) => this.retrieveSettingsCallback(x));
        }

        /// <summary>
        /// Handles the form update sent by AddTabToForm, the last write before publishing.
        /// </summary>
        void Service_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Detach, or the next save's settings update would come back here and publish again.
            Service.UpdateCompleted -= Service_UpdateCompleted;
            // A failed form update shows its error and ends the save without publishing.
            if (CrmHelper.ShowError(e.Error))
            {
                this.ShowBusyIndicator = false;
                return;
            }
            this.LoadingText = "The new configuration is being Published ! Please Wait";

            // Only the parent entity is published, since its form is the one that changed; for
            // Quote Product the XML names quote.
            string publishxml = "<importexportxml><Entities><entity>" + SelectedProduct.ParentName + "</entity></Entities></importexportxml>";
            CrmHelper.PublishRequest(Service, publishxml, (x) => this.PublishCallBack(x));
        }

        /// <summary>
        /// The publish result is not inspected; the busy indicator is cleared either way, ending
        /// the save.
        /// </summary>
        void PublishCallBack(bool pub)
        {
            this.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Matches settings records whose lantebex_name equals the line-item entity's logical name,
        /// such as quotedetail; it reads _entity, so metadata must have loaded before this runs.
        /// </summary>
        QueryExpression getProductSettingQueryExpression()
        {
            return new QueryExpression
            {
                ColumnSet = new ColumnSet { AllColumns = true },
                EntityName = "lantebex_producteditorsettings",
                Criteria = new FilterExpression
                {
                    Conditions = new ObservableCollection<ConditionExpression> { 
                    new ConditionExpression{
                        AttributeName = "lantebex_name",
                        Operator = ConditionOperator.Equal,
                        Values = new ObservableCollection<object>{_entity.LogicalName}
                    }
                }
                }
            };
        }


        private void retrieveSettingsCallback(ObservableCollection<Entity> _entities)
        {
            // Builds the XML saved in lantebex_settingsxml: a grid element carrying the entity's
            // object type code, one row keyed by the primary id attribute, and one cell per
            // selected column with its name and width.
            XDocument settingsXML = new XDocument();
            XElement gridElement = new XElement("grid",
                    new XAttribute("name", "resultset"),
                    new XAttribute("object", _entity.ObjectTypeCode.Value),
                    new XAttribute("select", 1),
                    new XAttribute("icon", 1),
                    new XAttribute("preview", 1));

            XElement rowElement = new XElement("row",
                    new XAttribute("name", "result"),
                    new XAttribute("id", _entity.PrimaryIdAttribute)
                    );

            // Cells follow SelectedAttributes order, so reordering with the sort commands changes
            // the saved column order.
            for (int i = 0; i < SelectedAttributes.Count; i++)
            {
                rowElement.Add(new XElement("cell",
                        new XAttribute("name", SelectedAttributes[i].LogicalName),
                        new XAttribute("width", SelectedAttributes[i].GridWidth)
                        ));
            }
            gridElement.Add(rowElement);
            settingsXML.Add(gridElement);

            // There is one settings record per line-item entity, keyed by lantebex_name. With no
            // match a new record is created; otherwise only the first match is updated.
            if (_entities.Count == 0)
            {
                // The create path reports success to savecallback directly, while the update path
                // below goes through the UpdateCompleted event.
                CrmHelper.CreateSettingsRecord(Service, _entity.LogicalName, settingsXML.ToString(),
                    (c) => this.savecallback(c));
            }
            else
            {
                // The update entity carries just the id and logical name of the first match plus
                // the new lantebex_settingsxml.
                var entity = new Entity
                {
                    Id = _entities[0].Id,
                    LogicalName = _entities[0].LogicalName,
                    Attributes = new AttributeCollection
                    {
                        new SilverlightCRMHelper.Model.KeyValuePair<string, object>("lantebex_settingsxml", settingsXML.ToString())
                    }
                };

                // The handler is attached just before UpdateAsync and detaches itself on
                // completion, so it handles only this settings update.
                Service.UpdateCompleted += new EventHandler<AsyncCompletedEventArgs>(cservice_UpdateCompleted);
                Service.UpdateAsync(entity);
            }
        }

        void cservice_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Service.UpdateCompleted -= cservice_UpdateCompleted;
            // The negation turns a shown error into false, so savecallback ends the save instead
            // of changing the form.
            savecallback(!CrmHelper.ShowError(e.Error));
        }

        void AddTabToForm()
        {
            this.LoadingText = "Configuring the Product Editor on the Selected Tab ! Please Wait";
            XDocument formxml = XDocument.Parse(SelectedForm["formxml"].ToString());
            // The tab name mtcsalesproducteditor marks the editor tab, so a form that already has
            // it is not changed again and only the saved columns count as the result.
            if (formxml.Descendants("tab").Count(a => a.Attribute("name") != null && a.Attribute("name").Value == "mtcsalesproducteditor") == 0)
            {
                // The new tab goes right after the tab chosen in SelectedTab, found by matching
                // its id attribute.
                var element = formxml.Descendants("tab").FirstOrDefault(a => a.Attribute("id").Value == SelectedTab.Id);
                // Joining the three template strings with Product between them gives a tab
                // labelled Product Editor that holds one section with the web-resource cell.
                element.AddAfterSelf(XElement.Parse(strTabxml + "Product" + strTabLabel + "Product" + strTabDescrp));
                // Only formxml is sent back, with the form's id and logical name.
                var form = new Entity
                {
                    Id = SelectedForm.Id,
                    LogicalName = SelectedForm.LogicalName,
                    Attributes = new AttributeCollection
                    {
                        new SilverlightCRMHelper.Model.KeyValuePair<string, object>("formxml", formxml.ToString())
                    }
                };
                // Service_UpdateCompleted then publishes the parent entity; the message below
                // appears as soon as the update is sent, before its result arrives.
                Service.UpdateCompleted += new EventHandler<AsyncCompletedEventArgs>(Service_UpdateCompleted);
                Service.UpdateAsync(form);
                MessageBox.Show("Sub-Grid Added Successfully");
            }
            else
            {
                // With the tab already present nothing is published, so the save ends here.
                this.ShowBusyIndicator = false;
                MessageBox.Show("Columns Successfully added!..");
            }

        }

        /// <summary>
        /// A settings record that could not be saved ends the save, and the form is left alone.
        /// </summary>
        void savecallback(bool _isSaved)
        {
            if (_isSaved)
                AddTabToForm();
            else
                this.ShowBusyIndicator = false;
        }

        /// <summary>
        /// True only when some available attributes are marked for adding.
        /// </summary>
        bool isValidAddition(object _selected)
        {
            return (SelectAttributes != null && SelectAttributes.Count > 0);
        }

        void setSelectedAttributes(Object _selected)
        {

            // Works on a copy of the available list and assigns it back as a new collection,
            // giving one change notice instead of one per removal; Contains keeps a column from
            // being added twice.
            List<ProductEditorAttributes> _attributes = Attributes.ToList<ProductEditorAttributes>();
            foreach (var attri in SelectAttributes)
            {
                if (!SelectedAttributes.Contains(attri))
                {
                    SelectedAttributes.Add(attri);
                }
                _attributes.Remove(attri);
            }

            Attributes = _attributes.ToObservableCollection<ProductEditorAttributes>();
            // Cleared so the same items are not added again by the next command.
            SelectAttributes.Clear();
        }

        bool isValidRemove(ObservableCollection<object> _remove)
        {
            // True only when the view passed a non-empty selection.
            return (_remove != null && _remove.Count > 0);
        }

        void setRemovableAttributes(ObservableCollection<object> _remove)
        {
            // These eight line-item fields are fixed columns: removal skips them, and the load
            // falls back to them when no saved columns match.
            List<string> _defaultattributes = new List<string>() { "isproductoverridden",
                "productid","productdescription","priceperunit",
                "quantity","extendedamount","uomid",
                "ispriceoverridden"};


            // Removal works on a copy and assigns a new SelectedAttributes collection at the end,
            // so the view gets one change notice.
            var _selectedAttributes = SelectedAttributes.ToList<ProductEditorAttributes>();
            foreach (var item in _remove)
            {
                if (item is ProductEditorAttributes)
                {
                    ProductEditorAttributes attribute = item as ProductEditorAttributes;

                    if (!_defaultattributes.Contains(attribute.LogicalName))
                    {
                        if (!Attributes.Contains(attribute))
                        {
                            // Returned items go to the end of the available list, and Contains
                            // keeps one entry each.
                            Attributes.Add(attribute);
                        }
                        _selectedAttributes.Remove(attribute);
                    }
                }
            }

            SelectedAttributes = _selectedAttributes.ToObservableCollection<ProductEditorAttributes>();
        }

        bool isValidProduct(CrmProduct product)
        {
            return product != null;
        }

        void getCrmProducts()
        {
            // Each entry pairs a line-item entity with the parent entity whose form receives the
            // editor tab and which is published on save.
            CrmProducts.Add(new CrmProduct()
            {
                DisplayName = "Quote Product",
                ProductName = "quotedetail",
                ParentName = "quote"
            });

            CrmProducts.Add(new CrmProduct()
            {
                DisplayName = "Order Product",
                ProductName = "salesorderdetail",
                ParentName = "salesorder"
            });

            CrmProducts.Add(new CrmProduct()
            {
                DisplayName = "Invoice Product",
                ProductName = "invoicedetail",
                ParentName = "invoice"
            });

            CrmProducts.Add(new CrmProduct()
            {
                DisplayName = "Oppurtunity Product",
                ProductName = "opportunityproduct",
                ParentName = "opportunity"
            });
        }

        void getAttributes(CrmProduct _product)
        {
            // Starts the load chain for the product: metadata first, then saved settings, then
            // forms and tabs.
            this.LoadingText = " Retrieving " + _product.DisplayName + " Meta Data! Please Wait";
            MetadataHelper.GetEntity(this.Service, _product.ProductName, EntityFilters.Attributes, Guid.Empty, true, (e) => this.getEntityMetadata(e));

            // Clears the previous product's columns so the settings callback can fill the list
            // afresh.
            if (SelectedAttributes != null)
                SelectedAttributes.Clear();
        }

        /// <summary>
        /// Holds the line-item metadata from the last getEntityMetadata call; both the settings
        /// query and the saved grid XML read it.
        /// </summary>
        EntityMetadata _entity;
        void getProductSettingCallBack(ObservableCollection<Entity> records)
        {
            if (records != null && records.Count > 0)
            {
                // Only the first matching record is read; each of its cell elements names a column
                // and may carry a width.
                XDocument productsSettingXML = XDocument.Parse(records[0]["lantebex_settingsxml"].ToString());
                foreach (var ele in productsSettingXML.Descendants("cell"))
                {
                    // Names are compared in lower case, so a cell named Quantity matches the
                    // attribute quantity.
                    ProductEditorAttributes att = Attributes.FirstOrDefault(a => a.LogicalName.ToLower() == ele.Attribute("name").Value.ToLower());

                    if (att != null)
                    {
                        // A missing or empty width falls back to 100, the same default
                        // getEntityMetadata gives.
                        if (ele.Attribute("width") != null && !String.IsNullOrEmpty(ele.Attribute("width").Value))
                            att.GridWidth = ele.Attribute("width").Value;
                        else
                            att.GridWidth = "100";
                        SelectedAttributes.Add(att);
                    }
                    // Removing moves the match out of the available list; for a cell with no match
                    // att is null and the list is unchanged.
                    Attributes.Remove(att);
                }
            }

            // Defaults are used when there is no record or when none of its cells matched an
            // available attribute; a record with at least one match replaces the defaults
            // entirely.
            if (records == null || records.Count == 0 || SelectedAttributes.Count == 0)
            {
                List<String> _defaultattributes = new List<string>() { "isproductoverridden",
                "productid","productdescription","priceperunit",
                "quantity","extendedamount","uomid",
                "ispriceoverridden"};

                foreach (var s in _defaultattributes)
                {
                    // The default names are already lower case, so only the attribute name needs
                    // lowering.
                    ProductEditorAttributes att = Attributes.FirstOrDefault(a => a.LogicalName.ToLower() == s);
                    if (att != null)
                    {
                        att.GridWidth = "100";
                        SelectedAttributes.Add(att);
                    }
                    Attributes.Remove(att);
                }
            }
            //Need to Remove Version Number Auto Generated by CRM
            ProductEditorAttributes versionattr = Attributes.FirstOrDefault(a => a.LogicalName.ToLower() == "versionnumber");
            // Removing null leaves the list unchanged when the entity has no versionnumber
            // attribute.
            Attributes.Remove(versionattr);

            // Raising Attribute change event
            this.Attributes = Attributes;
            this.SelectedAttributes = SelectedAttributes;
            // Forms are loaded last, so the busy indicator cleared in CallbackofFormXml marks the
            // end of the whole load.
            RetrieveFormXml();
        }

        void getEntityMetadata(EntityMetadata data)
        {
            _entity = data;
            // Keeps readable attributes that have a non-empty user label, maps each to a
            // ProductEditorAttributes with width 100, and sorts them by display name.
            Attributes = data.Attributes.Where(a => a.IsValidForRead == true && a.DisplayName.UserLocalizedLabel != null &&
                a.DisplayName.UserLocalizedLabel.Label != String.Empty).Select(attr => new ProductEditorAttributes
                {
                    LogicalName = attr.LogicalName,
                    DisplayName = attr.DisplayName.UserLocalizedLabel.Label,
                    IsValidForRead = attr.IsValidForRead.Value,
                    GridWidth = "100"
                }).OrderBy(a => a.DisplayName).ToObservableCollection<ProductEditorAttributes>();

            this._TotalAttributes = Attributes;

            this.LoadingText = " Retrieving Previous Settings ! Please Wait";
            QueryExpression settingqueryexpression = getProductSettingQueryExpression();
            // The settings lookup has to come after the assignment above because its query reads
            // _entity.
            CrmHelper.RetrieveMultiple(Service, settingqueryexpression, (x) => this.getProductSettingCallBack(x));

        }

        void RetrieveFormXml()
        {
            // Fetches the parent entity's forms, matched on objecttypecode by the parent's logical
            // name, for example quote for Quote Product.
            var queryExp = new QueryExpression
                {
                    EntityName = "systemform",
                    ColumnSet = new ColumnSet { AllColumns = true },
                    Criteria = new FilterExpression
                    {
                        Conditions = new ObservableCollection<ConditionExpression> { 
                    new ConditionExpression{
                        AttributeName = "objecttypecode",
                        Operator = ConditionOperator.Equal,
                        Values = new ObservableCollection<object>{SelectedProduct.ParentName}
                    }
                }
                    }
                };
            this.LoadingText = " Retrieving related Forms and Tabs ! Please Wait";
            CrmHelper.RetrieveMultiple(Service, queryExp, (x) => this.CallbackofFormXml(x));
        }

        void CallbackofFormXml(ObservableCollection<Entity> formEntities)
        {
            // Keeps forms whose type option value is 2 and that are customizable, then selects the
            // first, whose setter loads its tabs.
            FormEntities = formEntities.Where(a => ((OptionSetValue)a["type"]).Value == 2 &&
                ((ManagedPropertyboolean)a["iscustomizable"]).Value).ToObservableCollection<Entity>();
            this.SelectedForm = FormEntities.FirstOrDefault();
            this.ShowBusyIndicator = false;
        }

        void RetrieveFormTabs()
        {
            // A new Tabs collection replaces the old one, so tabs of the previously selected form
            // do not remain.
            this.Tabs = new ObservableCollection<CrmTabs>();
            XDocument formxml = XDocument.Parse(SelectedForm["formxml"].ToString());

            if (formxml != null)
            {
                foreach (XElement element in formxml.Descendants("tab"))
                {
                    // Each entry shows the tab's first label description and keeps the tab id for
                    // AddTabToForm to find.
                    this.Tabs.Add(new CrmTabs(element.Element("labels").Element("label").Attribute("description").Value, element.Attribute("id").Value));
                }
                this.SelectedTab = Tabs.FirstOrDefault();
            }
        }
        OrganizationServiceClient getService(Uri serviceUrl)
        {
            // An https address gets transport security, and any other scheme uses
            // TransportCredentialOnly; message and buffer sizes are raised to Int32.MaxValue, and
            // sends time out after two minutes.
            System.ServiceModel.BasicHttpBinding binding = new BasicHttpBinding(
                            Uri.UriSchemeHttps == serviceUrl.Scheme ?
                            BasicHttpSecurityMode.Transport :
                            BasicHttpSecurityMode.TransportCredentialOnly);

            binding.MaxReceivedMessageSize = Int32.MaxValue;
            binding.MaxBufferSize = Int32.MaxValue;

            binding.SendTimeout = TimeSpan.FromMinutes(2);

            return new OrganizationServiceClient(
                binding,
                new System.ServiceModel.EndpointAddress(serviceUrl));
        }

        #endregion

        /// <summary>
        /// The template is built once per view model, so its tab id comes from a Guid generated
        /// when the instance is created; it ends inside the tab label's description attribute,
        /// where AddTabToForm inserts Product.
        /// </summary>
        string strTabxml = "<tab name=\"mtcsalesproducteditor\" id=\"{" + Guid.NewGuid().ToString() +
            "}\" IsUserDefined=\"0\" locklevel=\"0\" showlabel=\"true\" expanded=\"true\">"
              + "<labels>"
            + "<label description=\"";

        /// <summary>
        /// Closes the tab label and opens one full-width section with a fixed id, ending inside the
        /// section label's description for the next Product.
        /// </summary>
        string strTabLabel = " Editor\" languagecode=\"1033\" />"
        + "</labels>"
        + "<columns>"
            + "<column width=\"100%\">"
                + "<sections>"
                    + "<section name=\"mtcsalesproducteditor_section_1\" showlabel=\"false\" showbar=\"false\" locklevel=\"0\" id=\"{edd42708-86bc-6556-00b3-c8c23e323345}\"" +
                    " IsUserDefined=\"0\" layout=\"varwidth\" columns=\"11\" labelwidth=\"115\" celllabelalignment=\"Left\" celllabelposition=\"Left\">"
                        + "<labels>"
                            + "<label description=\"";

        /// <summary>
        /// Closes the section label and adds one cell spanning twelve rows that hosts the editor
        /// web resource, followed by the eleven empty rows that the span covers.
        /// </summary>
        string strTabDescrp = "  Editor\" languagecode=\"1033\" />"
                        + "</labels>"
                        + "<rows>"
                            + "<row>"
                                + "<cell id=\"{63dcb7be-b2c6-493b-8ca8-7174980c4269}\" showlabel=\"false\" colspan=\"2\" auto=\"false\" rowspan=\"12\">"
                                    + "<labels>"
                                        + "<label description=\"Product Editor\" languagecode=\"1033\" />"
                                    + "</labels>"
                                    + "<control id=\"WebResource_ProductEditor\" classid=\"{9FDF5F91-88B1-47f4-AD53-C11EFC01A01D}\">"
                                        + "<parameters>"
                                            + "<Url>mtcpe_/EditableProductGridPage.html</Url>"
                                            + "<PassParameters>false</PassParameters>"
                                            + "<Security>false</Security>"
                                            + "<Scrolling>no</Scrolling>"
                                            + "<Border>false</Border>"
                                        + "</parameters>"
                                    + "</control>"
                                    + "<events>"
                                        + "<event name=\"onload\" application=\"0\">"
                                            + "<dependencies />"
                                        + "</event>"
                                    + "</events>"
                                + "</cell>"
                            + "</row>"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                            + "<row />"
                        + "</rows>"
                    + "</section>"
                + "</sections>"
            + "</column>"
        + "</columns>"
    + "</tab>";
    }
}
