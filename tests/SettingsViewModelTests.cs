/*
 * Drives the settings view model against the in-memory organization through the full cycle. It
 * covers the first load of products, columns, forms and tabs, then switching product and form, and
 * moving columns between the available and selected lists and reordering them. It also covers
 * saving, which writes or updates the settings record, adds a tab to the form and publishes the
 * parent, and reading a saved layout back. Column moves and reorders act at once and run outside
 * UiThread.Run. Retrieve and FormTabs query the service directly, so the checks see what was
 * actually stored rather than what the view model holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using EditableGridSettings.Configurations;
using ProductEditorSettings;
using ProductEditorSettings.ViewModels;
using SilverlightCRMHelper;
using SilverlightCRMHelper.Model;
using Xunit;

namespace ProductEditorSettings.Tests
{
    /// <summary>
    /// Drives the view model as the page does: on the stand-in UI thread, each step runs until the
    /// asynchronous calls it started have completed.
    /// </summary>
    public class SettingsViewModelTests
    {
        /// <summary>
        /// These are the eight columns that a freshly loaded product starts with as selected. The
        /// tests compare both membership and order against this list.
        /// </summary>
        static readonly string[] Defaults = { "isproductoverridden", "productid", "productdescription", "priceperunit",
            "quantity", "extendedamount", "uomid", "ispriceoverridden" };

        /// <summary>
        /// The view model is constructed inside Run, so the load chain that the constructor starts
        /// has finished before the tests assert on it.
        /// </summary>
        static SettingsViewModel Load()
        {
            SettingsViewModel viewModel = null;
            UiThread.Run(() => viewModel = new SettingsViewModel());
            return viewModel;
        }

        static IEnumerable<string> Names(IEnumerable<ProductEditorAttributes> attributes)
        {
            return attributes.Select(a => a.LogicalName).ToArray();
        }

        /// <summary>
        /// This bypasses the view model and queries the view model's client for records whose
        /// attribute equals the value. If the call fails, the callback never runs and null is
        /// returned.
        /// </summary>
        static ObservableCollection<Entity> Retrieve(SettingsViewModel viewModel, string entityName, string attributeName, string value)
        {
            ObservableCollection<Entity> records = null;
            QueryExpression query = new QueryExpression
            {
                EntityName = entityName,
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new ObservableCollection<ConditionExpression>
                    {
                        new ConditionExpression { AttributeName = attributeName, Operator = ConditionOperator.Equal, Values = new ObservableCollection<object> { value } }
                    }
                }
            };
            UiThread.Run(() => CrmHelper.RetrieveMultiple(viewModel.Service, query, r => records = r));
            return records;
        }

        static IEnumerable<string> FormTabs(SettingsViewModel viewModel)
        {
            Entity form = Assert.Single(Retrieve(viewModel, "systemform", "name", "Quote"));
            // Parses the Quote form's formxml and returns its tab names in document order.
            // Assert.Single fails unless exactly one Quote form exists.
            return XElement.Parse((string)form["formxml"]).Descendants("tab").Select(t => (string)t.Attribute("name")).ToArray();
        }

        [Fact]
        public void StartLoadsQuoteProduct()
        {
            SettingsViewModel viewModel = null;
            // The view model is obtained through the locator, the same way the page binds it.
            UiThread.Run(() => viewModel = new ViewModelLocator().PTViewModel);

            Assert.Equal(4, viewModel.CrmProducts.Count);
            Assert.Equal("quotedetail", viewModel.SelectedProduct.ProductName);
            // The four available columns come in display-name order here, but
            // RemoveColumnsKeepsTheDefaults shows that a column moved back is appended at the end,
            // not sorted in.
            Assert.Equal(new[] { "Line Item Number", "Manual Discount", "Quote Status", "Tax" }, viewModel.Attributes.Select(a => a.DisplayName));
            Assert.Equal(Defaults, Names(viewModel.SelectedAttributes));
            Assert.All(viewModel.SelectedAttributes, a => Assert.Equal("100", a.GridWidth));
            Assert.Equal(new object[] { "Quote" }, viewModel.FormEntities.Select(f => f["name"]));
            Assert.Same(viewModel.FormEntities[0], viewModel.SelectedForm);
            Assert.Equal(new[] { "General", "Products", "Notes" }, viewModel.Tabs.Select(t => t.ToString()));
            Assert.Same(viewModel.Tabs[0], viewModel.SelectedTab);
            Assert.False(viewModel.ShowBusyIndicator);
        }

        [Fact]
        public void SwitchProductAndChooseForm()
        {
            SettingsViewModel viewModel = Load();

            // Index 2 selects invoicedetail. That reloads its columns and forms asynchronously,
            // which is why the assignment runs inside Run.
            UiThread.Run(() => viewModel.SelectedIndex = 2);
            Assert.Equal("invoicedetail", viewModel.SelectedProduct.ProductName);
            Assert.Contains("quantityshipped", Names(viewModel.Attributes));
            Assert.Equal(new object[] { "Invoice", "Invoice Shipping" }, viewModel.FormEntities.Select(f => f["name"]));

            ICommand productChanged = viewModel.ProdctChangedCommand;
            // CanExecute is false when the parameter is null. Passing the product at index 1
            // reloads the columns, which then include quantitybackordered, and resets the
            // selection to Defaults.
            Assert.False(productChanged.CanExecute(null));
            UiThread.Run(() => productChanged.Execute(viewModel.CrmProducts[1]));
            Assert.Contains("quantitybackordered", Names(viewModel.Attributes));
            Assert.Equal(Defaults, Names(viewModel.SelectedAttributes));

            // Changing the form reloads its tabs, here Shipping and Billing, and selects the first
            // one.
            UiThread.Run(() => viewModel.SelectedForm = viewModel.FormEntities[1]);
            Assert.Equal(new[] { "Shipping", "Billing" }, viewModel.Tabs.Select(t => t.ToString()));
            Assert.Same(viewModel.Tabs[0], viewModel.SelectedTab);
        }

        [Fact]
        public void AddColumns()
        {
            SettingsViewModel viewModel = Load();
            viewModel.SelectAttributes.Add(viewModel.Attributes.Single(a => a.LogicalName == "tax"));
            viewModel.SelectAttributes.Add(viewModel.Attributes.Single(a => a.LogicalName == "manualdiscountamount"));
            // Quantity is already selected, so AddSelectedCommand skips it. The other two picks
            // are appended in the order they were picked.
            viewModel.SelectAttributes.Add(viewModel.SelectedAttributes.Single(a => a.LogicalName == "quantity"));

            viewModel.AddSelectedCommand.Execute(null);

            Assert.Equal(Defaults.Concat(new[] { "tax", "manualdiscountamount" }), Names(viewModel.SelectedAttributes));
            // The moved columns leave the available list, and the picks list is emptied, which the
            // next assertion checks.
            Assert.Equal(new[] { "lineitemnumber", "quotestatecode" }, Names(viewModel.Attributes));
            Assert.Empty(viewModel.SelectAttributes);
        }

        [Fact]
        public void RemoveColumnsKeepsTheDefaults()
        {
            SettingsViewModel viewModel = Load();
            ProductEditorAttributes lineItem = viewModel.Attributes.Single(a => a.LogicalName == "lineitemnumber");
            viewModel.SelectAttributes.Add(lineItem);
            viewModel.AddSelectedCommand.Execute(null);

            // The parameter is the list box's raw selection. Index 4 is quantity, one of the
            // defaults, so it stays selected. Line Item Number goes back to the available list,
            // and the string that is not a column is ignored.
            viewModel.RemoveSelectedCommand.Execute(new ObservableCollection<object> { viewModel.SelectedAttributes[4], lineItem, "not a column" });

            Assert.Equal(Defaults, Names(viewModel.SelectedAttributes));
            // Line Item Number ends up last, after the three columns that were never moved,
            // because removal appends rather than sorts.
            Assert.Equal(new[] { "manualdiscountamount", "quotestatecode", "tax", "lineitemnumber" }, Names(viewModel.Attributes));
        }

        [Fact]
        public void ReorderColumns()
        {
            SettingsViewModel viewModel = Load();
            ObservableCollection<ProductEditorAttributes> selected = viewModel.SelectedAttributes;
            ProductEditorAttributes quantity = selected[4];
            ProductEditorAttributes first = selected[0];
            ProductEditorAttributes last = selected[7];

            // Up moves quantity one place, from index 4 to 3, and makes it the selected attribute.
            // The two Downs that follow take it from 3 to 4 and then to 5.
            viewModel.UpSortCommand.Execute(quantity);
            Assert.Equal(3, selected.IndexOf(quantity));
            Assert.Same(quantity, viewModel.SelectedAttribute);
            viewModel.DownSortCommand.Execute(quantity);
            viewModel.DownSortCommand.Execute(quantity);
            Assert.Equal(5, selected.IndexOf(quantity));

            // Moving the first column up or the last column down leaves the order unchanged; no
            // exception is thrown and nothing wraps around.
            viewModel.UpSortCommand.Execute(first);
            viewModel.DownSortCommand.Execute(last);
            Assert.Same(first, selected[0]);
            Assert.Same(last, selected[7]);
        }

        [Fact]
        public void SaveWritesSettingsAddsTheTabAndPublishes()
        {
            SettingsViewModel viewModel = Load();
            viewModel.SelectAttributes.Add(viewModel.Attributes.Single(a => a.LogicalName == "tax"));
            viewModel.AddSelectedCommand.Execute(null);
            // The first selected column, isproductoverridden, gets width 150. Products, the second
            // tab, becomes the tab after which the saved tab should go.
            viewModel.SelectedAttributes[0].GridWidth = "150";
            viewModel.SelectedTab = viewModel.Tabs[1];

            UiThread.Run(() => viewModel.SaveLayoutXmlCommand.Execute(null));

            Entity settings = Assert.Single(Retrieve(viewModel, "lantebex_producteditorsettings", "lantebex_name", "quotedetail"));
            XElement grid = XElement.Parse((string)settings["lantebex_settingsxml"]);
            Assert.Equal("1085", (string)grid.Attribute("object"));
            Assert.Equal("quotedetailid", (string)grid.Element("row").Attribute("id"));
            // The cells follow the selected order with tax last, and their widths are traced as
            // "isproductoverridden 150", then "productid 100" and so on through "tax 100".
            Assert.Equal(Defaults.Concat(new[] { "tax" }).Select((name, i) => name + " " + (i == 0 ? "150" : "100")),
                grid.Descendants("cell").Select(c => (string)c.Attribute("name") + " " + (string)c.Attribute("width")));
            // The new tab is inserted directly after the chosen Products tab, ahead of Notes.
            Assert.Equal(new[] { "general", "products", "mtcsalesproducteditor", "notes" }, FormTabs(viewModel));
            // Exactly one publish is expected, and it names the parent entity quote.
            Assert.Equal(new[] { "<importexportxml><Entities><entity>quote</entity></Entities></importexportxml>" }, viewModel.Service.Published);
            Assert.False(viewModel.ShowBusyIndicator);
        }

        [Fact]
        public void SaveAgainUpdatesTheSameRecord()
        {
            SettingsViewModel viewModel = Load();
            UiThread.Run(() => viewModel.SaveLayoutXmlCommand.Execute(null));
            // Reselecting quotedetail, which is index 0, reloads the layout that was just saved,
            // so the later change to the width of productid applies to the saved columns.
            UiThread.Run(() => viewModel.SelectedIndex = 0);
            viewModel.SelectedAttributes[1].GridWidth = "80";

            UiThread.Run(() => viewModel.SaveLayoutXmlCommand.Execute(null));

            Entity settings = Assert.Single(Retrieve(viewModel, "lantebex_producteditorsettings", "lantebex_name", "quotedetail"));
            // The check matches the serialized text exactly, so attribute order, quoting and the
            // self-closing form all matter.
            Assert.Contains("<cell name=\"productid\" width=\"80\" />", (string)settings["lantebex_settingsxml"]);
            // The second save leaves exactly one editor tab on the form, so the tab is not added
            // twice.
            Assert.Single(FormTabs(viewModel), "mtcsalesproducteditor");
            // Only the settings changed, so the parent is not published a second time.
            Assert.Single(viewModel.Service.Published);
            Assert.False(viewModel.ShowBusyIndicator);
        }

        [Fact]
        public void SaveStopsWhenTheFormUpdateFails()
        {
            SettingsViewModel viewModel = Load();
            // An organization that no longer holds the loaded form.
            viewModel.Service = SilverlightUtility.GetSoapService();

            // The new client gives every record a fresh id, so updating the form by the loaded
            // form's id matches nothing and fails. The chain then ends before publishing, and the
            // busy flag is still cleared.
            UiThread.Run(() => viewModel.SaveLayoutXmlCommand.Execute(null));

            Assert.Empty(viewModel.Service.Published);
            Assert.False(viewModel.ShowBusyIndicator);
        }

        [Fact]
        public void LoadingAProductSelectsItsSavedLayout()
        {
            SettingsViewModel viewModel = Load();
            // The saved layout mixes letter case, leaves one width empty and names a column that
            // does not exist.
            string saved = "<grid><row><cell name=\"Tax\" width=\"70\" /><cell name=\"PRODUCTID\" width=\"\" />" +
                "<cell name=\"nosuchcolumn\" width=\"90\" /><cell name=\"quantity\" width=\"120\" /></row></grid>";
            // The create runs inside Run, so the record is stored before the product is switched.
            // The result of the create is not checked.
            UiThread.Run(() => CrmHelper.CreateSettingsRecord(viewModel.Service, "invoicedetail", saved, created => { }));

            UiThread.Run(() => viewModel.SelectedIndex = 2);

            // Tracing the saved layout: Tax and PRODUCTID match in any case and take their logical
            // names, the empty width becomes 100, and nosuchcolumn is dropped. The order follows
            // the saved XML, not Defaults.
            Assert.Equal(new[] { "tax 70", "productid 100", "quantity 120" }, viewModel.SelectedAttributes.Select(a => a.LogicalName + " " + a.GridWidth));
            Assert.DoesNotContain("tax", Names(viewModel.Attributes));
        }

        [Fact]
        public void WebContextCurrentIsTheRegisteredContext()
        {
            // Constructing the context registers it as the current one; nothing else needs to be
            // called.
            WebContext context = new WebContext();

            Assert.Same(context, WebContext.Current);
        }
    }
}
